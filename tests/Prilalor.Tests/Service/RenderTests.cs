/*
 * Checks rendering against the shared render service. It covers the account and its prices, a
 * single view rendered through RenderJob, several views sent as one batch through BriefWork, image
 * description and concept writing, and the refusals the client puts into its own words. Tests that
 * change the account through StandIn.AdminAsync restore it in finally, because the whole
 * collection shares one account. The poll intervals on RenderPress are static, so any test that
 * shortens one sets it back afterwards.
 */
using System.Drawing;
using Prilalor.Core;
using Prilalor.Core.Mcp;
using Xunit;

namespace Prilalor.Tests.Service;

[Collection(RenderServiceCollection.Name)]
public class RenderTests
{
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// The brief fixes the mode to exterior, with null optional fields, empty settings and no
    /// extras, so only the prompt differs between tests.
    /// </summary>
    static RenderBrief Brief(string prompt) => new(prompt, "exterior", null, null, null, RenderSettingsSet.Empty, []);

    [Fact]
    public async Task TheAccountAndItsPricesComeFromTheService()
    {
        await StandIn.SignedInAsync();
        var account = await Services.Api.AccountAsync(None);
        // A fresh account is on the free plan with a daily limit of 200.
        Assert.Equal(("free", 200), (account.Plan, account.DailyLimit));
        Assert.Equal(new Price("v4 Fast", 4), await Services.Api.PriceAsync("interior", "v4-fast", None));
        var catalog = await Services.Api.RenderOptionsAsync("interior", "v4-fast", None);
        Assert.Contains(catalog.Settings, s => s.Name == "ambience");
        // The v5-studio engine is listed in the catalog but is not available on this account.
        Assert.False(catalog.Engines.Single(e => e.Id == "v5-studio").Available);
    }

    [Fact]
    public async Task AViewIsUploadedRenderedAndKept()
    {
        await StandIn.SignedInAsync();
        // Credits are read before the render so the charge can be checked afterwards.
        var credits = (await Services.Api.AccountAsync(None)).Credits;
        var price = (await Services.Api.PriceAsync("exterior", null, None)).Credits;
        var view = StandIn.View(Color.Firebrick);

        var outcome = await RenderJob.RunAsync(Services.Api, Services.Queue, Services.Cache, new CapturedImage(view, "Perspective", 480, 320),
            new RenderSettings("a brick house at night", "exterior", null, 7), price, StandIn.Folder("renders"), _ => { }, _ => { }, None);

        // The render is kept in the cache: the path in the outcome equals what the cache returns
        // for its id.
        Assert.Equal(Services.Cache.Find(outcome.RenderId), outcome.CachePath);
        Assert.NotEqual(view, File.ReadAllBytes(outcome.Path));
        // The result comes back 1280 wide even though the capture was 480 by 320.
        Assert.Equal(1280, StandIn.Size(outcome.Path).Width);
        Assert.Equal(price, outcome.Credits);
        // Exactly the price is taken. For example, 100 credits and a price of 4 leave 96.
        Assert.Equal(credits - price, (await Services.Api.AccountAsync(None)).Credits);
    }

    [Fact]
    public async Task SeveralViewsGoAsOneBatch()
    {
        await StandIn.SignedInAsync();
        var sources = new[] { Color.Firebrick, Color.SteelBlue, Color.Goldenrod }
            .Select((c, i) => new PressSource($"view {i}", 480, 320, StandIn.View(c))).ToList();
        var price = (await Services.Api.PriceAsync("exterior", null, None)).Credits;
        var started = new List<PendingWork?>();
        // BatchPoll is static, so it is saved and shortened to 200 ms for the test, then restored
        // in finally.
        var poll = RenderPress.BatchPoll;
        RenderPress.BatchPoll = TimeSpan.FromMilliseconds(200);
        PressResult result;
        try
        {
            result = await new BriefWork(Brief("a house in the dunes")).RunAsync(Services.Api, Services.Queue, Services.Cache, sources,
                price, StandIn.Folder("batch"), _ => { }, started.Add, None);
        }
        finally { RenderPress.BatchPoll = poll; }

        // All three views start as one pending work item of kind "batch" rather than three
        // separate starts.
        Assert.Equal("batch", Assert.Single(started)!.Kind);
        // Three distinct base64 contents prove the batch returned three different images.
        Assert.Equal(3, result.Outcomes.Select(o => Convert.ToBase64String(File.ReadAllBytes(o.Path))).Distinct().Count());
    }

    [Fact]
    public async Task AnImageIsDescribedAndAConceptWritten()
    {
        await StandIn.SignedInAsync();
        var upload = await Services.Api.UploadAsync(StandIn.View(Color.Firebrick), None);

        Assert.Contains("interior space", await Services.Api.DescribeImageAsync(new DescribeSource(UploadId: upload), "interior", None));
        var concept = await Services.Api.WriteConceptAsync("timber, courtyard, north light", PrilalorApi.DesignerFor("landscape"), 100, None);
        Assert.StartsWith("As a landscape architect", concept);
    }

    // ---- refusals the client turns into its own words ----

    [Fact]
    public async Task APriceThatChangedSinceItWasShownIsRefusedWithTheNewOne()
    {
        await StandIn.SignedInAsync();
        var shown = (await Services.Api.PriceAsync("exterior", null, None)).Credits;
        var credits = (await Services.Api.AccountAsync(None)).Credits;
        // The engine's price is raised one credit above the price that was shown. The finally
        // block puts it back to the shown value.
        await StandIn.AdminAsync("/admin/account", "{\"engine_credits\": {\"v4.5-ultra\": " + (shown + 1) + "}}");
        try
        {
            var e = await Assert.ThrowsAsync<PriceChangedException>(() => new BriefWork(Brief("a pavilion")).RunAsync(Services.Api,
                Services.Queue, Services.Cache, [new PressSource("view", 480, 320, StandIn.View(Color.Peru))], shown,
                StandIn.Folder("renders"), _ => { }, _ => { }, None));
            // The exception carries the new price per render. For example, a shown price of 4
            // gives 5.
            Assert.Equal(shown + 1, e.PerRender);
            // The refused run charges nothing, so the credits are unchanged.
            Assert.Equal(credits, (await Services.Api.AccountAsync(None)).Credits);
        }
        finally { await StandIn.AdminAsync("/admin/account", "{\"engine_credits\": {\"v4.5-ultra\": " + shown + "}}"); }
    }

    [Fact]
    public async Task AStartRefusedWhileTheAccountIsBusyWaitsForAFreeSlot()
    {
        var (source, _) = await StandIn.RenderedAsync();
        var price = (await Services.Api.PriceAsync("exterior", null, None)).Credits;
        // Only one render may run at a time, and each render lasts two seconds. SlotPoll is
        // shortened so the wait for a free slot is checked often.
        await StandIn.AdminAsync("/admin/account", """{"concurrent_limit": 1, "render_seconds": 2}""");
        RenderPress.SlotPoll = TimeSpan.FromMilliseconds(250);
        try
        {
            // Another start holds the account's one slot for two seconds.
            await Services.Api.StartAsync(new RenderCall("a pier", "exterior", null, null, [new CallSource(null, source)], 1, [],
                new Dictionary<string, string>(), price, "auto", null), Guid.NewGuid(), None);
            var stages = new List<Stage>();

            var result = await new BriefWork(Brief("a boathouse")).RunAsync(Services.Api, Services.Queue, Services.Cache,
                [new PressSource("render", 0, 0, RenderId: source)], price, StandIn.Folder("renders"), p => stages.Add(p.Stage), _ => { }, None);

            Assert.Single(result.Outcomes);
            // Some Queued stage must come after the first Rendering stage. That shows the refused
            // start went back to waiting for a slot and then rendered.
            Assert.Contains(Stage.Queued, stages.SkipWhile(s => s != Stage.Rendering));
        }
        finally
        {
            // The slot poll, the concurrency limit and the render time are all restored, because
            // they are shared by every test in the collection.
            RenderPress.SlotPoll = TimeSpan.FromSeconds(10);
            await StandIn.AdminAsync("/admin/account", """{"concurrent_limit": 2, "render_seconds": 1}""");
        }
    }

    [Fact]
    public async Task ARenderPastTodaysLimitIsRefusedAndCostsNothing()
    {
        await StandIn.SignedInAsync();
        var account = await Services.Api.AccountAsync(None);
        var price = (await Services.Api.PriceAsync("exterior", null, None)).Credits;
        // Setting used_today to the daily limit makes the next render the first one past it. The
        // $$ raw string keeps single braces as literal JSON and takes {{...}} as interpolation.
        await StandIn.AdminAsync("/admin/account", $$"""{"used_today": {{account.DailyLimit}}}""");
        try
        {
            var e = await Assert.ThrowsAsync<PrilalorException>(() => RenderJob.RunAsync(Services.Api, Services.Queue, Services.Cache,
                new CapturedImage(StandIn.View(Color.Peru), "Top", 480, 320), new RenderSettings("a roof garden", "exterior", null, null),
                price, StandIn.Folder("renders"), _ => { }, _ => { }, None));
            // Explain turns the service's refusal into the client's own message.
            Assert.StartsWith("Today's prilalor limit", RenderJob.Explain(e));
            Assert.Equal(account.Credits, (await Services.Api.AccountAsync(None)).Credits);
        }
        finally { await StandIn.AdminAsync("/admin/account", $$"""{"used_today": {{account.UsedToday}}}"""); }
    }
}
