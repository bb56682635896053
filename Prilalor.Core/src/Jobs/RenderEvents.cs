/*
 * Tracks in-flight render jobs and broadcasts each change to subscribers. Queued hands out a job
 * number. The other notifications transform the recorded state through Raise, which drops job
 * numbers it does not hold. Under one lock, Raise updates the active map, the last finished event
 * and a snapshot of the handlers. It then calls each subscriber outside the lock and reports any
 * exception to ListenerFailed.
 */
using System.Collections.Concurrent;

namespace Prilalor.Core.Jobs;

/// <summary>
/// Every observable change to an in-flight render, and the jobs that are in
/// flight right now.
/// </summary>
internal sealed class RenderEvents
{
    private readonly object _gate = new();
    private readonly Dictionary<long, RenderJobState> _active = new();
    private EventHandler<RenderEvent>? _handlers;

    /// <summary>
    /// Invoked for a subscriber that threw. Being wired up after construction,
    /// this is mutable on purpose.
    /// </summary>
    public Action<Exception>? ListenerFailed { get; set; }

    public event EventHandler<RenderEvent>? Raised
    {
        add
        {
            lock (_gate)
            {
                _handlers += value;
            }
        }
        remove
        {
            lock (_gate)
            {
                _handlers -= value;
            }
        }
    }

    /// <summary>The jobs in flight, oldest first.</summary>
    public IReadOnlyList<RenderJobState> Active
    {
        get
        {
            lock (_gate)
            {
                // Job numbers come from an increasing counter, so this order is queue order; the
                // list is a copy made under the lock.
                return _active.Values.OrderBy(j => j.Job).ToList();
            }
        }
    }

    public RenderEvent? LastFinished
    {
        get
        {
            lock (_gate)
            {
                return _lastFinished;
            }
        }
    }
    private RenderEvent? _lastFinished;
    private long _nextJob;

    /// <summary>A job for the given details; execution has not been claimed yet.</summary>
    public long Queued(RenderDetails details)
    {
        var job = Interlocked.Increment(ref _nextJob);
        var state = new RenderJobState(job, Stage.Starting, null, details, DateTimeOffset.UtcNow);
        // The state is already built, so the transform ignores its argument; Raise passes null
        // only for Queued.
        Raise(RenderEventKind.Queued, job, _ => state);
        return job;
    }

    public void Started(long job, string renderId) =>
        Raise(RenderEventKind.Started, job, s => s with { RenderId = renderId });

    /// <summary>
    /// Returning null when the stage is unchanged makes Raise skip both the update and the event.
    /// </summary>
    public void StageChanged(long job, Stage stage) =>
        Raise(RenderEventKind.StageChanged, job, s => s.Stage == stage ? null : s with { Stage = stage });

    public void Finished(long job, RenderOutcome outcome, string sourcePath) =>
        Raise(RenderEventKind.Finished, job, s => s with { RenderId = outcome.RenderId }, outcome, sourcePath);

    public void Failed(long job, string message) =>
        Raise(RenderEventKind.Failed, job, s => s, message: message);

    private void Raise(
        RenderEventKind kind,
        long job,
        Func<RenderJobState, RenderJobState?> next,
        RenderOutcome? outcome = null,
        string? sourcePath = null,
        string? message = null)
    {
        RenderEvent raised;
        EventHandler<RenderEvent>? handlers;

        try
        {
            lock (_gate)
            {
                RenderJobState? state;
                if (kind == RenderEventKind.Queued)
                {
                    state = next(null!);
                }
                else if (!_active.TryGetValue(job, out var current))
                {
                    // Unknown jobs, including ones already finished or failed, are ignored without
                    // an event.
                    return;
                }
                else
                {
                    state = next(current);
                }

                if (state is null)
                {
                    return;
                }

                // Finished or failed jobs leave the active set, but the event still carries their
                // last state.
                if (kind is RenderEventKind.Finished or RenderEventKind.Failed)
                {
                    _active.Remove(job);
                }
                else
                {
                    _active[job] = state;
                }

                raised = new RenderEvent(kind, state, outcome, sourcePath, message);
                if (kind == RenderEventKind.Finished)
                {
                    _lastFinished = raised;
                }

                // Delegates are immutable, so subscribers added or removed after this snapshot do
                // not change who hears this event.
                handlers = _handlers;
            }
        }
        catch (Exception error)
        {
            // A throwing transform is reported here, and no event is raised.
            Report(error);
            return;
        }

        if (handlers is null)
        {
            return;
        }

        // Each subscriber is called on its own, so one that throws does not stop the rest.
        foreach (var listener in handlers.GetInvocationList())
        {
            try
            {
                ((EventHandler<RenderEvent>)listener)(this, raised);
            }
            catch (Exception error)
            {
                Report(error);
            }
        }
    }

    /// <summary>
    /// Exceptions from ListenerFailed are swallowed, so reporting can never throw out of Raise.
    /// </summary>
    private void Report(Exception error)
    {
        try
        {
            ListenerFailed?.Invoke(error);
        }
        catch
        {
            // There is nowhere left to go. It has still failed.
        }
    }
}
