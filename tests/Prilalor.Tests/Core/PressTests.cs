/*
 * Checks the render press before and around spending. BriefWork plans calls and prices and refuses
 * bad briefs. PressKeys records for each call whether it may have started. RememberedKeys keeps a
 * run's keys, so a repeated press that may still be running reuses them instead of spending again.
 * The RememberedKeys tests follow the press's order: Begin or Fresh, the sends, then Settle with a
 * result or an error.
 */
using Prilalor.Core;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Xunit;

namespace Prilalor.Tests.Core;

// One class, so the tests that touch RememberedKeys' shared sign-out latch never run side by side.
public class PressTests
{
    /// <summary>
    /// A brief with no settings and no references, varied only by prompt, variation count and mode.
    /// </summary>
    static RenderBrief Brief(string prompt = "a pavilion", int variations = 1, string? mode = null) =>
        new(prompt, "exterior", mode, null, null, RenderSettingsSet.Empty, [], variations);

    /// <summary>
    /// Sources named by index with no file on disk, so Check is tested without reading images.
    /// </summary>
    static PressSource[] Sources(int count) =>
        Enumerable.Range(0, count).Select(i => new PressSource($"view {i}", 800, 600, Path: $"/nowhere/view{i}.png")).ToArray();

    [Fact]
    public void APressPlansItsCallsAndAsksBeforeALargeSpend()
    {
        // One source at 8 credits, with three variations in a single call.
        var one = new BriefWork(Brief(variations: 3)).Plan(1, 8);
        Assert.Equal([3], one.Calls);
        Assert.Equal("3 renders · 24 credits", one.Label);
        Assert.False(one.NeedsConfirmation);
        Assert.Null(PressQuestions.Ask(null, one, one.Question));
        // Ask gives null when neither text applies and the repeat text alone when the plan needs
        // no confirmation.
        Assert.Equal(PressQuestions.RenderAgain, PressQuestions.Ask(PressQuestions.RenderAgain, one, one.Question));

        var many = new BriefWork(Brief()).Plan(19, 8);
        // Worked through: 19 images split as evenly as possible into three batches of 7, 6 and 6.
        // At 8 credits each that is 152, large enough to ask first.
        Assert.Equal([7, 6, 6], many.Calls);
        Assert.Equal(152, many.Total);
        Assert.True(many.NeedsConfirmation);
        Assert.Equal("Render 19 images with prilalor for 152 credits (8 each)?\n\nThey run as 3 batches, one after the other. Each image is charged as it starts, and refunded if it fails.",
            many.Question);
        // When both apply, the repeat text comes first and a blank line separates it from the
        // spend question.
        Assert.Equal(PressQuestions.RenderAgain + "\n\n" + many.Question, PressQuestions.Ask(PressQuestions.RenderAgain, many, many.Question));
        // Five cheap renders still ask; a free batch never does.
        Assert.True(RenderPress.Plan(5, 1, 1).NeedsConfirmation);
        Assert.False(RenderPress.Plan(5, 1, 0).NeedsConfirmation);
    }

    [Fact]
    public void ARenderIsRefusedBeforeItCostsAnything()
    {
        // Null means no objection; four variations is the top of the range.
        Assert.Null(new BriefWork(Brief(variations: 4)).Check(Sources(1)));
        Assert.Contains("Add a Prompt", new BriefWork(Brief(" ")).Check(Sources(1)));
        Assert.Equal("Variations is 1 to 4.", new BriefWork(Brief(variations: 5)).Check(Sources(1)));
        Assert.StartsWith("Variations work on one Source", new BriefWork(Brief(variations: 2)).Check(Sources(2)));
        Assert.Equal("Staging makes one render a source: set Variations to 1.", new BriefWork(Brief(variations: 2, mode: RenderPress.Staging)).Check(Sources(1)));
        Assert.Contains("needs a Reference", new BriefWork(Brief(mode: RenderPress.StyleTransfer)).Check(Sources(1)));
        // 31 distinct files are one too many.
        Assert.Contains("upload 31 images", new BriefWork(Brief()).Check(Sources(31)));
        // The same file twice uploads once.
        Assert.Null(new BriefWork(Brief()).Check([.. Sources(30), Sources(1)[0]]));
        // ParseMode maps a mode name to its expert and mode, ignoring case and spaces; staging
        // belongs to interior.
        Assert.Equal(("interior", "staging"), RenderPress.ParseMode("Staging"));
        Assert.Equal(("exterior", RenderPress.StyleTransfer), RenderPress.ParseMode(" style-Transfer"));
        Assert.Null(RenderPress.ParseMode("sketch"));
    }

    [Fact]
    public async Task PressKeysTellTakenFromUnansweredAndFaultedCalls()
    {
        var keys = new PressKeys();
        // Each call index has one key that stays the same across asks.
        Assert.Equal(keys.For(1), keys.For(1));
        Assert.NotEqual(keys.For(1), keys.For(2));

        // A dropped connection leaves call 1 possibly started. An UNAVAILABLE fault leaves call 2
        // faulted, and a RENDER_FAILED answer counts call 3 as taken. Cancelling call 4 through
        // its own token leaves it neither.
        await Assert.ThrowsAsync<HttpRequestException>(() => keys.SendAsync<int>(1, () => throw new HttpRequestException("dropped"), default));
        await Assert.ThrowsAsync<PrilalorException>(() => keys.SendAsync<int>(2, () => throw new PrilalorException("fault", "UNAVAILABLE"), default));
        await Assert.ThrowsAsync<PrilalorException>(() => keys.SendAsync<int>(3, () => throw new PrilalorException("failed", "RENDER_FAILED"), default));
        using var stop = new CancellationTokenSource();
        stop.Cancel();
        await Assert.ThrowsAsync<TaskCanceledException>(() => keys.SendAsync<int>(4, () => throw new TaskCanceledException(), stop.Token));

        Assert.True(keys.MayHaveStarted(1));
        Assert.Equal(RenderPress.MayHaveStarted, RenderPress.MayHaveStartedText(keys, 1));
        Assert.True(keys.Faulted(2));
        Assert.Equal(RenderPress.FaultMayHaveStarted, RenderPress.MayHaveStartedText(keys, 2));
        Assert.True(keys.Taken(3));
        Assert.False(keys.MayHaveStarted(4) || keys.Taken(4));

        // An answer to the same call later settles both doubts.
        Assert.Equal(7, await keys.SendAsync(2, () => Task.FromResult(7), default));
        Assert.False(keys.Faulted(2) || keys.MayHaveStarted(2));
        // Call 1 is still in doubt, so the keys as a whole may have started work.
        Assert.True(keys.AnyMayHaveStarted);
        Assert.Equal([2, 3], keys.TakenSoFar().OrderBy(c => c));
    }

    [Fact]
    public async Task ARepeatedPressReusesItsKeysWhileItMayStillRun()
    {
        // As the Grasshopper press does it: Repeat, then the remembered keys or fresh ones, settled after the run.
        var memory = RememberedKeys.Listening(new RememberedKeys());
        var work = new BriefWork(Brief());
        var sources = Sources(1);
        // The identity covers the brief, the sources and the further press arguments, so a
        // different prompt gives a different identity.
        var identity = RememberedKeys.RunIdentity(work, sources, null, 1600, "project");
        var now = DateTimeOffset.UtcNow;
        Assert.Equal(RepeatPress.Fresh, memory.Repeat(identity, false, now));

        var keys = memory.Fresh();
        var dropped = new HttpRequestException("dropped");
        // The dropped connection leaves the call possibly started, so Settle keeps the keys.
        await Record.ExceptionAsync(() => keys.SendAsync<int>(0, () => throw dropped, default));
        memory.Settle(identity, keys, null, dropped, now);

        Assert.Equal(RepeatPress.SameKeys, memory.Repeat(identity, false, now));
        Assert.Same(keys, memory.For(identity, now));
        // With the flag set, Repeat asks rather than reusing the keys.
        Assert.Equal(RepeatPress.Ask, memory.Repeat(identity, true, now));
        var other = RememberedKeys.RunIdentity(new BriefWork(Brief("a barn")), sources, null, 1600, "project");
        Assert.NotEqual(identity, other);
        // Another run also asks while the first run's keys are held.
        Assert.Equal(RepeatPress.Ask, memory.Repeat(other, false, now));
        // Past the window the keep is gone and a press starts fresh.
        Assert.Equal(RepeatPress.Fresh, memory.Repeat(identity, false, now + RememberedKeys.Window + TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void KeepsCloseWhenTheirWorkLandsAndAreDroppedAtSignOut()
    {
        // As the Rhino panel does it for an action: Begin under the identity, Settle with the result or the error.
        var memory = RememberedKeys.Listening(new RememberedKeys());
        var sources = new[] { new PressSource("render", 800, 600, RenderId: "r1") };
        var gentle = new ActionWork(new EnhanceAction(3, "warmer"));
        var strong = new ActionWork(new EnhanceAction(5, "warmer"));
        // Gentle and strong differ in identity but share a target, since both act on render r1.
        string id = RememberedKeys.Identity(gentle, sources), target = RememberedKeys.Target(gentle, sources);
        var now = DateTimeOffset.UtcNow;

        // Refused before anything was sent: nothing is kept.
        var keys = memory.Begin(id, target, now);
        Assert.True(memory.Holds(id, now));
        // A VALIDATION_FAILED error means nothing started, so Settle drops the keep.
        memory.Settle(id, keys, null, new PrilalorException("no", "VALIDATION_FAILED"), now);
        Assert.False(memory.Holds(id, now));

        // Still rendering: kept until the history lists the render settled.
        keys = memory.Begin(id, target, now);
        // A result still running, with pending work for r9, keeps the keys until r9 settles.
        var running = new PressResult([new PressItem(0, null, null) { Running = true }]) { Resume = [new PendingWork("render", "r9", 1)] };
        memory.Settle(id, keys, running, now);
        // Another action on the same target sees the held keep.
        Assert.True(memory.HoldsOther(RememberedKeys.Identity(strong, sources), target, now));
        // A listing from any RenderHistory reaches the memory, and r9 listed as succeeded releases
        // the keep.
        new RenderHistory().Replace([new RenderSummary("r9", "succeeded", "p", "exterior", "", "", now)]);
        Assert.False(memory.Holds(id, now));

        // A job prilalor failed releases its keys.
        keys = memory.Begin(id, target, now);
        // RENDER_FAILED means the job ended on the service's side, so the keep goes.
        memory.Settle(id, keys, null, new PrilalorException("failed", "RENDER_FAILED"), now);
        Assert.False(memory.Holds(id, now));

        // Signing out while a keep is held latches the question and refuses the old keys.
        keys = memory.Begin(id, target, now);
        // Signing out with a keep held sets the shared latch, which stays set until cleared.
        RememberedKeys.SignedOut();
        Assert.True(RememberedKeys.HeldAtSessionChange);
        RememberedKeys.ClearSessionChange();
        // Keys from before sign-out are no longer current, so settling them keeps nothing even
        // after a dropped connection.
        Assert.False(memory.Current(keys));
        memory.Settle(id, keys, null, new HttpRequestException(), now);
        Assert.False(memory.Holds(id, now));
        Assert.True(memory.Current(memory.Fresh()));
    }
}
