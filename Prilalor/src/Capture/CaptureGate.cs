using System.Threading;
using Rhino;

namespace Prilalor.Capture;

/// <summary>
/// Tells the other tools that a viewport is being captured, so they can keep out of it.
/// <para>
/// One shared count rather than one per class, because what is being excluded is the act of capturing, not any particular
/// tool's business with it.
/// </para>
/// </summary>
internal static class CaptureGate
{
    /// <summary>
    /// A count and not a flag, so nested or overlapping captures keep Busy true until the last one
    /// ends.
    /// </summary>
    private static int _depth;

    /// <summary>True while any capture is under way on this Rhino process.</summary>
    public static bool Busy => Volatile.Read(ref _depth) > 0;

    /// <summary>Held for the life of the capture; the count is released when it ends, including through a throw.</summary>
    public static System.IDisposable Enter()
    {
        Interlocked.Increment(ref _depth);
        return new Exit();
    }

    private sealed class Exit : System.IDisposable
    {
        /// <summary>
        /// Per-handle flag: a second Dispose on the same handle cannot take away another capture's
        /// count.
        /// </summary>
        private int _done;

        /// <summary>Ending twice does nothing.</summary>
        public void Dispose()
        {
            // Exchange makes the check and the set one step, so two threads disposing at once
            // decrement only once.
            if (Interlocked.Exchange(ref _done, 1) == 0)
                Interlocked.Decrement(ref _depth);
        }
    }
}
