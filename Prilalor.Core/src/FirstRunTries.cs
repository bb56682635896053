namespace Prilalor.Core;

/// <summary>The attempts to open the panel on a first run, with time passed in rather than read
/// from a clock, so the arithmetic can be tested. Ticks before a model exists are not attempts;
/// a panel found open counts once it has stayed open for <see cref="FirstRun.Confirm"/>; a panel
/// hidden again is tried again, up to <see cref="FirstRun.MaxTries"/> times.</summary>
internal sealed class FirstRunTries
{
    public FirstRunTries(DateTime loadedAt) => _loadedAt = loadedAt;

    /// <summary>The moment the settle is measured from; moved on while there is no model yet.</summary>
    private DateTime _loadedAt;
    /// <summary>
    /// Set when the panel was first seen open; cleared whenever it is found hidden again.
    /// </summary>
    private DateTime? _seenAt;
    /// <summary>
    /// MinValue lets the first attempt depend only on the settle time.
    /// </summary>
    private DateTime _nextTry = DateTime.MinValue;

    public int Tries { get; private set; }
    public bool Done { get; private set; }

    /// <summary>A tick found no way to show the panel (no model tab yet): this is not an attempt,
    /// but the moment the settle is measured from is now.</summary>
    public void NoModelYet(DateTime now)
    {
        // Once the run is over, late ticks leave the state alone.
        if (!Done) _loadedAt = now;
    }

    /// <summary>
    /// Example: loaded at t=0, the first attempt comes at t=3s; after a hidden result at t=3s, the
    /// next comes at t=5s.
    /// </summary>
    public bool Due(DateTime now) =>
        !Done && now - _loadedAt >= FirstRun.Settle && now >= _nextTry;

    /// <summary>Reports whether the panel was visible after an attempt. A panel found open is
    /// watched for <see cref="FirstRun.Confirm"/> before it is welcomed. Returns true when the run
    /// is over, because it worked or because it has had its chances.</summary>
    public bool Tried(DateTime now, bool panelVisible)
    {
        if (panelVisible)
        {
            // A panel open on the moment it was found is not enough: one that is hidden
            // again is tried again, until it is either found and stays, or five times is enough.
            if (_seenAt is { } seen && now - seen >= FirstRun.Confirm) return Done = true;
            // The first sighting starts the confirm window; later sightings keep it, so the next
            // check is seen+6s.
            _nextTry = (_seenAt ??= now) + FirstRun.Confirm;
            return false;
        }
        // The panel was hidden again, so the confirm window restarts from the next time it is
        // seen.
        _seenAt = null;
        // Only hidden results count toward MaxTries; a panel that stays open never uses a try.
        if (++Tries >= FirstRun.MaxTries) Done = true;
        else _nextTry = now + FirstRun.Retry;
        return Done;
    }
}
