/*
 * Keeps a bounded, newest-first list of renders under one lock. Replace rebuilds it from a server
 * listing: listed fields come first, with the earlier row as a fallback, while path, source, link
 * and view name come only from the earlier row. Add writes the row for a render this app finished,
 * and Update edits one row in place. Replace and Add both end in Order, which sorts the list and
 * trims it to capacity.
 */
using Prilalor.Core.Mcp;

namespace Prilalor.Core.Jobs;

/// <summary>
/// One row in the prilalor:// page's history.
/// </summary>
internal sealed record HistoryItem(
    string RenderId,
    string? State,
    string? Prompt,
    string? Expert,
    string? ImageUrl,
    string? ThumbnailUrl,
    DateTimeOffset? CreatedAt,
    string? LocalPath = null,
    string? SourcePath = null,
    string? Link = null,
    string? ViewName = null)
{
    /// <summary>
    /// Exact, case-sensitive match; null counts as not succeeded.
    /// </summary>
    public bool Succeeded => State == "succeeded";
}

/// <summary>
/// What has been seen, newest first, oldest dropped when it grows past the cap.
/// </summary>
internal sealed class RenderHistory
{
    private readonly int _capacity;
    private readonly object _gate = new();
    private List<HistoryItem> _items = [];

    /// <summary>
    /// A capacity of zero or less becomes 1.
    /// </summary>
    public RenderHistory(int capacity = 20) => _capacity = Math.Max(1, capacity);

    public IReadOnlyList<HistoryItem> Items
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate it while the list changes.
                return _items.ToList();
            }
        }
    }

    public HistoryItem? Find(string renderId)
    {
        lock (_gate)
        {
            return _items.FirstOrDefault(i => i.RenderId == renderId);
        }
    }

    /// <summary>
    /// History is what the server listed, merged with what was already known.
    /// </summary>
    public void Replace(IEnumerable<RenderSummary> listed)
    {
        var summaries = listed.ToList();
        lock (_gate)
        {
            var before = _items.ToDictionary(i => i.RenderId);
            var fresh = new List<HistoryItem>();
            var seen = new HashSet<string>();

            foreach (var r in summaries)
            {
                // Only the first occurrence of an id in the listing counts.
                if (!seen.Add(r.RenderId))
                {
                    continue;
                }

                before.TryGetValue(r.RenderId, out var kept);

                fresh.Add(new HistoryItem(
                    r.RenderId,
                    r.State ?? kept?.State,
                    r.Prompt ?? kept?.Prompt,
                    r.Expert ?? kept?.Expert,
                    r.ImageUrl ?? kept?.ImageUrl,
                    r.ThumbnailUrl ?? kept?.ThumbnailUrl,
                    r.CreatedAt ?? kept?.CreatedAt,
                    kept?.LocalPath,
                    kept?.SourcePath,
                    kept?.Link,
                    kept?.ViewName));
            }

            // Rows the listing no longer holds are carried over while they have a
            // local file and are not older than the oldest listed row.
            var oldest = fresh.Count == 0 ? (DateTimeOffset?)null : fresh.Min(r => r.CreatedAt ?? DateTimeOffset.MinValue);
            // An unlisted row missing a creation time counts as newest and is kept. A listed row
            // missing one makes the bound MinValue, and an empty listing sets no bound, so in both
            // cases every row with a local file is kept.
            var carried = _items.Where(i =>
                !seen.Contains(i.RenderId)
                && i.LocalPath is not null
                && (oldest is null || (i.CreatedAt ?? DateTimeOffset.MaxValue) >= oldest));

            _items = Order(fresh.Concat(carried));
        }

        // Runs after the lock is released, once for every succeeded or failed summary, duplicates
        // included.
        RememberedKeys.Report(summaries
            .Where(r => r.State is "succeeded" or "failed")
            .Select(r => new PendingWork("render", r.RenderId, 1)));
    }

    /// <summary>Called when a render this app started finished.</summary>
    public HistoryItem Add(RenderEvent finished, DateTimeOffset? at = null)
    {
        var outcome = finished.Outcome ?? throw new ArgumentException("Not a finished render.", nameof(finished));
        var details = finished.State.Details;

        lock (_gate)
        {
            var existing = _items.FirstOrDefault(i => i.RenderId == outcome.RenderId);
            // The row is always marked succeeded with the outcome's path. An earlier creation time
            // wins over the given one, which wins over now.
            var item = new HistoryItem(
                outcome.RenderId,
                "succeeded",
                details.Prompt ?? existing?.Prompt,
                details.Mode ?? existing?.Expert,
                existing?.ImageUrl,
                existing?.ThumbnailUrl,
                existing?.CreatedAt ?? at ?? DateTimeOffset.UtcNow,
                outcome.Path,
                finished.SourcePath ?? existing?.SourcePath,
                outcome.Link ?? existing?.Link,
                details.ViewName);

            // Dropping any row with this id first keeps ids unique; Order can still trim the new
            // row when the list is full of newer ones.
            _items = Order(_items
                .Where(i => i.RenderId != outcome.RenderId)
                .Append(item));

            return item;
        }
    }

    /// <summary>Rename or otherwise amend what is known about a job.</summary>
    public HistoryItem? Update(string renderId, Func<HistoryItem, HistoryItem> change)
    {
        lock (_gate)
        {
            var index = _items.FindIndex(x => x.RenderId == renderId);
            if (index < 0)
            {
                return null;
            }

            // The changed row is not re-sorted or trimmed until the next Replace or Add.
            _items[index] = change(_items[index]);
            return _items[index];
        }
    }

    /// <summary>
    /// Missing times sort last; ties go to the longer id, then the ordinally greater one, so r10
    /// precedes r9 at the same time.
    /// </summary>
    private List<HistoryItem> Order(IEnumerable<HistoryItem> items) =>
        items
            .OrderByDescending(i => i.CreatedAt ?? DateTimeOffset.MinValue)
            .ThenByDescending(i => i.RenderId.Length)
            .ThenByDescending(i => i.RenderId, StringComparer.Ordinal)
            .Take(_capacity)
            .ToList();
}
