using System;

namespace Prilalor.Core;

/// <summary>Whether the preview on the panel still shows the newest render.</summary>
internal sealed class PreviewWatch
{
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(750);

    string _shown;   // the stamp the preview holds
    string _seen;    // the newest stamp observed
    DateTimeOffset _since;

    /// <summary>
    /// Nothing is stale before the first capture.
    /// </summary>
    public bool Stale => _shown != null && _seen != _shown;

    public void Captured(string stamp) => _shown = _seen = stamp;
    public void Forget() => _shown = _seen = null;

    /// <summary>What to do now the album was just read (<paramref name="stamp"/> null while it
    /// holds no particular render).</summary>
    public PreviewNext Look(string stamp, DateTimeOffset now)
    {
        // With nothing shown yet, the first read is captured at once, with no wait.
        if (_shown == null) return PreviewNext.Capture;
        if (stamp == _shown)
        {
            _seen = stamp;                 // back to what is shown (a redo of the shown render)
            return PreviewNext.Nothing;
        }
        if (stamp != _seen)
        {
            _seen = stamp;                 // newest moved on — restart the settle timer
            _since = now;
            return PreviewNext.Stale;
        }
        // The newest stamp must stay unchanged for Settle (750 ms) before it is captured; every
        // change restarts that wait.
        return now - _since >= Settle ? PreviewNext.Capture : PreviewNext.Stale;
    }
}
