using System.Text.Json;
using Prilalor.Core.Jobs;

namespace Prilalor.Core;

/// <summary>A view image, captured as a PNG, with the view it came from.</summary>
internal sealed record CapturedImage(
    byte[] Png, string ViewName, int Width, int Height)
{
    public string? DisplayMode { get; init; }
}

/// <summary>
/// What one button press asks for. The settings panel edits these; the
/// buttons read them. Empty fields stay empty, so the service default
/// wins.
/// </summary>
public sealed record RenderSettingsSet(
    IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// A shared instance with no values and no expert or engine, so it fits every expert and
    /// engine.
    /// </summary>
    public static readonly RenderSettingsSet Empty = new(new Dictionary<string, string>());

    public string? Expert { get; init; }

    public string? Engine { get; init; }

    /// <summary>Settings edited for one expert and one engine must not
    /// leak into another: restyling is its own engine. A side that is
    /// not set fits any.</summary>
    public bool Fits(string? expert, string? engineId)
    {
        // A null on either side matches anything; only two set values that differ reject.
        if (Expert is not null && expert is not null
            && !string.Equals(Expert, expert, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        // Engine is compared the same way: unset on either side fits, otherwise a case-insensitive
        // match.
        return Engine is null || engineId is null
            || string.Equals(Engine, engineId, StringComparison.OrdinalIgnoreCase);
    }

    public override string ToString()
    {
        var knobs = Values.Count == 0
            ? "No settings"
            : string.Join(", ", Values.Select(kv => kv.Key + "=" + kv.Value));
        // The engine is shown only inside the expert's brackets; a set with an engine but no
        // expert prints the values alone.
        return Expert is null ? knobs : $"{knobs} ({Expert}{(Engine is null ? "" : ", " + Engine)})";
    }
}

/// <summary>
/// Any stage past Rendering falls to the saving wording, so a new stage added to the enum reads as
/// saving until it gets its own case.
/// </summary>
internal static class StageText
{
    /// <summary>What the button itself says while the stage holds.</summary>
    public static string Label(Stage s) => s switch
    {
        Stage.Queued => "Queued…",
        Stage.Starting => "Starting…",
        Stage.Uploading => "Uploading…",
        Stage.Rendering => "Rendering…",
        _ => "Saving…",
    };

    /// <summary>The plain-English line, for hosts that have one to
    /// spare: a toolbar hint, a status label, a log panel.</summary>
    public static string Status(Stage s) => s switch
    {
        Stage.Queued => "Waiting for a free render slot: it starts by itself. Nothing is charged until then.",
        Stage.Starting => "Capturing the view…",
        Stage.Uploading => "Uploading the view to prilalor…",
        Stage.Rendering => "Rendering on prilalor. This usually takes one to two minutes.",
        _ => "Saving the render next to the definition…",
    };
}

/// <summary>The answer to one render action, for the status line only.</summary>
public sealed record RenderOutcome(
    string RenderId,
    string? Path,
    string? CachePath,
    string Link,
    int Credits);
