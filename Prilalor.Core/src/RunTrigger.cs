namespace Prilalor.Core;

using System;

// When a Run input starts a render, as a function of its value and the clock, so it is
// testable without Rhino. A click runs on the next update. A rise of Run is deferred: it
// runs on the first later update once Settle has passed or Run has gone false, and until
// then the caller is asked to check again.
internal sealed class RunTrigger
{
    // How long a rise of Run is held before it runs.
    public static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(350);

    bool _last;
    DateTime? _armedAt;
    bool _clicked;

    public bool ClickPending => _clicked;

    public void Click() => _clicked = true;

    public bool Update(bool run, DateTime now, out bool recheck)
    {
        recheck = false;
        // Only a change from false to true arms the timer; holding Run true does not re-arm it.
        var rising = run && !_last;
        _last = run;
        // A click wins over any armed rise and clears it, so the two never run twice for one
        // press.
        if (_clicked)
        {
            _clicked = false;
            _armedAt = null;
            return true;
        }
        if (rising)
        {
            _armedAt = now;
            recheck = true;
            return false;
        }
        if (!_armedAt.HasValue) return false;
        // Run held true inside the 350 ms window waits; dropping Run to false before then fires at
        // once.
        if (run && now - _armedAt.Value < Settle)
        {
            recheck = true;
            return false;
        }
        _armedAt = null;
        return true;
    }
}
