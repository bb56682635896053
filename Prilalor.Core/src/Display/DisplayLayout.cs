using System;
using System.Collections.Generic;
using System.IO;

namespace Prilalor.Core.Display;

/// <summary>Pure display geometry: thumbnail, single-image and split-grid sizing, the decode-width cap, and the thumbnail's look.</summary>
internal static class DisplayLayout
{
    /// <summary>Width of every thumbnail in the grid.</summary>
    public const double ThumbnailWidth = 160;

    /// <summary>The tallest a thumbnail grows; taller art is shrunk to fit.</summary>
    public const double ThumbnailMaxHeight = 200;

    /// <summary>Thumbnail height as a multiple of its width before any image is on it.</summary>
    public const double PlaceholderAspect = 0.5625;

    /// <summary>Smallest a viewer picture pane is allowed to be, in device-independent pixels.</summary>
    public const int ViewerMinSize = 120;

    /// <summary>Largest a viewer picture pane is allowed to be, in device-independent pixels.</summary>
    public const int ViewerMaxSize = 1600;

    /// <summary>Picture pane size used for a viewer restored without one.</summary>
    public const int ViewerDefaultSize = 320;

    /// <summary>Most images one split grid places; the rest are left out.</summary>
    public const int GridMaxImages = 16;

    /// <summary>Widest a picture is ever decoded at.</summary>
    public const int MaxDecodeWidth = 2048;

    /// <summary>Zoom below which a thumbnail shows nothing at all.</summary>
    public const double MinImageZoom = 0.5;

    /// <summary>Thumbnail size for an image of the given pixel size.</summary>
    public static (double w, double h) Thumbnail(int w, int h)
        => Fit(w, h, ThumbnailWidth, ThumbnailMaxHeight, PlaceholderAspect);

    /// <summary>A (maxW, maxH) box filled with an (w, h) image: the full width where the height allows, otherwise a tall image is shrunk down to the height cap.</summary>
    public static (double w, double h) Fit(int w, int h, double maxW, double maxH, double fallbackAspect)
    {
        // The shape is height over width. An unknown size on either side falls back to the given
        // aspect, so the box never divides by zero. For example, 800x600 gives 0.75, and 400x1000
        // gives 2.5.
        var tall = w > 0 && h > 0 ? (double)h / w : fallbackAspect;
        var imageH = maxW * tall;
        // For a thumbnail, 800x600 becomes (160, 120). 400x1000 would be 400 tall, which is past
        // 200, so it becomes (80, 200).
        return imageH <= maxH ? (maxW, imageH) : (maxH / tall, maxH);
    }

    /// <summary>The largest (w, h)-shaped rectangle that fits inside the given area (no crop, the whole image shows), centred in it.</summary>
    public static Box FitInside(int w, int h, Box area)
    {
        // With nothing to measure, the whole area is handed back unchanged.
        if (w <= 0 || h <= 0 || area.W <= 0 || area.H <= 0)
            return area;
        // The smaller ratio is the side that fills first. For example, 1000x500 in a 200x200 area
        // scales by 0.2 to 200x100, offset 50 down.
        var scale = System.Math.Min(area.W / w, area.H / h);
        var iw = w * scale;
        var ih = h * scale;
        return new(area.X + (area.W - iw) / 2, area.Y + (area.H - ih) / 2, iw, ih);
    }

    /// <summary>A viewer's remembered picture pane size, pinned to sane.</summary>
    public static int ClampViewerSize(int size)
        => size <= 0 ? ViewerDefaultSize : System.Math.Max(ViewerMinSize, System.Math.Min(ViewerMaxSize, size));

    /// <summary>The single viewer's image size: the pane's width, with the height capped at 1.5x that width.</summary>
    public static (double w, double h) Single(int w, int h, int size)
        => Fit(w, h, size, size * 1.5, PlaceholderAspect);

    /// <summary>Grid columns for this many images: 0 or 1 -> one; 2-4 -> two; 5-9 -> three; 10+ -> four.</summary>
    public static int Columns(int count)
        => count <= 4 ? (count <= 1 ? 1 : 2) : (count <= 9 ? 3 : 4);

    /// <summary>Rectangles for <paramref name="count"/> images in a <paramref name="width"/>-wide grid with <paramref name="gap"/> between - just the first <see cref="GridMaxImages"/> if there are more.</summary>
    public static IReadOnlyList<Box> Grid(int count, double width, double cellAspect, double gap)
    {
        var cells = new List<Box>();
        if (count <= 0 || width <= 0)
            return cells;
        // The cap comes before the column count and the loop, so 20 images lay out exactly like
        // 16.
        count = System.Math.Min(count, GridMaxImages);
        var columns = Columns(count);
        // Cells are never taller than twice their width. A zero, negative or NaN aspect fails the
        // test and uses the placeholder shape instead.
        var capped = cellAspect > 0 ? System.Math.Min(cellAspect, 2) : PlaceholderAspect;
        // For example, 500 wide with a gap of 10 and 3 columns gives (500 - 20) / 3 = 160 per
        // cell, and 90 tall at 0.5625. Image 4 then sits at row 1, column 1, which is (170, 100).
        var cellWidth = (width - gap * (columns - 1)) / columns;
        var cellHeight = cellWidth * capped;
        for (var i = 0; i < count; i++)
        {
            var row = i / columns;
            var column = i % columns;
            cells.Add(new(column * (cellWidth + gap), row * (cellHeight + gap), cellWidth, cellHeight));
        }
        return cells;
    }

    /// <summary>Height of <paramref name="count"/> images in this grid, or 0 with none.</summary>
    public static double GridHeight(int count, double width, double cellAspect, double gap)
    {
        var cells = Grid(count, width, cellAspect, gap);
        // The last cell is on the bottom row and every cell shares one height, so its bottom is
        // the grid's.
        return cells.Count == 0 ? 0 : cells[^1].Bottom;
    }

    /// <summary>The image a point falls in, by its index, or -1 for a gap between cells or outside the grid.</summary>
    public static int CellAt(IReadOnlyList<Box> cells, double x, double y)
    {
        // Scanned in order, so the lowest index containing the point wins.
        for (var i = 0; i < cells.Count; i++)
            if (cells[i].Contains(x, y))
                return i;
        return -1;
    }

    /// <summary>Divider position, 0-1, of a point across the viewer's row or column, clamped to the pane.</summary>
    public static double Fraction(double x, Box area)
        => area.W <= 0 ? 0.5 : Clamp01((x - area.X) / area.W);

    /// <summary>A stored divider position made safe to use: a non-finite value falls back to the middle, anything else is clamped to 0-1.</summary>
    public static double CleanFraction(double f)
        => double.IsNaN(f) || double.IsInfinity(f) ? 0.5 : Clamp01(f);

    /// <summary>The x the divider is drawn at across the viewer's row or column.</summary>
    public static double DividerX(Box area, double fraction)
        => area.X + area.W * Clamp01(fraction);

    /// <summary>True when a point is on the divider, give or take <paramref name="tolerance"/> - the drag target.</summary>
    public static bool OnDivider(double x, double y, Box area, double fraction, double tolerance)
        => area.Contains(x, y) && System.Math.Abs(x - DividerX(area, fraction)) <= tolerance;

    /// <summary>Decode width for an image shown <paramref name="shownWidth"/> across: twice that, pinned up to 64px steps so the decode cache's key only changes on a real scale change, and never past the image's own width or <see cref="MaxDecodeWidth"/>.</summary>
    public static int DecodeWidth(int sourceWidth, double shownWidth)
    {
        // The shown width is never taken below 1, so even a zero width decodes at 64.
        var width = (int)System.Math.Ceiling(System.Math.Max(1, shownWidth) * 2);
        // This rounds up to the next multiple of 64. For example, 150 shown gives 300, then 320. A
        // 250px source then caps it at 250.
        width = (width + 63) / 64 * 64;
        // the image's own size is a ceiling too - decoding past it adds nothing.
        var cap = sourceWidth > 0 ? System.Math.Min(sourceWidth, MaxDecodeWidth) : MaxDecodeWidth;
        return System.Math.Max(1, System.Math.Min(width, cap));
    }

    /// <summary>Height of an image scaled to the pane's width - nothing is cropped, no matter how tall or thin it is.</summary>
    public static double PictureHeight(int w, int h, double width)
        => w <= 0 || h <= 0 || !(width > 0) ? 0 : width * h / w;

    /// <summary>The look for a thumbnail that has or lacks a cached image, is stale or not, may be <paramref name="running"/>, and is shown at <paramref name="zoom"/> - below <see cref="MinImageZoom"/> nothing is drawn.</summary>
    public static ThumbnailLook Look(bool hasImage, bool stale, string? running, double zoom)
    {
        // Zoom is tested first: too small hides everything, even a running render.
        if (zoom < MinImageZoom)
            return new(ShowImage: false, Dim: false, Badge: null, Placeholder: null);
        // A running render outranks staleness. With an image, the running text is a badge on a
        // dimmed image; without one, it becomes the placeholder.
        if (running is not null)
            return hasImage
                ? new(ShowImage: true, Dim: true, Badge: running, Placeholder: null)
                : new(ShowImage: false, Dim: false, Badge: null, Placeholder: running);
        if (!hasImage)
            return new(ShowImage: false, Dim: false, Badge: null, Placeholder: "No render yet");
        return stale
            ? new(ShowImage: true, Dim: true, Badge: "Out of date", Placeholder: null)
            : new(ShowImage: true, Dim: false, Badge: null, Placeholder: null);
    }

    /// <summary>
    /// NaN compares false both ways and comes back unchanged, which is why CleanFraction tests for
    /// it first.
    /// </summary>
    private static double Clamp01(double v)
        => v < 0 ? 0 : v > 1 ? 1 : v;
}

/// <summary>What a thumbnail draws: the cached image or a placeholder text, possibly dimmed, with an optional state badge on top.</summary>
/// <param name="ShowImage">Draw the cached image.</param>
/// <param name="Dim">Draw the image dimmed - it is being rendered again or is out of date.</param>
/// <param name="Badge">State shown on top of the image - the running state or "Out of date".</param>
/// <param name="Placeholder">Text drawn in place of an image - the running state, or "No render yet".</param>
internal readonly record struct ThumbnailLook(bool ShowImage, bool Dim, string? Badge, string? Placeholder);

/// <summary>The shape of an image's pixels, and whether it and the pane showing it roughly match.</summary>
internal static class ImageShape
{
    /// <summary>How far apart two shapes may be - as a fraction of the pane's own shape - and still count as matching. 3%, enough to absorb a pane's width having been rounded to a whole pixel.</summary>
    public const double Tolerance = 0.03;

    /// <summary>True when either size is unknown (zero or negative) - there is no shape to compare, so the pixels are shown - or when the image's shape is within <see cref="Tolerance"/> of the pane's.</summary>
    public static bool Matches(int imageWidth, int imageHeight, int viewWidth, int viewHeight)
    {
        // The unknown sizes are tested before dividing, so neither ratio can be a division by
        // zero.
        if (imageWidth <= 0 || imageHeight <= 0 || viewWidth <= 0 || viewHeight <= 0)
            return true;
        var image = (double)imageWidth / imageHeight;
        var view = (double)viewWidth / viewHeight;
        // The difference is relative to the pane's shape. For example, 1920x1080 (1.778) in a
        // 700x400 pane (1.75) is about 1.6% off, so it matches.
        return System.Math.Abs(image - view) / view <= Tolerance;
    }
}

/// <summary>Reads the pixel size out of an image file's header, without decoding the pixels - a few bytes or a sequential scan, never the whole file.</summary>
internal static class ImageHeader
{
    /// <summary>How far into a JPEG's segments to look for the frame header before giving up on finding a size in one.</summary>
    private const long JpegScanLimit = 16 * 1024 * 1024;

    /// <summary>Width and height of an image - PNG, GIF, BMP, WebP (lossy, lossless or extended) or JPEG - or false when <paramref name="path"/> is none of those, could not be read, or has no size recorded.</summary>
    public static bool TryReadSize(string path, out int width, out int height)
    {
        // Both outputs are zeroed before anything can throw, so every false result leaves 0x0.
        width = height = 0;
        try
        {
            // Sharing read and write lets the header be read while another handle still has the
            // file open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096);
            return TryReadSize(stream, out width, out height);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // the file is gone, locked or the path is bad - no size to report.
            return false;
        }
    }

    /// <summary>The size the stream's own header records, or false when it is none of those, or shorter. A stream that cannot seek still works; a JPEG's segments are then read through rather than skipped.</summary>
    public static bool TryReadSize(Stream stream, out int width, out int height)
    {
        width = height = 0;
        // 32 bytes reach the deepest fixed offset any format uses (WebP's byte 29). The unread
        // tail stays zero, so each format checks got against its own need before trusting offsets.
        var head = new byte[32];
        var got = ReadUpTo(stream, head, 0, head.Length);
        // Ten bytes is the least any format here needs; GIF's size ends at byte 9.
        if (got < 10)
            return false;
        bool found;
        if (got >= 24 && head[0] == 0x89 && head[1] == 'P' && head[2] == 'N' && head[3] == 'G')
        {
            // every PNG begins with the same eight bytes and then carries its IHDR chunk: four bytes of length, the chunk type, then the size, big-endian.
            found = Ascii(head, 12, "IHDR");
            // These are read even when IHDR is absent, but the found check below discards them.
            width = BigEndian32(head, 16);
            height = BigEndian32(head, 20);
        }
        else if (Ascii(head, 0, "GIF8"))
        {
            // "GIF87a" or "GIF89a", then the screen size, little-endian, two bytes each.
            found = true;
            width = head[6] | (head[7] << 8);
            height = head[8] | (head[9] << 8);
        }
        else if (got >= 26 && head[0] == 'B' && head[1] == 'M')
        {
            // width and height sit at fixed offsets, little-endian, whether the header is BITMAPINFOHEADER or the old BITMAPCOREHEADER. The height is the one quirk: a negative one means the rows run top to bottom, which is a direction, not a size - take its size.
            found = true;
            // A header size of 12 marks the old layout, whose 16-bit sizes cannot be negative.
            if (LittleEndian32(head, 14) == 12)
            {
                width = head[18] | (head[19] << 8);
                height = head[20] | (head[21] << 8);
            }
            else
            {
                width = LittleEndian32(head, 18);
                height = Math.Abs(LittleEndian32(head, 22));
            }
        }
        else if (got >= 30 && Ascii(head, 0, "RIFF") && Ascii(head, 8, "WEBP"))
        {
            // "RIFF" <len> "WEBP", then a chunk: "VP8X" (extended), "VP8L" (lossless) or "VP8 " (lossy), each of which carries the size.
            found = WebP(head, out width, out height);
        }
        else if (head[0] == 0xFF && head[1] == 0xD8)
        {
            // JPEG is the exception to fixed offsets: segments here may come first, so their lengths have to be followed until one carries the size.
            found = Jpeg(stream, head, got, out width, out height);
        }
        else
        {
            found = false;
        }
        // A zero size, or a 32-bit field with its top bit set (negative as an int), is rejected
        // too. The outputs are reset so a caller never sees half a size.
        if (found && width > 0 && height > 0)
            return true;
        width = height = 0;
        return false;
    }

    private static bool WebP(byte[] h, out int width, out int height)
    {
        width = height = 0;
        if (Ascii(h, 12, "VP8X"))
        {
            // extended format: the chunk is four bytes of fourcc, four of length, then a flags byte and three reserved bytes before the 24-bit width-1 and height-1.
            width = 1 + (h[24] | (h[25] << 8) | (h[26] << 16));
            // The fields hold size minus one, so a stored 0 means 1 pixel.
            height = 1 + (h[27] | (h[28] << 8) | (h[29] << 16));
            return true;
        }
        if (Ascii(h, 12, "VP8L"))
        {
            // lossless: after the fourcc and length comes one signature byte, 0x2F, then the packed width-1 / height-1 pair - 14 bits each, low bits first.
            if (h[20] != 0x2F)
                return false;
            // This reads bytes 21-24, but only 28 of the 32 bits are size. The masks drop the top
            // four.
            var pair = (uint)LittleEndian32(h, 21);
            width = 1 + (int)(pair & 0x3FFF);
            height = 1 + (int)((pair >> 14) & 0x3FFF);
            return true;
        }
        if (Ascii(h, 12, "VP8 "))
        {
            // lossy: after the fourcc, length, and three bytes of frame tag comes the three-byte key frame signature 0x9D 0x01 0x2A, then width and height as 16-bit little-endian, only the low 14 bits of each meaningful.
            if (h[23] != 0x9D || h[24] != 0x01 || h[25] != 0x2A)
                return false;
            // Unlike the other WebP forms, these are the size itself, not size minus one. The mask
            // drops the two high bits.
            width = (h[26] | (h[27] << 8)) & 0x3FFF;
            height = (h[28] | (h[29] << 8)) & 0x3FFF;
            return true;
        }
        return false;
    }

    /// <summary>Walks a JPEG's segments until one carries the frame header's size, taking whatever the sniffing read already pulled into <paramref name="head"/> first.</summary>
    private static bool Jpeg(Stream stream, byte[] head, int headLength, out int width, out int height)
    {
        width = height = 0;
        // The two start-of-image bytes were already matched, so reading starts after them.
        // Position begins at 2 to count from the file's start.
        var reader = new ByteReader(stream, head, headLength, start: 2);
        // Position counts bytes consumed, whether skipped or read through, so this limit holds on
        // a stream that cannot seek as well.
        while (reader.Position < JpegScanLimit)
        {
            var b = reader.Next();
            if (b < 0) return false;
            if (b != 0xFF) continue; // resynchronise - a segment always starts at one.
            int code;
            // Any run of 0xFF fill bytes before a marker code is passed over.
            do { code = reader.Next(); } while (code == 0xFF);
            if (code < 0) return false;
            // Restart markers, a second start of image and TEM carry no length.
            if ((code >= 0xD0 && code <= 0xD7) || code == 0xD8 || code == 0x01)
                continue; // a standalone marker with no length to follow.
            if (code == 0xD9 || code == 0xDA)
                return false; // end of image, or the start of entropy-coded data - the frame header comes before either, so nothing more to find.
            var lengthHigh = reader.Next();
            var lengthLow = reader.Next();
            // Only the later byte is tested; this relies on an ended stream still returning
            // nothing on the next read.
            if (lengthLow < 0) return false;
            // The length counts its own two bytes, so anything below 2 is malformed.
            var length = (lengthHigh << 8) | lengthLow;
            if (length < 2) return false;
            // Start-of-frame markers run 0xC0-0xCF. 0xC4, 0xC8 and 0xCC share that range but are
            // not frame headers.
            if (code is >= 0xC0 and <= 0xCF
                and not 0xC4 and not 0xC8 and not 0xCC)
            {
                _ = reader.Next(); // precision, one byte - nothing here needs it.
                var heightHigh = reader.Next();
                var heightLow = reader.Next();
                var widthHigh = reader.Next();
                var widthLow = reader.Next();
                if (widthLow < 0) return false;
                // The frame header stores height before width.
                height = (heightHigh << 8) | heightLow;
                width = (widthHigh << 8) | widthLow;
                return true;
            }
            // The two length bytes are already consumed, hence minus 2.
            if (!reader.Skip(length - 2))
                return false; // the segment runs past the end of the file - nothing more to read.
        }
        return false;
    }

    /// <summary><see cref="Stream.Read(byte[], int, int)"/> is allowed to return less than asked, so a short read is not the end - only zero is.</summary>
    private static int ReadUpTo(Stream stream, byte[] buffer, int offset, int count)
    {
        var read = 0;
        while (read < count)
        {
            var chunk = stream.Read(buffer, offset + read, count - read);
            if (chunk <= 0) break;
            read += chunk;
        }
        return read;
    }

    private static bool Ascii(byte[] bytes, int at, string text)
    {
        // Past the buffer's end counts as a mismatch rather than an exception.
        if (at + text.Length > bytes.Length) return false;
        for (var i = 0; i < text.Length; i++)
            if (bytes[at + i] != text[i]) return false;
        return true;
    }

    private static int BigEndian32(byte[] bytes, int at)
        => (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];

    private static int LittleEndian32(byte[] bytes, int at)
        => bytes[at] | (bytes[at + 1] << 8) | (bytes[at + 2] << 16) | (bytes[at + 3] << 24);

    /// <summary>One byte at a time: the bytes <c>TryReadSize</c>'s sniffing read already pulled in are handed back first, then the stream itself - which is what lets a JPEG header be found on a stream that cannot seek.</summary>
    private sealed class ByteReader(Stream stream, byte[] head, int headLength, int start)
    {
        private int _headAt = start;
        private readonly byte[] _one = new byte[1];
        public long Position { get; private set; } = start;

        /// <summary>The next byte, or -1 at the end of everything there is.</summary>
        public int Next()
        {
            Position++;
            // Head bytes come first, then the stream, in that order, so nothing is read twice or
            // skipped.
            if (_headAt < headLength) return head[_headAt++];
            return stream.Read(_one, 0, 1) == 1 ? _one[0] : -1;
        }

        /// <summary>False when there is nothing left to skip past - only reached by a segment that runs off the end of a truncated file.</summary>
        public bool Skip(int count)
        {
            // Whatever the head still holds is used up first. Only the rest touches the stream.
            var fromHead = Math.Min(count, headLength - _headAt);
            _headAt += fromHead;
            Position += fromHead;
            var want = count - fromHead;
            if (want == 0) return true;
            if (stream.CanSeek)
            {
                // A seek past the end does not fail by itself, so a truncated segment is caught by
                // this length check instead.
                if (stream.Position + want > stream.Length) return false;
                stream.Seek(want, SeekOrigin.Current);
                Position += want;
                return true;
            }
            // The scratch buffer is capped at 8 KB however long the segment is.
            var scratch = new byte[Math.Min(want, 8192)];
            while (want > 0)
            {
                var read = stream.Read(scratch, 0, Math.Min(want, scratch.Length));
                // The stream ended before the segment did.
                if (read <= 0) return false;
                want -= read;
                Position += read;
            }
            return true;
        }
    }
}
