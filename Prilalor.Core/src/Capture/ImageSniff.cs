namespace Prilalor.Core.Capture;

/// <summary>
/// The format an image's own bytes declare, as the extension the file should be read under:
/// the name alone is not the format.
/// </summary>
internal static class ImageSniff
{
    /// <summary>
    /// The extension a format's leading bytes declare, or null for none of the five known here
    /// (PNG, JPEG, WEBP, GIF, BMP). WEBP is recognised by its RIFF header and the WEBP tag at offset 8.
    /// </summary>
    public static string? Extension(byte[] head, int length)
    {
        // length bounds the check, so a short or partly filled buffer never reads past the bytes
        // actually read.
        bool at(int i, byte[] b) => length >= i + b.Length && System.Linq.Enumerable.All(
            System.Linq.Enumerable.Select(b, (x, k) => head[i + k] == x), y => y);
        if (at(0, [0x89, 0x50, 0x4E, 0x47])) return ".png";
        if (at(0, [0xFF, 0xD8, 0xFF])) return ".jpg";
        // WEBP needs both the RIFF header and the tag at offset 8; RIFF alone may hold other
        // formats.
        if (at(0, [0x52, 0x49, 0x46, 0x46]) && at(8, [0x57, 0x45, 0x42, 0x50])) return ".webp";
        if (at(0, [0x47, 0x49, 0x46, 0x38])) return ".gif";
        // Checked last because its two-byte signature is the shortest, and so the weakest.
        if (at(0, [0x42, 0x4D])) return ".bmp";
        return null;
    }
}
