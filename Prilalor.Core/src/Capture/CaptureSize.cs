using System;

namespace Prilalor.Core.Capture;

/// <summary>
/// How captures match the screen: the viewport's own shape at a width clamped to what a render can
/// have (at most 4096, at least 512). When the viewport's shape is unknown, landscape 16:9 is the answer.
/// </summary>
internal static class CaptureSize
{
    /// <summary>
    /// Used as the width when none is given; it lies within the clamp range.
    /// </summary>
    public const int DefaultWidth = 1600;
    /// <summary>The provider's width ceiling.</summary>
    public const int MaxWidth = 4096;
    /// <summary>The provider's height ceiling; the height is never chosen above it.</summary>
    public const int MaxHeight = 4096;
    /// <summary>
    /// Widths below this are raised to it, so a zero or negative width still gives a 512-wide
    /// capture.
    /// </summary>
    public const int MinWidth = 512;

    /// <summary>
    /// The result always lies in 512..4096.
    /// </summary>
    public static int ClampWidth(int width) => Math.Max(MinWidth, Math.Min(MaxWidth, width));

    /// <summary>
    /// The capture's pixel size: the clamped width over the viewport's shape (16:9 when unknown).
    /// When that height passes <see cref="MaxHeight"/>, the height is the ceiling and the width
    /// follows from the shape. Returns (width, height).
    /// </summary>
    public static (int Width, int Height) For(int width, int viewW, int viewH)
    {
        var w = ClampWidth(width);
        // ratio is height over width; either side of the viewport at zero or below falls back to
        // 9/16.
        var ratio = viewW > 0 && viewH > 0 ? (double)viewH / viewW : 9.0 / 16.0;
        // Example: width 1600 at 16:9 gives 900; Max(1, …) stops a very wide viewport from
        // rounding down to 0.
        var h = Math.Max(1, (int)Math.Round(w * ratio));
        if (h <= MaxHeight) return (w, h);
        // A tall viewport, say 1000×4000 at width 2000, would need 8000 high, so the height
        // becomes 4096 and the width 1024. This width may fall below MinWidth.
        return (Math.Max(1, (int)Math.Round(MaxHeight / ratio)), MaxHeight);
    }
}
