namespace Prilalor.Core;

using System;
using System.Collections.Generic;
using System.Linq;

// What came back for a batch of renders: the queued work, anything it had to
// pass on, and whether a failure can be retried safely. Pure.
internal sealed record PressResult(IReadOnlyList<PressItem> Items)
{
    /// <summary>
    /// Every PendingWork this batch started, as opposed to Resume, which holds work handed on to be
    /// waited for.
    /// </summary>
    public IReadOnlyList<PendingWork> Started { get; init; } = Array.Empty<PendingWork>();
    public IReadOnlyList<PendingWork> Resume { get; init; } = Array.Empty<PendingWork>();
    public IReadOnlyList<string> ResumeNames { get; init; } = Array.Empty<string>();

    public bool FollowsEarlierWork { get; init; }

    // A failure is only retryable when a retry would not pay for work twice.
    // If some render already came back or may have started, a retry could repeat
    // work that is already paid for. Otherwise it depends on whether this batch
    // follows earlier work.
    public bool RetryWouldRepay => Outcomes.Count <= 0 && !Items.Any(i => i.MayHaveStarted) ? FollowsEarlierWork : true;

    /// <summary>
    /// Only a failed batch suggests a next step. While some item is still running it waits only
    /// when there is work to resume; otherwise it retries only when RetryWouldRepay is false.
    /// </summary>
    public PressNext Next
        => Failed > 0
            ? Items.Any(i => i.Running) ? Resume.Count > 0 ? PressNext.KeepWaiting : PressNext.None
            : RetryWouldRepay ? PressNext.None : PressNext.TryAgain
            : PressNext.None;

    public IReadOnlyList<RenderOutcome> Outcomes => Items.Where(i => i.Outcome is not null).Select(i => i.Outcome!).ToList();
    public int Failed => Items.Count(i => i.Outcome is null);
    public int Credits => Items.Sum(i => i.Outcome?.Credits ?? 0);
    /// <summary>
    /// A single render shows its own error; a batch prefixes the count, e.g. "2 of 5 renders did
    /// not finish." then the first error.
    /// </summary>
    public string? Problem => Items.FirstOrDefault(i => i.Outcome is null)?.Error is { } problem ? Items.Count == 1 ? problem : $"{Failed} of {Items.Count} renders did not finish. {problem}" : null;
}
