using System;

namespace Prilalor.Core;

/// <summary>A burst of pokes yields exactly one Due, once the window after the first
/// poke has elapsed.</summary>
internal sealed class Debounce(TimeSpan wait)
{
    public TimeSpan Wait { get; } = wait;
    DateTimeOffset? _due;

    /// <summary>Starts the window at the first poke; later pokes keep the time already set.</summary>
    public void Poke(DateTimeOffset now) { _due ??= now + Wait; }

    /// <summary>True exactly once the window has elapsed, and clears it.</summary>
    public bool Due(DateTimeOffset now)
    {
        // Clearing _due makes a burst report Due only once, until the next poke.
        if (_due is not { } due || now < due) return false;
        _due = null;
        return true;
    }
}
