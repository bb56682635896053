using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilalor.Core;

internal static class PanelVideoChoices
{
    /// <summary>
    /// Cinematic models are left out of the panel, so every index the panel hands to Spec refers to
    /// this filtered list, not to VideoOptions.Models.
    /// </summary>
    public static readonly IReadOnlyList<VideoModel> Models =
        VideoOptions.Models.Where(m => !m.Cinematic).ToList();

    public static IReadOnlyList<(string Label, string Id)> Cameras => VideoOptions.CameraPresets;
    /// <summary>
    /// Falls back to index 0 when no preset has the id "static", so the picker always has a valid
    /// selection.
    /// </summary>
    public static int DefaultCamera => Math.Max(0,
        VideoOptions.CameraPresets.ToList().FindIndex(c => c.Request == "static"));

    public static readonly IReadOnlyList<(string Label, string Id)> Motions =
    [
        ("Auto", "auto"), ("Subtle", "subtle"), ("Balanced", "balanced"), ("Dynamic", "dynamic"),
    ];

    /// <summary>Placeholder shown inside the Prompt field until the user types;
    /// describes the content of the clip, not the camera (Camera + Motion cover that).</summary>
    public const string PromptHint = "Describe the motion, e.g. slow push-in toward the entrance, people walking, trees swaying";

    /// <summary>Lengths the model offers — only per-second models choose a length.</summary>
    public static IReadOnlyList<int> Durations(VideoModel model)
        => model.PerSecond ? VideoOptions.Durations : [VideoOptions.Seconds(model, 0)];

    public static string DurationLabel(VideoModel model, int seconds)
        => model.PerSecond ? $"{seconds} s" : $"{seconds} s (fixed)";

    /// <summary>The request the panel builds, validated exactly as prilalor validates it —
    /// the panel never ships a choice the command line would reject afterwards.</summary>
    public static VideoSpec Spec(int model, int seconds, string camera, string prompt = null, string motion = null)
    {
        // An out-of-range index is clamped rather than rejected: -1 picks the first model and 99
        // picks the last.
        var chosen = Models[Math.Max(0, Math.Min(Models.Count - 1, model))];
        // Fixed-length models and lengths not on offer both fall back to 10 seconds, so a stale
        // length left over from another model never reaches Parse.
        var length = chosen.PerSecond && VideoOptions.Durations.Contains(seconds)
            ? seconds : VideoOptions.DefaultDuration;
        var text = string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim();
        // A null or unknown motion becomes "subtle", matching no explicit choice from the user.
        var move = motion != null && VideoOptions.Motions.Contains(motion)
            ? motion : "subtle";
        // Parse is the same check the command line applies, so anything it refuses surfaces here
        // as an exception instead of a failed render later.
        if (VideoSpec.Parse(chosen.Label, length, camera, move, text, null, out var problem) is { } spec)
            return spec;
        throw new InvalidOperationException(problem ?? "That animation cannot be made.");
    }

    /// <summary>
    /// The limit applies to the trimmed text, so surrounding whitespace never pushes a prompt over
    /// 4000 characters.
    /// </summary>
    public static string PromptProblem(string prompt)
        => (prompt?.Trim().Length ?? 0) > VideoSpec.PromptMax
            ? $"The prompt is longer than prilalor takes ({VideoSpec.PromptMax:N0} characters)."
            : null;

    /// <summary>The camera the picker must show once <paramref name="prompt"/> is the text the
    /// render will use. A prompt wins (Auto); when the prompt is later removed the default
    /// camera comes back, but only while the user has not chosen one of their own.</summary>
    public static int CameraAfterPrompt(int camera, bool picked, string prompt)
    {
        // A camera the user chose is kept whatever the prompt says.
        if (picked)
            return camera;
        // If no preset has the id "auto", index 0 stands in for it.
        int auto = Math.Max(0, Cameras.ToList().FindIndex(c => c.Id == "auto"));
        return !string.IsNullOrWhiteSpace(prompt) ? auto : DefaultCamera;
    }

    /// <summary>
    /// Fixed models offer a single length, so the length picker is hidden for them.
    /// </summary>
    public static bool ShowsLength(VideoModel model) => Durations(model).Count > 1;
}

internal static class PanelBridge
{
    public static Func<int, string> InsertExample { get; set; }
}

internal static class PanelCommand
{
    public static readonly IReadOnlyList<(string Label, string Id)> Modes =
        RenderPress.Modes.Select(m => (Label: Token(m), Id: m)).ToList();

    public static int IndexOfMode(string mode)
    {
        // Both sides go through ParseMode, so spellings that parse to the same mode match; an
        // unknown mode falls back to the first entry.
        var wanted = RenderPress.ParseMode(mode);
        for (var i = 0; i < Modes.Count; i++)
            if (RenderPress.ParseMode(Modes[i].Id) == wanted) return i;
        return 0;
    }

    public const string NoPanel = "prilalor could not open its panel. Type prilalor to open it, then click Render.";

    public static string Prompt(PanelRenderRequest request)
    {
        if (!request.HasPrompt)
            return "Render the view with prilalor. Set a Prompt first";

        return $"Render the view with prilalor: \"{PanelText.Short(request.Prompt, 48)}\" " +
               $"({Modes[IndexOfMode(request.Mode)].Id}). Press Enter to render";
    }

    /// <summary>
    /// Splits on space, underscore and hyphen and capitalises each word: "day_light-view" becomes
    /// "DayLightView".
    /// </summary>
    internal static string Token(string mode)
        => string.Concat(mode.Split(new[] { ' ', '_', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => char.ToUpperInvariant(w[0]) + w[1..]));
}
