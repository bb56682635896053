namespace Prilalor.Core;

/// <summary>The first-run rule: the panel opens itself once for each prilalor version, and the version
/// that was welcomed is kept under <see cref="VersionKey"/>.</summary>
internal static class FirstRun
{
    /// <summary>The preference that carries the welcomed version.</summary>
    public const string VersionKey = "firstRunVersion";

    /// <summary>The older boolean preference that marked a first run.</summary>
    public const string LegacyKey = "panelOpenedOnFirstRun";

    /// <summary>Attempts a run may make before it stops for good.</summary>
    public const int MaxTries = 5;

    /// <summary>The first-run notice.</summary>
    public const string NoticeTitle = "prilalor is ready";
    /// <summary>
    /// NoticeDescription repeats the opening of NoticeMessage, for places that have room for only
    /// the short form.
    /// </summary>
    public const string NoticeDescription = "Render any view from the prilalor panel.";
    public const string NoticeMessage =
        "Render any view from the prilalor panel, or from the prilalor menu in the menu bar. "
        + "Type prilalorHelp for help.";

    /// <summary>The notice's button.</summary>
    public const string NoticeButton = "Open";

    /// <summary>Whether a welcome is due: the stored version and this one differ in their major
    /// and minor numbers. A string that does not parse as a version is compared as itself.</summary>
    public static bool IsDue(string? stored, string version) =>
        !string.Equals(Normalize(stored), Normalize(version), StringComparison.OrdinalIgnoreCase);

    /// <summary>Reduce a version to major.minor, so "1.2.9.0" and "1.2" agree; a string that does
    /// not parse as a version is returned trimmed.</summary>
    public static string Normalize(string? version)
    {
        // Null becomes the empty string, so a first install never matches a real version and a
        // welcome is due.
        var raw = (version ?? "").Trim();
        return Version.TryParse(raw, out var v) ? new Version(v.Major, v.Minor).ToString(2) : raw;
    }

    /// <summary>How long after loading the first attempt waits.</summary>
    public static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);

    /// <summary>Back-off between two attempts that ended with the panel hidden again.</summary>
    public static readonly TimeSpan Retry = TimeSpan.FromSeconds(2);

    /// <summary>How long a panel that was found open must then stay open before the welcome counts.</summary>
    public static readonly TimeSpan Confirm = TimeSpan.FromSeconds(6);
}
