namespace Prilalor.Grasshopper.Display;

/// <summary>
/// The picture behind a component's panel: what to show and the words to show while the file is not
/// there yet.
/// </summary>
internal interface IImagePreview
{
    /// <summary>
    /// Null until a picture has been saved; the panel then shows PreviewBusy or PreviewEmpty.
    /// </summary>
    string? PreviewPath { get; }           // the picture on disk, or null before any
    /// <summary>
    /// Null when nothing is rendering.
    /// </summary>
    string? PreviewBusy { get; }           // words while a render is on its way
    string PreviewEmpty { get; }           // words before there is anything to show
}

/// <summary>
/// A picture with an outlined area drawn over it.
/// </summary>
internal interface IMaskPreview
{
    string? MaskImage { get; }
    (int Width, int Height) MaskView { get; }
    /// <summary>
    /// The outline's points, drawn over MaskImage.
    /// </summary>
    IReadOnlyList<Prilalor.Core.Regions.RegionPoint> MaskOutline { get; }
    /// <summary>
    /// Words shown when there is no picture to draw the outline over.
    /// </summary>
    string MaskEmpty { get; }
}

/// <summary>What is being shown in the panel.</summary>
internal enum Shown
{
    /// <summary>The picture, as it is.</summary>
    Drawn,

    /// <summary>A render going, or a file not there yet.</summary>
    Loading,

    /// <summary>Nothing to show.</summary>
    Unavailable,
}
