using Prilalor.Tests.Service;
using Xunit;

namespace Prilalor.Tests.RhinoPlugin;

/// <summary>The panel's History tab and the large viewer over it, driven through their controls.</summary>
[Collection(RenderServiceCollection.Name)]
public class PanelHistoryTests
{
    [Fact]
    public async Task HistoryOpensRendersInTheLargeViewerToZoomCompareAndActOn()
    {
        // A render made elsewhere (not on this computer), then two variations pressed in the panel.
        var (elsewhere, _) = await StandIn.RenderedAsync("a render from elsewhere");
        using var rhino = PanelRenderTests.SignedInPanel();
        rhino.Type("Type Prompt \"a brick house\"", "Pick Variations 2", "Press \"Render 2\"");
        Assert.True(rhino.Until("[progress] Rendering on prilalor done", 90));

        // Newest first: the two variations, then the render from elsewhere, downloaded once it is opened.
        rhino.Type("Pick #3 History");
        Assert.Contains("ImageTile:Drawable (Image=", rhino.TypeUntil("Inspect", "ImageTile:Drawable (Image="));
        Assert.Contains("\"prilalor — a render from elsewhere\"", rhino.Type("Press #6", "Inspect"));
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(rhino.Home, "data", "prilalor", "cache", "results", elsewhere + ".png")), 30_000));

        // Zoomed in with the wheel and back to fit; compared side by side.
        Assert.DoesNotContain("Label \"Fit · ", rhino.Type("Wheel #10 200,150 3", "Inspect"));
        Assert.Contains("Label \"Fit · ", rhino.Type("Press Fit", "Inspect"));
        Assert.Contains("[Slider | Result only | *Side by side]", rhino.Type("Pick #5 \"Side by side\"", "Inspect"));

        // One step newer is a variation: the strip under it holds both, and picks the other.
        var variation = rhino.Type("Press ←", "Inspect");
        Assert.Contains("Label \"2 of ", variation);
        Assert.Contains("LargeViewerStrip:Drawable", variation);
        Assert.Contains("Label \"1 of ", rhino.Type("Click #11 160,20", "Inspect"));

        // A tile's menu: a render made elsewhere has no settings to reuse; one made here puts them back.
        rhino.Type("Close", "RightClick #6");
        Assert.Contains("\"Use these settings\" (disabled)", rhino.Type("Inspect"));
        rhino.Type("Close", "Pick #3 Render", "Type Prompt \"something else\"", "Pick #3 History", "RightClick #4", "Press \"Use these settings\"");
        Assert.Contains("(Value=a brick house)", rhino.Type("Inspect"));
    }
}
