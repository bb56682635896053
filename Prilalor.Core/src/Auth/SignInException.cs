using System;

namespace Prilalor.Core.Auth
{
    // A sign-in that could not be completed, with a sentence to show the user.
    internal sealed class SignInException : Exception
    {
        /// <summary>
        /// The message is shown to the user and ends with what to do next.
        /// </summary>
        public SignInException(string message) : base(message) { }
    }
}
