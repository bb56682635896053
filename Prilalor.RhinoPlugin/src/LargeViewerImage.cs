using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Prilalor.Core.Display;
using Prilalor.Core.Viewer;
using EtoBitmap = Eto.Drawing.Bitmap;
using EtoImage = Eto.Drawing.Image;

namespace Prilalor.RhinoPlugin;

// The original, held for viewing. The file is decoded once and kept only as the source for cuts.
// A cut is made at the pixel count a display size asks for, and only a few sizes are kept.
// Cuts are held as Eto bitmaps, which is what the view draws.
sealed class LargeViewerImage : IDisposable
{
    const int KeptBuckets = 3;

    public event EventHandler Ready;
    // Read from the file's header, before a byte of pixel data. Zero until then, or until the
    // file is decoded for real.
    public int Width { get; private set; }
    public int Height { get; private set; }
    public string Path { get; }
    public bool Failed => _failed;
    // Set when even the full Eto decode fails; from then on Best returns nothing.
    bool _failed;
    volatile bool _disposed;
    // Guards _decoded and _stream, which are used off the UI thread.
    readonly object _gate = new object();
    // The System.Drawing original, decoded once and kept for the cuts.
    Image _decoded;
    // The encoded file, which the decoded image reads from for life.
    MemoryStream _stream;
    // The whole file decoded through Eto, used when the System.Drawing route fails or the size
    // could not be read from the header.
    EtoBitmap _etoFull;
    // Cuts by width.
    readonly Dictionary<int, EtoBitmap> _buckets = new();
    readonly List<int> _used = new();
    // One request at a time per size.
    readonly HashSet<int> _pending = new();
    public LargeViewerImage(string path)
    {
        Path = path;
        // A header that cannot be read leaves the size at zero; Best then falls back to a full decode.
        if (ImageHeader.TryReadSize(path, out var w, out var h))
        {
            Width = w;
            Height = h;
        }
    }

    // The pixels for a display this wide, in device pixels. While that size is being cut, the
    // nearest cached size stands in; null when nothing is cached yet. Ready is raised when the cut
    // arrives.
    public EtoBitmap Best(double shownWidth)
    {
        if (_disposed || _failed) return null;
        if (Width <= 0 || Height <= 0)
        {
            // With the size unknown there is no bucket to compute, so a full decode supplies Width
            // and Height first.
            Fallback(0, 0);
            if (_etoFull == null) return null;
        }
        var (bw, bh) = ImageBuckets.For(Width, Height, shownWidth);
        if (_buckets.TryGetValue(bw, out var hit))
        {
            Used(bw);
            return hit;
        }
        Request(bw, bh);
        // The nearest size by width stands in until the right one arrives.
        return _buckets.Count == 0 ? null : _buckets.OrderBy(kv => Math.Abs(kv.Key - bw)).First().Value;
    }

    void Request(int bw, int bh)
    {
        // A size already on its way is not asked for twice; every path that ends a request removes
        // it from _pending, success or failure.
        if (!_pending.Add(bw)) return;
        if (_etoFull != null)
        {
            // Already decoded through Eto: cut from that, synchronously.
            Arrive(bw, bw == Width ? _etoFull
                : new EtoBitmap(_etoFull, bw, bh, Eto.Drawing.ImageInterpolation.High));
            return;
        }
        _ = Task.Run(() =>
        {
            byte[] bytes = null;
            try { bytes = Scaled(bw, bh); }
            catch (Exception) { bytes = null; }
            // The continuation runs on the UI thread, where every field but _decoded and _stream
            // lives; the dispose check there drops a cut that lands after teardown.
            SafeEvent.Post(nameof(LargeViewerImage), () =>
            {
                if (_disposed) return;
                if (bytes == null) Fallback(bw, bh);
                else
                {
                    try { Arrive(bw, new EtoBitmap(bytes)); }
                    catch (Exception) { Fallback(bw, bh); }
                }
            });
        });
    }

    byte[] Scaled(int bw, int bh)
    {
        lock (_gate)
        {
        // A cut queued before Dispose may get the lock after the original was freed; this stops it
        // from decoding the file again.
        if (_disposed) return null;
        if (_decoded == null)
        {
            // The stream is kept open because a System.Drawing image decoded from a stream reads
            // from it for as long as it lives.
            _stream = new MemoryStream(File.ReadAllBytes(Path));
            _decoded = Image.FromStream(_stream);
        }
        var src = _decoded;
        var alpha = Image.IsAlphaPixelFormat(src.PixelFormat);
        var bmp = new Bitmap(bw, bh, alpha ? PixelFormat.Format32bppArgb : PixelFormat.Format24bppRgb);
        try
        {
        using (var gfx = Graphics.FromImage(bmp))
        {
            gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
            gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
            gfx.CompositingQuality = CompositingQuality.HighQuality;
            gfx.CompositingMode = CompositingMode.SourceCopy;
            // Mirrored wrapping keeps bicubic sampling at the border from blending in empty pixels.
            using var ia = new ImageAttributes();
            ia.SetWrapMode(WrapMode.TileFlipXY);
            gfx.DrawImage(src, new Rectangle(0, 0, bw, bh), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
        }
        using var ms = new MemoryStream();
        // The bytes are re-decoded by Eto on the UI thread, so the cut crosses threads as an
        // encoded buffer rather than a shared bitmap.
        bmp.Save(ms, alpha ? ImageFormat.Png : ImageFormat.Bmp); // PNG supports alpha; Bmp is the plain route and its encoder is cheap.
        return ms.ToArray();
        }
        finally { bmp.Dispose(); }
        }
    }

    // Decodes the whole file through Eto, learns the size if the header did not give it, and cuts
    // from that. If this fails too, the image is marked failed.
    void Fallback(int bw, int bh)
    {
        try
        {
            _etoFull ??= new EtoBitmap(Path);
            if (Width <= 0 || Height <= 0)
            {
                Width = _etoFull.Width;
                Height = _etoFull.Height;
            }
            if (bw <= 0) return;
            // A requested width at or past the full width reuses _etoFull itself, so every dispose
            // path skips that reference rather than freeing it twice.
            Arrive(bw, bw >= _etoFull.Width ? _etoFull
                : new EtoBitmap(_etoFull, bw, bh, Eto.Drawing.ImageInterpolation.High));
        }
        catch (Exception) { _failed = true; _pending.Remove(bw); SafeEvent.Raise(this, Ready); }
    }

    void Arrive(int bw, EtoBitmap bitmap)
    {
        _pending.Remove(bw);
        // A second arrival at the same size replaces the first, so the old bitmap is freed here.
        if (_buckets.TryGetValue(bw, out var old) && !ReferenceEquals(old, bitmap) && !ReferenceEquals(old, _etoFull)) old.Dispose();
        _buckets[bw] = bitmap;
        Used(bw);
        // The least recently used sizes go first.
        while (_used.Count > KeptBuckets)
        {
            var gone = _used[0];
            _used.RemoveAt(0);
            if (_buckets.TryGetValue(gone, out var drop) && !ReferenceEquals(drop, _etoFull))
                drop.Dispose();
            _buckets.Remove(gone);
        }
        SafeEvent.Raise(this, Ready);
    }

    void Used(int bw)
    {
        _used.Remove(bw);
        _used.Add(bw);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var d in _buckets.Values)
            if (!ReferenceEquals(d, _etoFull)) d.Dispose(); // _etoFull is freed once, below.
        _buckets.Clear();
        _etoFull?.Dispose();
        _etoFull = null;
        // The lock is taken off the UI thread so disposal never waits on a cut still running in
        // Scaled.
        _ = Task.Run(() => { lock (_gate) { _decoded?.Dispose(); _stream?.Dispose(); _decoded = null; _stream = null; } });
    }
}
