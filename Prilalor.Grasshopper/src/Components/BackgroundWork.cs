using Grasshopper.Kernel;
using Prilalor.Core;
using Rhino;
using System.Threading;
using System.Threading.Tasks;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Runs one piece of work at a time on a background thread. Starting again cancels the run in
/// flight, and the owner is asked to solve again whenever a run settles.
/// </summary>
internal sealed class BackgroundWork<T>
{
    private Task<T>? _task;
    private CancellationTokenSource? _cts;

    /// <summary>True while a run has not finished.</summary>
    public bool Busy => _task is { IsCompleted: false };

    /// <summary>Starts a run, cancelling whatever is in flight. The result is collected by the next solve.</summary>
    public void Start(GH_Component owner, Func<CancellationToken, Task<T>> work)
    {
        // Cancelling first means a superseded run is never collected, since the new task replaces
        // it.
        Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The token also goes to Task.Run, so a cancel before the work starts leaves the task
        // cancelled without running it.
        var task = Task.Run(() => work(cts.Token), cts.Token);
        _task = task;

        // Grasshopper does not solve again on its own when a run settles, so the owner is asked to
        // here, on the UI thread.
        task.ContinueWith(_ => RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            owner.ExpireSolution(recompute: true);
        })), TaskScheduler.Default);
    }

    /// <summary>
    /// True exactly once, for whichever solve collects a run. A run that was cancelled is reported
    /// as not collected; a failed one is collected with its error rather than raising it.
    /// </summary>
    public bool TryTake(out T? result, out Exception? error)
    {
        result = default;
        error = null;
        var task = _task;
        if (task is not { IsCompleted: true }) return false;
        // Cleared before the checks so each finished run is taken at most once.
        _task = null;
        if (task.IsCanceled) return false;
        // The base exception unwraps the AggregateException the task holds.
        if (task.IsFaulted) error = task.Exception?.GetBaseException();
        else result = task.Result;
        return true;
    }

    /// <summary>Cancels the run in flight and forgets it.</summary>
    public void Cancel()
    {
        // The token source is cancelled but not disposed.
        _cts?.Cancel();
        _cts = null;
        _task = null;
    }
}
