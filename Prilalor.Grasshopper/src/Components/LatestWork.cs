using Grasshopper.Kernel;
using Rhino;

namespace Prilalor.Grasshopper.Components;

// One off-thread job at a time, latest input wins: starting a job cancels
// the previous one, and a stale task's result is discarded when it finishes.
internal sealed class LatestWork<T>
{
    private Task<T>? _task;
    private CancellationTokenSource? _cts;

    public bool Busy => _task is { IsCompleted: false };

    public void Start(GH_Component owner, Func<CancellationToken, Task<T>> work)
    {
        // Cancelling first drops the previous task, so its continuation sees a different _task and
        // does not expire the solution.
        Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        // Passing the token to Task.Run also keeps the job from starting at all if it is cancelled
        // before being scheduled.
        var t = Task.Run(() => work(cts.Token), cts.Token);
        _task = t;
        _ = t.ContinueWith(
            _ => RhinoApp.InvokeOnUiThread(() =>
            {
                // A watcher that already moved on (cancelled, or swapped for a
                // newer job) must not expire the solution again.
                if (ReferenceEquals(_task, t))
                    owner.ExpireSolution(true);
            }),
            TaskScheduler.Default);
    }

    public bool TryTake(out T? result, out Exception? error)
    {
        result = default;
        error = null;
        var t = _task;
        // A job still running, or no job, gives false, with the job left in place.
        if (t is not { IsCompleted: true })
            return false;
        // Taking a finished task clears it, so each result is handed out once.
        _task = null;
        _cts = null;
        if (t.IsCanceled)
            return false;
        if (t.IsFaulted)
        {
            error = t.Exception?.GetBaseException();
            // A job that gave way to its cancellation is not a failure to report.
            return error is not OperationCanceledException;
        }
        result = t.Result;
        return true;
    }

    public void Cancel()
    {
        _cts?.Cancel();
        _cts = null;
        _task = null;
    }
}

// Out-of-run progress for a custom component canvas. It invalidates cheaply:
// at most one repaint per 2.5 seconds of wall-clock time, display only.
internal sealed class CanvasProgress : IProgress<double>
{
    private readonly IGH_DocumentObject _owner;
    private long _lastTicks;

    public int Percent { get; private set; } = -1;

    public CanvasProgress(IGH_DocumentObject owner) => _owner = owner;

    public void Report(double value)
    {
        // Accepts a fraction (0..1) or a percentage.
        var fraction = value > 1 ? value / 100 : value;
        // For example 0.42 and 42 both give 42; negatives give 0 and values above 100 give 100.
        Percent = (int)Math.Round(Math.Clamp(fraction, 0, 1) * 100);
        var now = DateTime.UtcNow.Ticks;
        // 2,500,000 ticks of 100 ns is 0.25 s; reports closer together than that only update
        // Percent.
        if (now - Interlocked.Read(ref _lastTicks) < 2_500_000)
            return;
        Interlocked.Exchange(ref _lastTicks, now);
        RhinoApp.InvokeOnUiThread(() => _owner.OnDisplayExpired(false));
    }
}
