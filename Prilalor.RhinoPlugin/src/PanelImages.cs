using System.Collections.Concurrent;
using Eto.Drawing;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The page's pictures, cached and scaled on the way in rather than arriving at full size.
/// </summary>
/// <remarks>
/// <para>
/// Pictures are scaled once, on an off-UI thread, to a size the pane can actually show.
/// </para>
/// <para>
/// Loading never happens inside a paint and never blocks one.
/// </para>
/// </remarks>
internal sealed class PanelImages : IDisposable
{
    /// <summary>How many large pictures the recency cache keeps.</summary>
    private const int MaxLarge = 6;

    /// <summary>
    /// Runs work on the interface thread. The collections below are not locked, so Load and
    /// everything _post runs must stay on that one thread.
    /// </summary>
    private readonly Action<Action> _post;
    private bool _disposed;
    private readonly Dictionary<string, Bitmap> _done = new();
    private readonly Dictionary<string, List<Action<Bitmap?>>> _waiting = new();
    private readonly LinkedList<string> _large = new();   // recency, oldest first
    private readonly HashSet<string> _inUse = new();      // what the page still shows; never evicted

    public PanelImages(Action<Action> post) => _post = post;

    /// <summary>
    /// Hands <paramref name="ready"/> the picture at <paramref name="path"/>, scaled so neither
    /// side exceeds <paramref name="maxSide"/>, or null when it cannot (absent file, a corrupt
    /// image). <paramref name="large"/> keeps the result under the bounded recency cache instead
    /// of for the page's lifetime.
    /// </summary>
    public void Load(string kind, string path, int maxSide, Action<Bitmap?> ready, bool large = false)
    {
        // Here ready is called at once, on the caller's thread, before Load returns.
        if (_disposed || path is null || !File.Exists(path)) { ready(null); return; }

        // The key changes when the file is rewritten or asked for at another size, so either case
        // becomes a new entry.
        string key = Key(kind, path, maxSide);

        if (_done.TryGetValue(key, out var done))
        {
            if (large) Touch(key);
            ready(done);
            return;
        }
        // Repeated requests for a key already loading join its queue, so each picture is decoded
        // once.
        if (_waiting.TryGetValue(key, out var queue)) { queue.Add(ready); return; }
        _waiting[key] = new List<Action<Bitmap?>> { ready };

        // The continuation runs on fault too, and only a completed task's result is read.
        Task.Run(() => Scaled(path, maxSide)).ContinueWith(t =>
        {
            var bytes = t.Status == TaskStatus.RanToCompletion ? t.Result : null;
            _post(() => Landed(key, path, maxSide, bytes, large));
        }, TaskScheduler.Default);
    }

    /// <summary>What the page shows right now. Eviction never takes it, so a grid that holds more
    /// than the cache does not cycle through its own tiles.</summary>
    public void InUse(params string[] keys)
    {
        _inUse.Clear();
        foreach (var key in keys) if (key is not null) _inUse.Add(key);
    }

    /// <summary>
    /// Keyed by size and modification time, so a rewritten file replaces the cached picture
    /// rather than this continuing to show the file that preceded it.
    /// </summary>
    public static string Key(string kind, string path, int maxSide)
    {
        long ticks;
        try { ticks = File.GetLastWriteTimeUtc(path).Ticks; }
        catch (Exception) { ticks = 0; }
        return $"{kind}|{maxSide}|{ticks}|{path}";
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var bitmap in _done.Values) bitmap.Dispose();
        _done.Clear();
        // Queued callbacks are dropped without ever being called.
        _waiting.Clear();
        _large.Clear();
    }

    // ----------------------------------------------------------------- the seam

    private void Landed(string key, string path, int maxSide, byte[]? bytes, bool large)
    {
        if (_disposed) return;

        var bitmap = bytes is null ? null : FromBytes(bytes);
        // A failure is not cached and is passed to the waiters as null, so a later Load tries
        // again.
        bitmap ??= OnThisThread(path, maxSide);   // no decoding worker: pay it here, still scaled

        if (bitmap is not null)
        {
            _done[key] = bitmap;
            if (large) { Touch(key); Evict(); }
        }

        if (!_waiting.TryGetValue(key, out var queue)) return;
        _waiting.Remove(key);
        // Every waiter receives the same cached instance, which the cache still owns.
        foreach (var ready in queue) ready(bitmap);
    }

    private void Touch(string key)
    {
        _large.Remove(key);
        _large.AddLast(key);
    }

    /// <summary>The oldest go first; a picture on screen never does.</summary>
    private void Evict()
    {
        {
            var node = _large.First;
            // Pictures in use are stepped over, so the count can stay above MaxLarge when more of
            // them are on screen.
            while (_large.Count > MaxLarge && node is not null)
            {
                var next = node.Next;
                if (!_inUse.Contains(node.Value))
                {
                    if (_done.TryGetValue(node.Value, out var gone))
                        gone.Dispose();
                    _done.Remove(node.Value);
                    _large.Remove(node);
                }
                node = next;
            }
        }
    }

    private static byte[]? Scaled(string path, int maxSide)
    {
        try
        {
            using var source = new System.Drawing.Bitmap(path);
            var (w, h) = Fit(source.Width, source.Height, maxSide);
            // The 32-bit ARGB format keeps transparency, and PNG carries it across to the
            // interface thread without loss.
            using var small = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(small))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                g.DrawImage(source, 0, 0, w, h);
            }

            using var stream = new MemoryStream();
            small.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            return stream.ToArray();
        }
        catch (Exception)
        {
            return null;   // the UI thread decodes it instead
        }
    }

    /// <summary>The bitmap is disposed by whoever put it in the cache.</summary>
    private static Bitmap? FromBytes(byte[] bytes)
    {
        try { return new Bitmap(bytes); }
        catch (Exception) { return null; }
    }

    private static Bitmap? OnThisThread(string path, int maxSide)
    {
        try
        {
            using var source = new Bitmap(path);
            var (w, h) = Fit(source.Width, source.Height, maxSide);
            return new Bitmap(source, w, h, ImageInterpolation.High);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static (int, int) Fit(int width, int height, int maxSide)
    {
        // Size is never scaled up, and neither side drops below 1. For 4000×3000 at maxSide 256,
        // scale is 0.064, giving 256×192.
        int longest = Math.Max(1, Math.Max(width, height));
        double scale = Math.Min(1.0, (double)maxSide / longest);
        return (Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}
