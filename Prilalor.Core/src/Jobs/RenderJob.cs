/*
 * Remembers, per render id, the engine, the credits spent and the press a render belongs to; a
 * press groups jobs queued close together with equal details. Observe is fed render events. Queued
 * assigns the job a press number, Started and Finished record facts under the render id, and
 * Finished or Failed forget the job's press. Find and PressOf read the facts; at most 500 ids are
 * kept, and the earliest seen is dropped first.
 */
using Prilalor.Core.Mcp;

namespace Prilalor.Core.Jobs;

/// <summary>
/// What the prilalor:// page needs to keep showing once the render has answered.
/// </summary>
internal sealed record RenderFact(string? Engine, int? Credits, long Press);

internal sealed class RenderFacts
{
    /// <summary>
    /// How close two jobs of equal details must be to share a press.
    /// </summary>
    public static readonly TimeSpan SamePress = TimeSpan.FromSeconds(1);

    private const int Capacity = 500;

    private readonly object _gate = new();
    private readonly Dictionary<long, long> _pressOfJob = new();
    private readonly Dictionary<string, RenderFact> _facts = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();
    private readonly Func<DateTimeOffset> _clock;
    private RenderDetails? _lastDetails;
    private DateTimeOffset _lastQueued;
    private long _press;

    public RenderFacts(Func<DateTimeOffset>? clock = null) =>
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

    public RenderFact? Find(string renderId)
    {
        lock (_gate)
        {
            return _facts.TryGetValue(renderId, out var fact) ? fact : null;
        }
    }

    /// <summary>
    /// Every render in the same press as the given one, oldest first, the given
    /// one included — or just it, when the tab has not watched that job run.
    /// </summary>
    public IReadOnlyList<string> PressOf(string renderId)
    {
        lock (_gate)
        {
            if (!_facts.TryGetValue(renderId, out var givenFact))
            {
                return [renderId];
            }

            // Ids come back in first-seen order and include the given one.
            return _order.Where(id => _facts.TryGetValue(id, out var fact) && fact.Press == givenFact.Press).ToList();
        }
    }

    public void Observe(RenderEvent e)
    {
        lock (_gate)
        {
            var job = e.State.Job;

            switch (e.Kind)
            {
                case RenderEventKind.Queued:
                    var now = _clock();
                    // A new press starts when the details compare unequal to the previous queue or
                    // more than SamePress has passed since it. For example, equal jobs at 0s and
                    // 0.8s share press 1, and one at 2.0s gets press 2 because 1.2s passed. The
                    // gap is measured from the previous queue, so a chain of jobs 0.8s apart stays
                    // one press.
                    if (_lastDetails is null || _lastDetails != e.State.Details || now - _lastQueued > SamePress)
                    {
                        _press++;
                    }

                    _lastDetails = e.State.Details;
                    _lastQueued = now;
                    _pressOfJob[job] = _press;
                    break;

                case RenderEventKind.Started:
                    if (e.State.RenderId is { } id)
                    {
                        Remember(id, e, null);
                    }

                    break;

                case RenderEventKind.Finished:
                    if (e.Outcome is { } outcome)
                    {
                        Remember(
                            outcome.RenderId,
                            e,
                            outcome.Credits > 0 ? outcome.Credits : null);
                        _pressOfJob.Remove(job);
                    }

                    break;

                case RenderEventKind.Failed:
                    _pressOfJob.Remove(job);
                    break;
            }
        }
    }

    private void Remember(string renderId, RenderEvent e, int? credits)
    {
        // A job whose Queued was not seen gets the negative of its number, a press of its own that
        // cannot equal a counter press when the job number is positive.
        var press = _pressOfJob.TryGetValue(e.State.Job, out var p) ? p : -e.State.Job;
        var existing = _facts.TryGetValue(renderId, out var before);

        _facts[renderId] = new RenderFact(
            e.State.Details.Engine ?? before?.Engine,
            credits ?? before?.Credits,
            press);

        // An id already known keeps its place in the eviction order.
        if (existing)
        {
            return;
        }

        _order.Enqueue(renderId);
        while (_order.Count > Capacity)
        {
            _facts.Remove(_order.Dequeue());
        }
    }
}
