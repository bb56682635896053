namespace Prilalor.Core;

using Prilalor.Core.Jobs;

/// <summary>The ids of the render actions THIS sketch started.
///
/// <para>Panel state, not a document: two sketches of the same
/// definition must not read each other's pile. The shared RenderHistory
/// keeps the durable record, but it lives next to the definition and
/// has no idea which sketch asked.</para>
///
/// <para>Most recent first, and kept across close and reopen of the
/// same sketch, so the render you chose before closing the tab is still
/// what the buttons edit afterwards. Not persisted: a fresh start is a
/// fresh pile.</para>
/// </summary>
internal sealed class SessionRenders
{
    private readonly object _gate = new();
    private readonly List<string> _ids = new();

    /// <summary>Most recent first.</summary>
    public IReadOnlyList<string> Ids
    {
        // A copy, so callers can enumerate while another thread adds or clears.
        get { lock (_gate) return _ids.ToList(); }
    }

    public int Count
    {
        get { lock (_gate) return _ids.Count; }
    }

    /// <summary>True when the id was new: the pile changed.</summary>
    public bool Add(string renderId)
    {
        // Null or empty ids are ignored and report no change.
        if (string.IsNullOrEmpty(renderId))
            return false;
        lock (_gate)
        {
            // Moving an existing id to the front keeps each id once; a repeat press reorders the
            // pile without growing it.
            var existed = _ids.Remove(renderId);
            _ids.Insert(0, renderId);
            return !existed;
        }
    }

    public void Clear()
    {
        lock (_gate) _ids.Clear();
    }

    /// <summary>The piled actions, most recent first. An id whose
    /// history entry is gone is skipped, not shown as an empty card.</summary>
    public IReadOnlyList<HistoryItem> Items(RenderHistory history)
    {
        // Reads a snapshot, so history lookups run outside the lock.
        return Ids.Select(history.Find).Where(i => i != null)!.Select(i => i!).ToList();
    }
}
