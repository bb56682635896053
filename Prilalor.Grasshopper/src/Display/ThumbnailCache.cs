/*
 * Keeps a most-recently-used list of scaled bitmaps, keyed by path, file write time and requested
 * width, under a count cap and a total pixel budget. On a miss, Get adds an empty entry, queues a
 * background decode and returns null. The decode finishes on the Rhino UI thread under Gate,
 * stores the bitmap and then calls ready so the caller can ask again. Every list change and every
 * change to _pixels happens under Gate. Drop keeps _pixels equal to the stored bitmaps' area and
 * disposes them.
 */
namespace Prilalor.Grasshopper.Display;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Prilalor.Core.Display;

internal readonly record struct ImageInfo(bool Exists, int Width, int Height);

internal static partial class ThumbnailCache
{
    private sealed record FileState(bool Exists, DateTime Written, int Width, int Height, DateTime CheckedAt);
    private sealed class Entry(string path, DateTime written, int width)
    {
        public string Path { get; } = path;
        public DateTime Written { get; } = written;
        public int Width { get; } = width;
        public Bitmap? Bitmap { get; set; }
        public bool Failed { get; set; }
    }
    private const int MaxEntries = 64;
    private const long MaxPixels = 25_000_000;
    private static readonly TimeSpan RecheckEvery = TimeSpan.FromSeconds(1);
    private static readonly Dictionary<string, FileState> Files = new(StringComparer.Ordinal);
    private static readonly LinkedList<Entry> Bitmaps = new();
    private static readonly object Gate = new();
    /// <summary>
    /// Sum of Width*Height over the bitmaps held by entries; empty or pending entries add nothing.
    /// </summary>
    private static long _pixels;

    public static ImageInfo Probe(string? path)
    {
        if (string.IsNullOrEmpty(path)) return default;
        var state = Current(path);
        return new(state.Exists, state.Width, state.Height);
    }

    public static Bitmap? Get(string? path, int width, Action ready, out bool failed)
    {
        // Starts true so a null path, a width of zero or less, or a missing file all report
        // failure; a pending decode returns null with failed false.
        failed = true;
        if (string.IsNullOrEmpty(path) || width <= 0) return null;
        FileState state = Current(path);
        if (!state.Exists) return null;
        failed = false;
        lock (Gate)
        {
            for (var node = Bitmaps.First; node != null; node = node.Next)
            {
                Entry e = node.Value;
                if (e.Path != path || e.Written != state.Written || e.Width != width) continue;
                // A matching entry that failed, or is still pending, returns null without starting
                // another decode, so a failed entry stays until it is evicted or the file's write
                // time changes.
                failed = e.Failed;
                if (e.Bitmap == null) return null;
                // Moving hits to the front keeps Last as the least recently used, which Trim
                // evicts first.
                Bitmaps.Remove(node); Bitmaps.AddFirst(node);
                return e.Bitmap;
            }
            // Only entries for this path with a different write time are dropped; other widths at
            // the same write time stay.
            for (var node = Bitmaps.First; node != null;)
            { var next = node.Next; if (node.Value.Path == path && node.Value.Written != state.Written) Drop(node); node = next; }
            var entry = new Entry(path, state.Written, width);
            Bitmaps.AddFirst(entry);
            Decode(entry, ready);
            Trim();
            return null;
        }
    }

    private static FileState Measure(string path, DateTime written, DateTime now)
    {
        // File I/O stays outside the lock; concurrent measurements of one path are harmless.
        int width;
        int height;
        // An unreadable header still counts as existing, with a size of 0 by 0.
        if (!ImageHeader.TryReadSize(path, out width, out height)) return new FileState(true, written, 0, 0, now);
        return new FileState(true, written, width, height, now);
    }

    private static void Decode(Entry entry, Action ready)
    {
        _ = Task.Run(() =>
        {
            Bitmap? scaled = null;
            try { scaled = Scale(entry.Path, entry.Width); }
            catch { /* A damaged or disappearing image shows its placeholder state. */ }
            global::Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                lock (Gate)
                {
                    // If the entry was dropped while decoding, the new bitmap is disposed instead
                    // of stored, and Failed is set only when decoding threw; ready runs in every
                    // case.
                    if (Bitmaps.Contains(entry) && scaled != null)
                    { entry.Bitmap = scaled; _pixels += (long)scaled.Width * scaled.Height; Trim(); }
                    else { entry.Failed = scaled == null; scaled?.Dispose(); }
                }
                ready();
            });
        });
    }

    private static Bitmap Scale(string path, int width)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var source = Image.FromStream(input);
        // Never upscales and keeps the aspect: a 4000x3000 source at width 240 gives 240x180, and
        // a 100x50 source at width 240 stays 100x50.
        width = Math.Max(1, Math.Min(width, source.Width));
        int height = Math.Max(1, (int)Math.Round(source.Height * (double)width / source.Width));
        var bitmap = new Bitmap(width, height);
        // If drawing throws, the bitmap is disposed before rethrowing, and Decode records the
        // entry as failed.
        try
        {
            using var graphics = Graphics.FromImage(bitmap);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.CompositingQuality = CompositingQuality.HighQuality;
            graphics.DrawImage(source, new Rectangle(0, 0, width, height));
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }

    /// <summary>
    /// Evicts from the tail while there are more than 64 entries, or while over the pixel budget
    /// with more than one entry, so one oversized bitmap can stay.
    /// </summary>
    private static void Trim()
    {
        while (Bitmaps.Count > MaxEntries || _pixels > MaxPixels && Bitmaps.Count > 1) Drop(Bitmaps.Last!);
    }

    private static void Drop(LinkedListNode<Entry> node)
    {
        // Pending entries hold no bitmap, so nothing is subtracted for them.
        Bitmaps.Remove(node);
        Bitmap? bitmap = node.Value.Bitmap;
        if (bitmap == null) return;
        _pixels -= (long)bitmap.Width * bitmap.Height; node.Value.Bitmap = null; bitmap.Dispose();
    }
}
