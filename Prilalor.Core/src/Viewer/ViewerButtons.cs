namespace Prilalor.Core.Viewer;

/// <summary>Which buttons the viewer shows for what it is showing. A clip is
/// one: there is nothing to compare, upscale, edit, place, or copy in one, and
/// all of that would be a silent no-op. Kept apart from the dialog so the rule
/// is tested without a screen; the dialog asks this and lays out what it says.</summary>
internal static class ViewerButtons
{
    private static readonly ViewerButton[] Still =
    [
        ViewerButton.Upscale, ViewerButton.Place, ViewerButton.Save, ViewerButton.Copy, ViewerButton.Enhance,
        ViewerButton.RemoveBackground, ViewerButton.Extend, ViewerButton.Animate, ViewerButton.EditArea,
        ViewerButton.Linework, ViewerButton.UseSettings, ViewerButton.OpenInPrilalor, ViewerButton.OpenFile,
        ViewerButton.Reveal, ViewerButton.CopyPrompt
    ];

    private static readonly ViewerButton[] Video =
    [
        ViewerButton.Play, ViewerButton.Save, ViewerButton.OpenInPrilalor, ViewerButton.OpenFile,
        ViewerButton.Reveal, ViewerButton.CopyPrompt
    ];

    public const string PlayLabel = "Play";
    public const string PlayHint = "Plays in your video player";

    /// <summary>Said when Play is pressed with no clip on disk to play.</summary>
    public const string StillDownloading = "The animation is still downloading. Try again in a moment.";

    /// <summary>
    /// The dialog lays out the buttons in the order these arrays list them.
    /// </summary>
    public static IReadOnlyList<ViewerButton> For(bool video) => video ? Video : Still;
    /// <summary>
    /// A button missing from the clip set is hidden, not disabled, so it never does nothing when
    /// pressed.
    /// </summary>
    public static bool Shows(ViewerButton button, bool video) => For(video).Contains(button);

    /// <summary>The compare toggle belongs to images: pixels side by side mean
    /// nothing for two clips, and the source is a still, not an earlier render.</summary>
    public static bool Compares(bool video) => !video;

    /// <summary>Save offers a movie as one, not as an image.</summary>
    public static string SaveLabel(bool video) => video ? "Save animation…" : "Save image…";
}
