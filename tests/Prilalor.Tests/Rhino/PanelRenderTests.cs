using Prilalor.Tests.Service;
using Xunit;

namespace Prilalor.Tests.RhinoPlugin;

/// <summary>The panel's Render tab, driven through its controls in the stand-in Rhino program.</summary>
[Collection(RenderServiceCollection.Name)]
public class PanelRenderTests
{
    /// <summary>The panel open on a model with a box, signed in from its welcome page.</summary>
    internal static RhinoSession SignedInPanel()
    {
        var rhino = new RhinoSession();
        rhino.Type("Box 0,0,0 10,10,10", "SetActiveViewport Perspective", "ZE", "prilalor", "Press \"Sign in to prilalor\"");
        rhino.TypeUntil("Inspect", " credits\"");
        return rhino;
    }

    [Fact]
    public async Task TheRenderTabRendersWhatIsPickedAtItsPriceAndShowsItsProgress()
    {
        using var rhino = SignedInPanel();
        var reference = Path.Combine(rhino.Home, "brick.png");
        File.WriteAllBytes(reference, StandIn.View(System.Drawing.Color.Firebrick));
        Assert.Contains("PreviewView:Drawable (HasImage=True)", rhino.TypeUntil("Inspect", "HasImage=True"));
        // With no style and no prompt there is nothing to render.
        Assert.Contains("Pick a style above, or describe the render.", rhino.Type("Press Daylight", "Inspect"));

        rhino.Type("Type Prompt \"a brick house at dusk\"", "Pick Expert Interior", "Press Dusk",
            "Press \"Add reference images\"", $"Type #1 \"{reference}\"", "Pick brick.png Material",
            "Press \"More settings\"", "Pick Engine \"v4 Fast · 4 credits\"", "Pick Ambience Lamps", "Pick Variations 2");
        var form = rhino.TypeUntil("Inspect", "Render 2 · 8 credits");
        Assert.Contains("\"Render 2 · 8 credits\"", form);
        Assert.Contains("More settings · v4 Fast · 1 changed", form);
        Assert.Contains("DropDown \"Material\"", form);

        await StandIn.AdminAsync("/admin/account", "{\"render_seconds\": 15}");
        try
        {
            rhino.Type("Press \"Render 2\"");
            // While it runs, its card on the Result page says so.
            Assert.Contains("Label \"Rendering", rhino.TypeUntil("Inspect", "Label \"Rendering"));
            Assert.True(rhino.Until("[progress] Rendering on prilalor done", 90));
        }
        finally { await StandIn.AdminAsync("/admin/account", "{\"render_seconds\": 1}"); }
        var page = rhino.TypeUntil("Inspect", "Earlier this session");
        Assert.Contains("(Selected=Result)", page);
        Assert.Contains("Label \"a brick house at dusk\"", page);
        Assert.Contains("Interior · Perspective", page);
        Assert.Contains("interior · v4 Fast · Perspective", rhino.Type("Press View", "Inspect"));
    }

    [Fact]
    public void ThePreviewCapturesWhileRhinoWaitsAndGoesStaleWhenTheModelChanges()
    {
        using var rhino = new RhinoSession();
        // Each batch runs with no idle time between its lines: only Wait lets the panel watch the view.
        Assert.Contains("PreviewView:Drawable (HasImage=True)", rhino.Type("Box 0,0,0 10,10,10", "SetActiveViewport Perspective",
            "ZE", "NamedView Save Street", "prilalor", "Press \"Sign in to prilalor\"", "Wait 5", "Inspect"));
        // A named view is not recaptured by itself: the preview says it is out of date.
        Assert.Contains("(HasImage=True) drawn: View changed · click to update",
            rhino.Type("Pick \"Active view\" \"Street · named view\"", "Box 20,0,0 30,10,10", "Wait 5", "Inspect"));
    }

    [Fact]
    public async Task WriteItForMeDescribesTheViewAndALargeBatchIsAskedAboutFirst()
    {
        // Set before Rhino starts: its client keeps the prices it read.
        await StandIn.AdminAsync("/admin/account", "{\"engine_credits\": {\"v4.5-ultra\": 30}}");
        try
        {
            using var rhino = SignedInPanel();
            rhino.Type("Type Prompt \"a brick house\"");
            Assert.Contains("Replace your prompt with one prilalor writes from the view?", rhino.Type("Press \"Write it for me\"", "Yes"));
            Assert.DoesNotContain("(Value=a brick house)", rhino.TypeUntil("Inspect", "\"Write it for me\""));

            // 4 × 30 credits is more than prilalor starts without asking; a No spends nothing.
            rhino.Type("Pick Variations 4");
            Assert.Contains("prilalor asks once before it starts.", rhino.TypeUntil("Inspect", "Render 4 · 120 credits"));
            var said = rhino.Type("Press \"Render 4\"", "No", "Inspect");
            Assert.Contains("(Yes/No): No", said);
            Assert.Contains("Not rendered: you said No. Nothing was spent.", said);
        }
        finally { await StandIn.AdminAsync("/admin/account", "{\"engine_credits\": {\"v4.5-ultra\": 8}}"); }
    }

    [Fact]
    public async Task APressThatMayStillBeRunningIsAskedAboutBeforeRenderingAgain()
    {
        using var rhino = SignedInPanel();
        rhino.Type("Type Prompt \"a brick house\"");
        // The service ends the session while the press waits on a long render: its outcome is unknown here.
        await StandIn.AdminAsync("/admin/account", "{\"render_seconds\": 60}");
        try
        {
            rhino.Type("Press \"Render ·\"");
            rhino.TypeUntil("Inspect", "Label \"Rendering");
            await StandIn.AdminAsync("/admin/tokens/revoke");
            Assert.Contains("\"Sign in to prilalor\"", rhino.TypeUntil("Inspect", "\"Sign in to prilalor\"", 90));
        }
        finally
        {
            await StandIn.AdminAsync("/admin/account", "{\"render_seconds\": 1}");
            // This test process's own session ended too: it learns so here, and the next test signs in afresh.
            try { await Prilalor.Core.Services.Api.AccountAsync(CancellationToken.None); }
            catch (Prilalor.Core.Mcp.PrilalorException) { }
        }

        rhino.Type("Press \"Sign in to prilalor\"");
        rhino.TypeUntil("Inspect", " credits\"");
        var said = rhino.Type("Pick #3 Render", "Press \"Render ·\"", "No", "Inspect");
        Assert.Contains("Before you signed in again, a press of yours may still have been running on prilalor.", said);
        Assert.Contains("Not rendered: you said No. Nothing was spent.", said);
    }
}
