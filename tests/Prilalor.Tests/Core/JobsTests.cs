/*
 * Checks the job side. RenderEvents raises one event per change in a render's life and tracks
 * active jobs. RenderHistory keeps finished renders and merges them with a listing from the
 * service. RenderQueue bounds how many renders run at once. The first test feeds only finished
 * jobs with an outcome into the history, so a failure never adds an item.
 */
using Prilalor.Core;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Xunit;

namespace Prilalor.Tests.Core;

public class JobsTests
{
    /// <summary>
    /// A fixed instant, so creation times compare exactly.
    /// </summary>
    static readonly DateTimeOffset Noon = new(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void ARenderIsFollowedFromQueueToFinishAndLandsInHistory()
    {
        // Wired as Services wires the session's events to its history.
        var events = new RenderEvents();
        // Holds at most 20 items.
        var history = new RenderHistory(20);
        var seen = new List<RenderEvent>();
        events.Raised += (_, e) =>
        {
            seen.Add(e);
            if (e.Kind == RenderEventKind.Finished && e.Outcome is not null) history.Add(e, Noon);
        };

        var job = events.Queued(new RenderDetails("a pavilion", "exterior", null, "Perspective"));
        events.Started(job, "r1");
        events.StageChanged(job, Stage.Rendering);
        // The repeated stage change raises nothing: the seen list holds only one StageChanged.
        events.StageChanged(job, Stage.Rendering);
        Assert.Equal(Stage.Rendering, Assert.Single(events.Active).Stage);
        events.Finished(job, new RenderOutcome("r1", "/renders/r1.png", null, "https://prilalor.example/r1", 8), "/captures/view.png");
        // A failure after the finish is ignored, because the job has already left the active list.
        events.Failed(job, "too late");

        Assert.Equal([RenderEventKind.Queued, RenderEventKind.Started, RenderEventKind.StageChanged, RenderEventKind.Finished], seen.Select(e => e.Kind));
        Assert.Empty(events.Active);
        Assert.Same(seen[3], events.LastFinished);
        var item = Assert.Single(history.Items);
        // The item takes the render id and a succeeded state, the brief from the event, the file
        // and link from the outcome, and the capture path given to Finished.
        Assert.Equal(new HistoryItem("r1", "succeeded", "a pavilion", "exterior", null, null, Noon,
            "/renders/r1.png", "/captures/view.png", "https://prilalor.example/r1", "Perspective"), item);
    }

    [Fact]
    public void AListenerThatThrowsIsReportedAndTheOthersStillHear()
    {
        var events = new RenderEvents();
        var failures = new List<Exception>();
        var heard = 0;
        events.ListenerFailed = failures.Add;
        // The throwing listener is added first, so this checks that later listeners still run
        // after it.
        events.Raised += (_, _) => throw new InvalidOperationException("listener");
        events.Raised += (_, _) => heard++;
        var job = events.Queued(default);
        events.Failed(job, "refused");
        // Queued and Failed each raise once, so the counting listener hears two events and both
        // throws reach ListenerFailed.
        Assert.Equal(2, heard);
        Assert.Equal(2, failures.Count);
        Assert.Empty(events.Active);
    }

    [Fact]
    public void TheListingMergesWithWhatIsKnownHereAndKeepsTheNewest()
    {
        // Room for three items, which the merged listing exactly fills.
        var history = new RenderHistory(3);
        var events = new RenderEvents();
        events.Raised += (_, e) => { if (e.Outcome is not null) history.Add(e, Noon.AddHours(-1)); };
        foreach (var id in new[] { "local", "old" })
        {
            var job = events.Queued(new RenderDetails("p", "interior", null, "Top"));
            events.Finished(job, new RenderOutcome(id, $"/renders/{id}.png", null, "link", 8), null!);
        }
        // Moves old two days back, older than every render in the listing.
        history.Update("old", i => i with { CreatedAt = Noon.AddDays(-2) });

        history.Replace([
            new RenderSummary("b", "succeeded", "p", "exterior", "u", "t", Noon.AddHours(-3)),
            new RenderSummary("local", "succeeded", null!, null!, "u", "t", Noon.AddHours(-1)),
            new RenderSummary("b", "failed", "again", "exterior", "u", "t", Noon),
            new RenderSummary("a", "running", "p", "exterior", "u", "t", Noon),
        ]);

        // "old" is older than anything listed and goes; "local" keeps its file and fills its gaps from what was known.
        Assert.Equal(["a", "local", "b"], history.Items.Select(i => i.RenderId));
        // The listing carries no prompt or expert for local, so those come from what was known
        // here, along with the local file.
        Assert.Equal(("/renders/local.png", "p", "interior"), (history.Find("local")!.LocalPath, history.Find("local")!.Prompt, history.Find("local")!.Expert));
        // Of the two entries for b, the succeeded one is kept.
        Assert.Equal("succeeded", history.Find("b")!.State);
        Assert.Null(history.Find("old"));
    }

    [Fact]
    public async Task TheQueueBoundsRendersAndAnExclusiveJobWaitsForEverySlot()
    {
        // Two slots.
        var queue = new RenderQueue(2);
        var release = new TaskCompletionSource<int>();
        var first = queue.RunAsync(_ => release.Task, null, default);
        var second = queue.RunAsync(_ => release.Task, null, default);
        Assert.Equal(2, queue.Running);

        var queued = 0;
        // An exclusive job needs every slot, so it waits, calling its queued callback once.
        var exclusive = queue.RunAsync(_ => Task.FromResult(queue.Running), () => queued++, default, exclusive: true);
        Assert.Equal((1, 1), (queued, queue.Waiting));

        // A wait given up hands back whatever it held.
        using var giveUp = new CancellationTokenSource();
        // A job whose wait is cancelled throws and takes no slot.
        var third = queue.RunAsync(_ => Task.FromResult(0), null, default, waitCancel: giveUp.Token);
        giveUp.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => third);

        release.SetResult(1);
        Assert.Equal((1, 1), (await first, await second));
        // The exclusive job reads Running as 2 because it holds both slots while it runs.
        Assert.Equal(2, await exclusive);
        Assert.Equal((0, 0), (queue.Running, queue.Waiting));
    }
}
