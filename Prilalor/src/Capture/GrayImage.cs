namespace Prilalor.Capture;

/// <summary>One byte per pixel, row by row from the top: the grey pictures the depth capture makes.</summary>
internal static class GrayImage
{
    /// <summary>
    /// The picture at another size, each new pixel read between the four old pixels around its centre.
    /// </summary>
    public static byte[] Resize(byte[] pixels, int width, int height, int newWidth, int newHeight)
    {
        if (width <= 0 || height <= 0 || pixels.Length < width * height)
            throw new ArgumentException("The pixels do not fill the size given.", nameof(pixels));
        if (newWidth <= 0 || newHeight <= 0)
            throw new ArgumentException("A picture needs a size.", nameof(newWidth));

        // The same size needs no sampling, and the copy keeps the caller's array its own.
        if (newWidth == width && newHeight == height)
            return (byte[])pixels.Clone();

        var result = new byte[newWidth * newHeight];
        var scaleX = (double)width / newWidth;
        var scaleY = (double)height / newHeight;
        for (var y = 0; y < newHeight; y++)
        {
            // The centre of the new pixel, in old pixel coordinates, clamped to the old centres.
            var sy = Math.Max(0, Math.Min(height - 1, (y + 0.5) * scaleY - 0.5));
            var y0 = (int)sy;
            var y1 = Math.Min(height - 1, y0 + 1);
            var fy = sy - y0;
            for (var x = 0; x < newWidth; x++)
            {
                var sx = Math.Max(0, Math.Min(width - 1, (x + 0.5) * scaleX - 0.5));
                var x0 = (int)sx;
                var x1 = Math.Min(width - 1, x0 + 1);
                var fx = sx - x0;
                var top = pixels[y0 * width + x0] * (1 - fx) + pixels[y0 * width + x1] * fx;
                var bottom = pixels[y1 * width + x0] * (1 - fx) + pixels[y1 * width + x1] * fx;
                result[y * newWidth + x] = (byte)Math.Round(top * (1 - fy) + bottom * fy);
            }
        }
        return result;
    }
}
