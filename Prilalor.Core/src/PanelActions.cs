using Prilalor.Core.Downloads;
using Prilalor.Core.Jobs;

namespace Prilalor.Core;

/// <summary>The click-a-render actions: routing, per-kind argument defaults, and which file each acts on.
/// The result menu and the history item resolve the same way, so the two panels agree on what a button
/// does.</summary>
internal static class PanelActions
{
    private const string Downloading = "The image is still downloading. Try again in a moment.";

    public static bool PaidOnly(ResultAction action) =>
        action is ResultAction.Upscale or ResultAction.Enhance
            or ResultAction.Extend or ResultAction.Video;

    /// <summary>The kinds that run on every plan: neither is an prilalor call.</summary>
    public static bool Free(ResultAction action) =>
        action is ResultAction.Place or ResultAction.Linework;

    /// <summary>True when the chosen file, the downloaded copy or the image URL is an .mp4.</summary>
    public static bool IsVideo(HistoryItem item, string? file) =>
        IsMp4(file) || IsMp4(item.LocalPath) || IsMp4(item.ImageUrl);

    /// <summary>Why the kind cannot act on the render right now: nothing rendered yet, an unfinished
    /// one, an animation, or a still not on disk yet. Null is "go".</summary>
    public static string? WhyNot(ResultAction action, HistoryItem? item, string? file)
    {
        // The order is not cosmetic: a video row must read as what it is, not as "still downloading".
        if (item is null) return "Show a render first: render one, or click one in History.";
        // Each check presumes the one before it passed: item is non-null from here on.
        if (!item.Succeeded) return "This render is not finished. Pick a finished one in History.";
        if (IsVideo(item, file)) return "This is an animation. Pick a still render in History to use this.";
        // The file is checked on disk at call time, not remembered.
        var downloaded = file is not null && File.Exists(file);
        return action switch
        {
            // Place in model works from any image on disk, library images included.
            ResultAction.Place => downloaded ? null : Downloading,
            // Linework runs only on prilalor's own renders.
            ResultAction.Linework => DownloadRun.IsRenderId(item.RenderId)
                ? null
                : "A DXF is made from an prilalor render. This is a library image (a crop, a flip or a look).",
            _ => DownloadRun.IsRenderId(item.RenderId) || downloaded ? null : Downloading,
        };
    }

    /// <summary>The source an action uses for a history <paramref name="item"/>, named after its view:
    /// the file on disk when there is one; for an prilalor render its id even before the file arrived;
    /// otherwise null.</summary>
    public static PressSource? Source(HistoryItem item, string? file)
    {
        // A missing or empty view name falls back to "render".
        var name = item.ViewName is { Length: > 0 } view ? view : "render";
        var downloaded = file is not null && File.Exists(file);
        if (DownloadRun.IsRenderId(item.RenderId))
            return downloaded
                ? PressSource.FromFile(file!, item.RenderId) with { Name = name }
                : new PressSource(name, 0, 0, null, null, item.RenderId);
        return downloaded ? PressSource.FromFile(file!, null) with { Name = name } : null;
    }

    /// <summary>The shell's ONE switch, shared by the result card's buttons and the Library dropdown,
    /// so the two menus agree on what kind launches what.</summary>
    public static PressAction Create(ResultAction action, string? aspect = null, VideoSpec? video = null) => action switch
    {
        ResultAction.Upscale => new UpscaleAction(),
        ResultAction.Enhance => new EnhanceAction(PostActions.DefaultCreativity, null),
        ResultAction.RemoveBackground => new RemoveBackgroundAction(),
        ResultAction.Extend => new ExtendAction(aspect ?? "16:9", null),
        ResultAction.Video => new VideoAction(video ?? PanelVideoChoices.Spec(0, VideoOptions.DefaultDuration, "static", null, null)),
        // Neither of these is an prilalor call: Place in model is a local placement, Linework the DXF pipeline.
        _ => throw new ArgumentOutOfRangeException(nameof(action), action,
            "Place in model and Linework are not prilalor calls."),
    };

    /// <summary>The work that runs an action: a video has its own.</summary>
    public static IPressWork Work(PressAction action) =>
        action is VideoAction video ? new VideoWork(video) : new ActionWork(action);

    private static bool IsMp4(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var name = path;
        // For web URLs only the path is checked, so a query string after .mp4 still counts as a
        // video.
        if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && (uri.Scheme == "http" || uri.Scheme == "https"))
            name = uri.AbsolutePath;
        return name.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase);
    }
}
