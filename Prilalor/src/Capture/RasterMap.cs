namespace Prilalor.Capture;

/// <summary>
/// World points onto the pixels of a picture: a view's world-to-screen transform, then the screen port scaled onto
/// the picture's own width and height.
/// </summary>
internal sealed class RasterMap
{
    /// <summary>Screen pixels per sample along a curve.</summary>
    private const double PixelsPerSample = 4;

    /// <summary>The most samples one curve is drawn with.</summary>
    private const int MaxSamples = 2048;

    private readonly double[] _m;
    private readonly double _left;
    private readonly double _top;
    private readonly double _scaleX;
    private readonly double _scaleY;

    /// <param name="worldToScreen">The 4×4 transform, row by row.</param>
    /// <param name="left">The screen port's left edge.</param>
    /// <param name="right">The screen port's right edge.</param>
    /// <param name="bottom">The screen port's bottom edge; below the top when screen y runs down.</param>
    /// <param name="top">The screen port's top edge.</param>
    /// <param name="width">The picture's width in pixels.</param>
    /// <param name="height">The picture's height in pixels.</param>
    public RasterMap(double[] worldToScreen, int left, int right, int bottom, int top, int width, int height)
    {
        if (worldToScreen is not { Length: 16 })
            throw new ArgumentException("A world-to-screen transform has 16 values.", nameof(worldToScreen));

        _m = worldToScreen;
        _left = left;
        _top = top;
        // A port with no extent would divide by zero; it maps nothing instead.
        _scaleX = right != left ? (double)width / (right - left) : double.NaN;
        _scaleY = bottom != top ? (double)height / (bottom - top) : double.NaN;
    }

    /// <summary>
    /// The picture pixel a world point lands on. False for a point behind the camera (no positive homogeneous weight)
    /// or one that maps to no finite place.
    /// </summary>
    public bool TryMap(double x, double y, double z, out double px, out double py)
    {
        var m = _m;
        var w = m[12] * x + m[13] * y + m[14] * z + m[15];
        px = py = 0;
        if (!(w > 0))
            return false;

        var sx = (m[0] * x + m[1] * y + m[2] * z + m[3]) / w;
        var sy = (m[4] * x + m[5] * y + m[6] * z + m[7]) / w;
        px = (sx - _left) * _scaleX;
        py = (sy - _top) * _scaleY;
        return !double.IsNaN(px) && !double.IsInfinity(px) && !double.IsNaN(py) && !double.IsInfinity(py);
    }

    /// <summary>
    /// How many points a curve this long on screen is drawn with: one every few pixels, never fewer than its two ends.
    /// </summary>
    public static int Samples(double length)
    {
        // A NaN or negative length is a curve that could not be measured: its ends are all it gets.
        if (!(length > 0))
            return 2;

        return (int)Math.Min(MaxSamples, Math.Max(2, Math.Ceiling(length / PixelsPerSample) + 1));
    }
}
