using Prilalor.Core.Display;

namespace Prilalor.Core.Capture;

/// <summary>
/// How the capture preview's thumbnail looks for the current image, busy message, zoom and empty text.
/// </summary>
internal static class CapturePreview
{
    /// <summary>
    /// Below half zoom nothing is shown. While busy, an existing image stays visible and is marked
    /// with the busy text; without one the busy text stands alone. When idle, the image is shown,
    /// or the empty text when there is none.
    /// </summary>
    public static ThumbnailLook Look(bool hasImage, string? busy, double zoom, string? empty)
    {
        // Zoom below 0.5 hides everything, even the busy text.
        if (zoom < DisplayLayout.MinImageZoom) return new ThumbnailLook(false, false, null, null);
        if (busy != null)
            return hasImage
                ? new ThumbnailLook(true, true, busy, null)
                : new ThumbnailLook(false, false, null, busy);
        // Idle with no image: empty text alone, which may itself be null.
        if (!hasImage) return new ThumbnailLook(false, false, null, empty);
        return new ThumbnailLook(true, false, null, null);
    }
}
