// Stands in for the hosted render service's file making: the video container, the DXF linework and the
// zip of several renders behind a download link.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace RenderService;

static class Files
{
    /// <summary>An MP4 holding the frames as Motion JPEG: one track, one chunk, a fixed frame rate.</summary>
    public static byte[] Mp4(IReadOnlyList<byte[]> frames, int width, int height, int fps)
    {
        const int timescale = 1000;
        var delta = timescale / fps;
        var duration = delta * frames.Count;
        var ftyp = Box("ftyp", Ascii("isom"), U32(512), Ascii("isom"), Ascii("iso2"), Ascii("mp41"));
        var mdatHeader = 8;
        var chunkOffset = ftyp.Length + mdatHeader;
        var mdat = Box("mdat", frames.ToArray());

        var matrix = Cat(U32(0x10000), U32(0), U32(0), U32(0), U32(0x10000), U32(0), U32(0), U32(0), U32(0x40000000));
        var mvhd = Full("mvhd", 0, 0, U32(0), U32(0), U32(timescale), U32((uint)duration), U32(0x10000), U16(0x100),
            new byte[10], matrix, new byte[24], U32(2));
        var tkhd = Full("tkhd", 0, 3, U32(0), U32(0), U32(1), U32(0), U32((uint)duration), new byte[8], U16(0), U16(0),
            U16(0), U16(0), matrix, U32((uint)width << 16), U32((uint)height << 16));
        var mdhd = Full("mdhd", 0, 0, U32(0), U32(0), U32(timescale), U32((uint)duration), U16(0x55C4), U16(0));
        var hdlr = Full("hdlr", 0, 0, U32(0), Ascii("vide"), new byte[12], Ascii("VideoHandler\0"));
        var vmhd = Full("vmhd", 0, 1, U16(0), new byte[6]);
        var dinf = Box("dinf", Full("dref", 0, 0, U32(1), Full("url ", 0, 1)));
        var name = new byte[32];
        Encoding.ASCII.GetBytes("\u000cPhoto - JPEG").CopyTo(name, 0);
        var jpeg = Box("jpeg", new byte[6], U16(1), U16(0), U16(0), new byte[12], U16((ushort)width), U16((ushort)height),
            U32(0x480000), U32(0x480000), U32(0), U16(1), name, U16(0x18), U16(0xFFFF));
        var stsd = Full("stsd", 0, 0, U32(1), jpeg);
        var stts = Full("stts", 0, 0, U32(1), U32((uint)frames.Count), U32((uint)delta));
        var stsc = Full("stsc", 0, 0, U32(1), U32(1), U32((uint)frames.Count), U32(1));
        var stsz = Full("stsz", 0, 0, U32(0), U32((uint)frames.Count), Cat(frames.Select(f => U32((uint)f.Length)).ToArray()));
        var stco = Full("stco", 0, 0, U32(1), U32((uint)chunkOffset));
        var stbl = Box("stbl", stsd, stts, stsc, stsz, stco);
        var trak = Box("trak", tkhd, Box("mdia", mdhd, hdlr, Box("minf", vmhd, dinf, stbl)));
        var moov = Box("moov", mvhd, trak);
        return Cat(ftyp, mdat, moov);
    }

    static byte[] Box(string type, params byte[][] parts)
    {
        var body = Cat(parts);
        return Cat(U32((uint)(body.Length + 8)), Ascii(type), body);
    }

    static byte[] Full(string type, byte version, uint flags, params byte[][] parts)
        => Box(type, [U32(((uint)version << 24) | flags), .. parts]);

    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);

    static byte[] U32(uint v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(b, v);
        return b;
    }

    static byte[] U16(ushort v)
    {
        var b = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(b, v);
        return b;
    }

    /// <summary>
    /// Linework of a picture as an R12 DXF: the edges between its light and dark areas, traced on a grid
    /// and joined into straight runs, in the picture's pixel units with y up.
    /// </summary>
    public static byte[] Dxf(Image<Rgba32> picture)
    {
        const int cells = 160;
        var scale = (double)picture.Width / cells;
        var rows = Math.Max(1, (int)Math.Round(picture.Height / scale));
        using var grid = picture.Clone(c => c.Resize(cells, rows).Grayscale());
        var dark = new bool[cells, rows];
        double mean = 0;
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < cells; x++) mean += grid[x, y].R;
        mean /= cells * rows;
        for (var y = 0; y < rows; y++)
            for (var x = 0; x < cells; x++) dark[x, y] = grid[x, y].R < mean;

        var lines = new StringBuilder();
        void Line(double x1, double y1, double x2, double y2) => lines.Append(
            $"0\nLINE\n8\nLINEWORK\n10\n{x1 * scale:0.###}\n20\n{(rows - y1) * scale:0.###}\n30\n0\n11\n{x2 * scale:0.###}\n21\n{(rows - y2) * scale:0.###}\n31\n0\n");
        // Horizontal edges: between row y-1 and row y, joined along x.
        for (var y = 1; y < rows; y++)
            for (var x = 0; x < cells;)
            {
                if (dark[x, y] == dark[x, y - 1]) { x++; continue; }
                var start = x;
                while (x < cells && dark[x, y] != dark[x, y - 1]) x++;
                Line(start, y, x, y);
            }
        // Vertical edges: between column x-1 and column x, joined along y.
        for (var x = 1; x < cells; x++)
            for (var y = 0; y < rows;)
            {
                if (dark[x, y] == dark[x - 1, y]) { y++; continue; }
                var start = y;
                while (y < rows && dark[x, y] != dark[x - 1, y]) y++;
                Line(x, start, x, y);
            }
        var text = "0\nSECTION\n2\nHEADER\n9\n$ACADVER\n1\nAC1009\n9\n$INSUNITS\n70\n0\n0\nENDSEC\n"
                   + "0\nSECTION\n2\nTABLES\n0\nTABLE\n2\nLAYER\n70\n1\n0\nLAYER\n2\nLINEWORK\n70\n0\n62\n7\n6\nCONTINUOUS\n0\nENDTAB\n0\nENDSEC\n"
                   + "0\nSECTION\n2\nENTITIES\n" + lines + "0\nENDSEC\n0\nEOF\n";
        return Encoding.ASCII.GetBytes(text);
    }

    public static byte[] Zip(IEnumerable<(string Name, byte[] Bytes)> entries)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in entries)
            {
                using var entry = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
                entry.Write(bytes);
            }
        return stream.ToArray();
    }
}
