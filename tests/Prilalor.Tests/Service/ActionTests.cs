/*
 * Runs post-render actions against the shared render service, each one starting from a render the
 * service has just made. PressAsync is the common path: it asks the action for its price, then
 * runs it through ActionWork with the API, queue and cache from Services. The tests then check the
 * outcomes that come back. Paid actions are checked while the shared account is unpaid. The video
 * test switches paid tools on only for its own run and switches them off in finally.
 */
using Prilalor.Core;
using Prilalor.Core.Downloads;
using Prilalor.Core.Mcp;
using Prilalor.Core.Regions;
using Xunit;

namespace Prilalor.Tests.Service;

[Collection(RenderServiceCollection.Name)]
public class ActionTests
{
    static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// The quoted credits go back in as the run's expected cost. The source is an existing render
    /// named by id, so its width and height are given as 0. The two empty lambdas discard the
    /// progress and pending-work callbacks.
    /// </summary>
    static async Task<PressResult> PressAsync(PressAction action, string source)
    {
        var price = await action.PriceAsync(Services.Api, None);
        return await new ActionWork(action).RunAsync(Services.Api, Services.Queue, Services.Cache,
            [new PressSource("render", 0, 0, RenderId: source)], price.Credits, StandIn.Folder("actions"), _ => { }, _ => { }, None);
    }

    [Fact]
    public async Task AnEditAndAnEraseChangeTheRender()
    {
        var (source, file) = await StandIn.RenderedAsync();
        var edit = new EditAction("make the walls green", Region.FromBox(0.2, 0.3, 0.5, 0.4), null);
        // Region coordinates are fractions of the image. The erase shape is a three-point polygon,
        // which makes a triangle.
        var erase = new EraseAction(Region.FromPolygon([new(0.3, 0.5), new(0.45, 0.5), new(0.45, 0.7)]));

        foreach (var action in new PressAction[] { edit, erase })
        {
            var made = Assert.Single((await PressAsync(action, source)).Outcomes);
            // Each action must change the image's bytes while keeping its pixel size.
            Assert.NotEqual(File.ReadAllBytes(file), File.ReadAllBytes(made.Path));
            Assert.Equal(StandIn.Size(file), StandIn.Size(made.Path));
        }
    }

    [Fact]
    public async Task PaidActionsAreRefusedWhileUnpaidAndTheOthersRun()
    {
        var (source, file) = await StandIn.RenderedAsync();
        var paid = await Services.Api.PaidToolsAsync(None);
        // The shared account starts out unpaid, so every paid action is expected to be refused.
        Assert.False(paid.Available);
        foreach (var action in new PaidPostAction[] { new UpscaleAction(), new EnhanceAction(40, null), new ExtendAction("16:9", null) })
        {
            // What the post action component says instead of sending it, with the account's plans link.
            Assert.True(action.PaidOnly);
            // The expected text uses the site address with its first eight characters dropped,
            // followed by /pricing.
            Assert.Equal($"{action.Verb} needs a paid prilalor plan: {StandIn.Site[8..]}/pricing", PostActions.PlanText(action.Verb, paid.PlansUrl));
        }
        // Calling StartAsync directly still throws PrilalorException, with the same plan wording.
        var sent = await Assert.ThrowsAsync<PrilalorException>(() => new UpscaleAction().StartAsync(Services.Api, new CallSource(null, source), 6, Guid.NewGuid(), None));
        Assert.Equal("Upscale needs a paid prilalor plan: prilalor.ai/pricing", sent.Message);

        // Remove background and a colour grade are not paid-only, so both run on the unpaid
        // account.
        Assert.Single((await PressAsync(new RemoveBackgroundAction(), source)).Outcomes);
        var graded = Assert.Single((await PressAsync(new AdjustAction(null, null, "moody"), source)).Outcomes);
        Assert.NotEqual(File.ReadAllBytes(file), File.ReadAllBytes(graded.Path));
    }

    [Fact]
    public async Task ACropAndAFlipBakeANewLibraryImage()
    {
        var (source, file) = await StandIn.RenderedAsync();

        // The crop box spans 0 to 0.5 on both axes, and the flip is horizontal. There is no grade
        // text.
        var baked = Assert.Single((await PressAsync(new AdjustAction(new CropBox(0, 0, 0.5, 0.5), "horizontal", null), source)).Outcomes);

        // IsRenderId is false for the outcome, so the baked result is a library image rather than
        // a new render.
        Assert.False(DownloadRun.IsRenderId(baked.RenderId));
        var (width, height) = StandIn.Size(file);
        // Halving both axes uses integer division. For example, a 1280 by 853 source gives 640 by
        // 426.
        Assert.Equal((width / 2, height / 2), StandIn.Size(baked.Path));
    }

    [Fact]
    public async Task AStillIsAnimatedOnAPaidAccount()
    {
        var (source, _) = await StandIn.RenderedAsync();
        // Paid tools are switched on through the admin endpoint. The finally block switches them
        // off, because every test in the collection shares this account.
        await StandIn.AdminAsync("/admin/account", """{"paid_tools_available": true}""");
        try
        {
            // Parse reports failure through its out message, which is discarded here. The !
            // asserts that parsing succeeded.
            var work = new VideoWork(new VideoAction(VideoSpec.Parse("v2.0 Flash", 10, "zoom-in", "balanced", null, null, out _)!));
            var price = await work.PriceAsync(Services.Api, None);
            PressSource[] still = [new("render", 0, 0, RenderId: source)];
            // Check returns null when the given sources are acceptable for the video.
            Assert.Null(work.Check(still));

            var clip = Assert.Single((await work.RunAsync(Services.Api, Services.Queue, Services.Cache, still, price.Credits,
                StandIn.Folder("videos"), _ => { }, _ => { }, None)).Outcomes);

            Assert.EndsWith(".mp4", clip.Path);
            // A poster for the clip must be findable in the cache under the clip's render id.
            Assert.NotNull(VideoPosters.Find(Services.Cache, clip.RenderId));
        }
        finally
        {
            await StandIn.AdminAsync("/admin/account", """{"paid_tools_available": false}""");
            VideoAccess.Forget();
        }
    }
}
