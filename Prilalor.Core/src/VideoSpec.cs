/*
 * Checks a clip request and builds it: Parse turns the node's raw inputs into a VideoSpec, or into
 * null plus one problem sentence for the artist. The record's properties then give the clip's
 * seconds, the camera's display name and a one-line summary. Camera and Motion are stored in their
 * parsed form, not as the artist typed them.
 */
using System.Linq;

namespace Prilalor.Core;

/// One clip's request: the model and the artist's motion settings, checked before anything is
/// built or sent.
internal sealed record VideoSpec(
    VideoModel Model,
    int Duration,
    string? Camera,
    string? Motion,
    string? Prompt,
    PressSource EndFrame)
{
    public const int PromptMax = 4000;

    public int Seconds => VideoOptions.Seconds(Model, Duration);

    /// <summary>
    /// A preset's name when the stored move matches one; otherwise the moves themselves, so
    /// "dolly-in,tilt-up" reads "dolly-in + tilt-up".
    /// </summary>
    public string CameraName => VideoOptions.CameraPresets
        .FirstOrDefault(p => p.Request == Camera).Name ?? Camera!.Replace(",", " + ");

    /// <summary>
    /// Models that are not per-second get " (fixed)" after their length.
    /// </summary>
    public string Summary =>
        $"{Model.Label}, {Seconds} s{(Model.PerSecond ? "" : " (fixed)")}";

    public static VideoSpec? Parse(string? model, int duration, string? camera, string? motion,
        string? prompt, PressSource? endFrame, out string? problem)
    {
        problem = null;
        var known = VideoOptions.ParseModel(model);
        if (known is null)
        {
            // Returns at once, because every later check reads the parsed model.
            problem = $"Model \"{model}\" is not an prilalor Animate model. Choose {
                string.Join(", ", VideoOptions.Models.Select(x => x.Label))}.";
            return null;
        }

        // The checks run in order, and only the first that fails sets problem; the duration is
        // checked only for per-second models.
        if (known.PerSecond && !VideoOptions.Durations.Contains(duration))
            problem = known.Label + " clips are " +
                string.Join(" or ", VideoOptions.Durations) + " seconds: set Duration to one of them.";
        else if (VideoOptions.ParseCamera(camera) is null)
            problem = $"Camera \"{camera}\" is not a camera move. Use a preset ({
                string.Join(", ", VideoOptions.CameraPresets.Select(p => p.Name))}) " +
                "or up to two moves, e.g. \"dolly-in,tilt-up\".";
        else if (VideoOptions.ParseMotion(motion) is null)
            problem = "Motion is one of " + string.Join(", ", VideoOptions.Motions) + ".";
        else if ((prompt?.Trim().Length ?? 0) > PromptMax)
            problem = $"The Prompt is longer than prilalor takes ({PromptMax} characters).";
        else if (known.Cinematic && endFrame is null)
            problem = "v1.1 Cinematic moves from the Source to an End frame: connect one, or choose v2.0 Cinematic.";
        else if (!known.PerSecond && !known.Cinematic && endFrame is not null)
            problem = "v1.1 Lite does not use an End frame: choose v1.1 Cinematic or a v2.0 model, or disconnect it.";

        if (problem is not null) return null;
        // The prompt is trimmed, as it was when its length was checked, and a blank one becomes
        // null.
        var text = string.IsNullOrWhiteSpace(prompt) ? null : prompt!.Trim();
        return new VideoSpec(known, duration, VideoOptions.ParseCamera(camera), VideoOptions.ParseMotion(motion),
            text, endFrame);
    }
}
