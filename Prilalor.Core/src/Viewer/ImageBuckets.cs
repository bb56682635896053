namespace Prilalor.Core.Viewer;

/// <summary>Which detail bucket the viewer draws for the size the image is
/// shown at: a smaller image for a small view, the full one near native size.</summary>
internal static class ImageBuckets
{
    /// <summary>Buckets are a multiple of this, long side. Zoom drags and
    /// window resizes renegotiate constantly: a step per pixel is a decode per
    /// pixel.</summary>
    public const int Step = 256;

    /// <summary>Past this fraction of native linear size the viewer shows
    /// full resolution.</summary>
    public const double FullAbove = 0.8;

    /// <summary>The bucket to show: whole steps of the long side, never above
    /// native (extra pixels there are resampled air).</summary>
    public static (int Width, int Height) For(int imageW, int imageH, double shownW)
    {
        if (imageW <= 0 || imageH <= 0)
        {
            // Degenerate sizes come back as they are, floored at 0, with no scaling.
            return (Math.Max(0, imageW), Math.Max(0, imageH));
        }

        // The ratio uses width only; height scales by the same factor.
        var fraction = shownW / imageW;
        if (fraction >= FullAbove)
        {
            return (imageW, imageH);
        }

        var native = Math.Max(imageW, imageH);
        var target = fraction * native;
        // Rounded up to whole 256 steps, with a floor of one step. For example, a 4000-pixel long
        // side shown at 10% needs 400 and gets 512.
        var longSide = (int)Math.Ceiling(Math.Max(1, target) / Step) * Step;
        // A bucket that comes within 80% of native after rounding shows full size instead.
        if (longSide >= native * FullAbove)
        {
            return (imageW, imageH);
        }

        var factor = (double)longSide / native;
        // Both sides scale by the same factor and are at least 1 pixel.
        return (Math.Max(1, (int)Math.Round(imageW * factor)), Math.Max(1, (int)Math.Round(imageH * factor)));
    }
}
