using System;

namespace Prilalor.Core.Auth
{
    // What is kept between runs: the client, the tokens and the access
    // token's expiry.
    internal sealed class StoredSession
    {
        public string ClientId { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset AccessTokenExpires { get; set; }
        public string RefreshToken { get; set; }
        public string AccountLabel { get; set; }

        /// <summary>
        /// Either token counts. A session holding only a refresh token is still signed in and can
        /// be renewed.
        /// </summary>
        public bool SignedIn
            => !string.IsNullOrEmpty(RefreshToken) || !string.IsNullOrEmpty(AccessToken);
    }
}
