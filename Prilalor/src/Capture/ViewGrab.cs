using System.Drawing.Imaging;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

#nullable enable

namespace Prilalor.Capture;

/// <summary>
/// One of Rhino's own views, as the picture that drawing it is.
/// </summary>
internal static class ViewGrab
{
    /// <summary>The smallest image that is worth returning.</summary>
    public const int MinWidth = CaptureSize.MinWidth;

    /// <summary>The widest image that is returned.</summary>
    public const int MaxWidth = CaptureSize.MaxWidth;

    /// <summary>
    /// Captures one of Rhino's own views as a display mode draws it.
    /// </summary>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="name">The view or named view to draw; empty for the active view.</param>
    /// <param name="width">How wide the picture is, in pixels.</param>
    /// <returns>The picture.</returns>
    public static CapturedImage Capture(RhinoDoc doc, string? name, int width)
    {
        // The null and false arguments leave the display capture's other options unset.
        return DisplayCapture.Capture(doc, name, width, null, false, false, null);
    }
}
