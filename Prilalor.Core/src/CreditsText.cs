namespace Prilalor.Core;

/// <summary>A credit count as the buttons print it.</summary>
public static class CreditsText
{
    /// <summary>
    /// Negative counts fall to the default case, for example "-1 credits".
    /// </summary>
    public static string Of(int credits) => credits switch
    {
        0 => "free",
        1 => "1 credit",
        _ => $"{credits} credits",
    };
}
