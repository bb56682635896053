namespace Prilalor.Core.Jobs;

/// <summary>
/// What the host's own status language shows for render events: a meter for the batch that is
/// running, and a notice for a finished batch or a problem the panel is not there to show.
/// </summary>
internal sealed class RenderActivity
{
    private int _total;
    private int _done;
    private int _unseen;

    /// <summary>The running batch, or null when nothing runs.</summary>
    public RenderMeter? Meter { get; private set; }

    /// <summary>
    /// Takes one event, with the jobs still in flight once it was raised and whether the panel
    /// shows; returns the notice to post, if any.
    /// </summary>
    public RenderNotice? Apply(RenderEvent e, int active, bool panelVisible)
    {
        switch (e.Kind)
        {
            case RenderEventKind.Queued:
                // A job queued while nothing runs starts a new batch.
                if (Meter is null) _total = _done = 0;
                _total++;
                break;
            case RenderEventKind.Finished:
            case RenderEventKind.Failed:
                _done++;
                break;
        }
        // The meter lasts while anything runs; its total grows when a job joins the batch.
        Meter = active > 0 ? new RenderMeter(Math.Max(_total, _done + active), "Rendering on prilalor", _done) : null;

        // The panel shows its own results and problems; the bell is for when it is closed.
        if (panelVisible) return null;
        if (e.Kind == RenderEventKind.Failed)
            return new RenderNotice(true, "A render failed", e.Message ?? "The render did not finish.");
        if (e.Kind != RenderEventKind.Finished) return null;
        _unseen++;
        // The ready notice waits for the batch to end, so a batch of four says so once.
        if (active > 0) return null;
        return new RenderNotice(false,
            _unseen == 1 ? "Your render is ready" : _unseen + " renders are ready",
            "Rendered from " + e.State.Details.ViewName + ". Open prilalor to see it.");
    }

    /// <summary>The panel was seen, so the renders it shows are no longer news.</summary>
    public void PanelSeen() => _unseen = 0;
}

/// <summary>A progress meter: <paramref name="Done"/> of <paramref name="Total"/> jobs, under a label.</summary>
internal sealed record RenderMeter(int Total, string Label, int Done);

/// <summary>A notification: a finished batch, or a problem when <paramref name="Problem"/> is set.</summary>
internal sealed record RenderNotice(bool Problem, string Title, string Description);
