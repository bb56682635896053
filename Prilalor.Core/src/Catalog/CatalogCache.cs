using System.Collections.Concurrent;

namespace Prilalor.Core.Catalog;

/// <summary>
/// A small time cache for reference data that is cheap to show but
/// expensive to repeat — the catalogue and the balance. In-flight requests
/// are shared, success lives for the configured time, and failure is never
/// kept.
/// </summary>
internal sealed class CatalogCache<T>(TimeSpan lifetime, Func<DateTimeOffset>? now = null)
    where T : class
{
    private readonly Func<DateTimeOffset> _now = now ?? (() => DateTimeOffset.UtcNow);
    private readonly object _gate = new();
    private readonly System.Collections.Generic.Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    public TimeSpan Lifetime { get; } = lifetime;

    /// <summary>
    /// The value for <paramref name="key"/> while it is fresh, otherwise a
    /// shared request to <paramref name="fetch"/>. A failed or cancelled
    /// request is removed from the cache.
    /// </summary>
    public Task<T> GetAsync(string key, Func<Task<T>> fetch)
    {
        Task<T> task;
        lock (_gate)
        {
            // A faulted or cancelled entry counts as missing even before its continuation has
            // removed it, so a new fetch starts at once.
            if (_entries.TryGetValue(key, out Entry? entry)
                && !entry.Task.IsFaulted
                && !entry.Task.IsCanceled
                && (!entry.Task.IsCompleted || (_now() - entry.At) < Lifetime))
            {
                return entry.Task;
            }

            // fetch runs inside the lock, so it must return a task quickly and must not call back
            // into this cache.
            task = fetch();
            // The time is taken when the request starts, so a slow request uses up part of its own
            // lifetime.
            _entries[key] = new Entry(task, _now());
        }

        // ContinueWith, not await: the side effect is removal, and the
        // caller's own task is still the original one.
        task.ContinueWith(
            (Task<T> t) =>
            {
                lock (_gate)
                {
                    // Removes the entry only if it is still this task, so a newer request stored
                    // under the key is left alone.
                    if (_entries.TryGetValue(key, out Entry? entry) && ReferenceEquals(entry.Task, t))
                    {
                        _entries.Remove(key);
                    }
                }
            },
            TaskContinuationOptions.NotOnRanToCompletion);
        return task;
    }

    /// <summary>The fresh value for <paramref name="key"/>, or null.</summary>
    public T? Peek(string key)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out Entry? entry)
                && entry.Task.Status == TaskStatus.RanToCompletion
                && (_now() - entry.At) < Lifetime)
            {
                // Result here cannot block, since the status check has already shown the task ran
                // to completion.
                return entry.Task.Result;
            }
            return null;
        }
    }

    /// <summary>Forget everything — on sign-out.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    private sealed record Entry(Task<T> Task, DateTimeOffset At);
}
