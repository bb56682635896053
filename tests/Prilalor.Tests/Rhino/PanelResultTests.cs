using Prilalor.Tests.Service;
using Xunit;

namespace Prilalor.Tests.RhinoPlugin;

/// <summary>The panel's Result page and the large viewer's actions on a result, driven through their controls.</summary>
[Collection(RenderServiceCollection.Name)]
public class PanelResultTests
{
    /// <summary>A render pressed on the Render tab, landed on the Result page.</summary>
    static RhinoSession Rendered()
    {
        var rhino = PanelRenderTests.SignedInPanel();
        rhino.Type("Type Prompt \"a brick house\"", "Press \"Render ·\"");
        Assert.True(rhino.Until("[progress] Rendering on prilalor done", 90));
        rhino.TypeUntil("Inspect", "ResultImage:Drawable");
        return rhino;
    }

    [Fact]
    public void TheResultIsPlacedSavedOpenedAndEditedInAnAreaWhilePaidActionsAskForAPlan()
    {
        using var rhino = Rendered();
        // The result's icon buttons, named by their tips.
        Assert.Contains("on \"prilalor renders\"", rhino.Type("Press \"Place in model\"", "List"));
        var saved = Path.Combine(rhino.Home, "saved.png");
        rhino.Type("Press \"Save image\"", $"Type #1 \"{saved}\"");
        Assert.True(File.Exists(saved));

        rhino.Type("Press View", "Press \"Open in prilalor\"");
        Assert.Contains("/open/render/", rhino.Opened("/open/render/"));
        // Unpaid, Remove background shows its price beside the paid actions' lock; a paid action opens the plans page and says why.
        Assert.Contains("\"Remove background · 3 credits\"", rhino.TypeUntil("Inspect", "\"Upscale · paid plans\""));
        rhino.Type("Press Upscale");
        Assert.Contains("Upscale needs a paid prilalor plan.", rhino.TypeUntil("Inspect", "needs a paid"));
        Assert.Contains("/pricing", rhino.Opened("/pricing"));

        // An area brushed on the large picture (#10), then edited with a prompt (#15).
        rhino.Type("Press \"Edit area\"", "Drag #10 200,150 400,300", "Type #15 \"a red door\"");
        Assert.Contains("\"Edit · 6 credits\"", rhino.TypeUntil("Inspect", "\"Edit · 6 credits\""));
        rhino.Type("Press \"Edit ·\"");
        // Its outcome takes the marks away and is shown split against the render it came from.
        var viewer = rhino.TypeUntil("Inspect", "Label \"Edit · ");
        Assert.Contains("[*Slider | Result only | Side by side]", viewer);
        Assert.DoesNotContain("Button \"Undo\"", viewer);
    }

    [Fact]
    public async Task APaidAccountAnimatesTheResultAndPlaysIt()
    {
        // Set before Rhino starts: its client keeps the paid-tools answer for a while.
        await StandIn.AdminAsync("/admin/account", "{\"paid_tools_available\": true}");
        try
        {
            using var rhino = Rendered();
            rhino.Type("Press View", "Press Animate", "Type Prompt \"slow push-in\"", "Pick Length \"15 s\"");
            rhino.TypeUntil("Inspect", "\"Animate · 60 credits\"");
            rhino.Type("Press \"Animate ·\"");
            Assert.Contains("Label \"Animate · ", rhino.TypeUntil("Inspect", "\"Play\"", 90));
            rhino.Type("Press Play");
            Assert.Contains(".mp4", rhino.Opened(".mp4"));
            // Its History tile, the newest, shows the picture it was made from before any refresh.
            rhino.Type("Close", "Pick #3 History");
            Assert.Contains("#4 ImageTile:Drawable (Image=", rhino.TypeUntil("Inspect", "#4 ImageTile:Drawable (Image=", 15));
        }
        finally { await StandIn.AdminAsync("/admin/account", "{\"paid_tools_available\": false}"); }
    }
}
