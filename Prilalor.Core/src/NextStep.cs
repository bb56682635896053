using System.Collections.Concurrent;

namespace Prilalor.Core;

/// <summary>Reasons that name the way forward. <see cref="Is"/> tells a reason recorded here apart from
/// other failure text, also after it was caught and passed on.</summary>
public static class NextStep
{
    /// <summary>Remembers the returned text, so a reason that was caught and passed on still
    /// reaches the point that prints it plain instead of as a failure.</summary>
    public static string Say(string text)
    {
        // The set only grows; saying the same text again adds nothing.
        Said.TryAdd(text, 0);
        return text;
    }

    /// <summary>True for a reason recorded by <see cref="Say"/> on its way out.</summary>
    public static bool Is(string? text) => text is not null && Said.ContainsKey(text);

    private static readonly ConcurrentDictionary<string, byte> Said =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Static readonly fields run Say when the class is initialised, so Is recognises these texts
    /// before they are ever used.
    /// </summary>
    public static readonly string SignIn = Say(
        "Sign in to prilalor: click Sign in on prilalor Sign In (or a \"Sign in to …\" button on any prilalor component), "
        + "or type prilalor in Rhino and sign in on the panel.");
    public static readonly string SignInAgain = Say(
        "Your prilalor sign-in has ended. " + SignIn);
}
