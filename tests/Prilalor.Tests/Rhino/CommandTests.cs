/*
 * Drives the plug-in through RhinoSession for commands that need no account. Each command is typed
 * as a person would type it, and the test reads back the text it prints. Panel placement, the
 * frame toggle, the browser pages and the toolbar fallback are all checked through that output.
 * The last test calls the pure rules in RenderViews directly, without a session.
 */
using Prilalor.Core;
using Xunit;

namespace Prilalor.Tests.RhinoPlugin;

/// <summary>The plug-in's commands that need no service, typed as a person types them, and the rules they rest on.</summary>
public class CommandTests
{
    [Fact]
    public void PrilalorOpensItsPanelBesideLayersAndDocksItWhenItCoversOrIsSqueezed()
    {
        using var rhino = new RhinoSession();
        // Type returns everything printed by the commands given to it. "Panels" after "prilalor"
        // reports where the panel now sits.
        Assert.Contains("prilalor: open, docked beside Layers", rhino.Type("prilalor", "Panels"));
        // Floated out over most of Rhino's 1600×1000 window, or squeezed small, it goes back beside Layers.
        rhino.Type("FloatPanel prilalor 1200 900");
        Assert.Contains("prilalor: open, docked beside Layers", rhino.Type("prilalor", "Panels"));
        // A 200 by 200 window counts as squeezed, so it docks again like the oversized one.
        rhino.Type("FloatPanel prilalor 200 200");
        Assert.Contains("prilalor: open, docked beside Layers", rhino.Type("prilalor", "Panels"));
        // A floating window of a fair size stays where the person put it.
        rhino.Type("FloatPanel prilalor 400 600");
        // A 400 by 600 window is neither too large nor too small, so the floating size is reported
        // back unchanged.
        Assert.Contains("prilalor: open, floating in a 400x600 window", rhino.Type("prilalor", "Panels"));
    }

    [Fact]
    public void PrilalorFrameShowsHidesAndShapesTheFrameAndTheMenuTickFollows()
    {
        using var rhino = new RhinoSession();
        // A bare _Enter toggles the frame. From hidden it shows the frame, using the whole view as
        // its shape.
        Assert.Contains("prilalor frame: shown, whole view.", rhino.Type("prilalorFrame _Enter"));
        Assert.Contains("[x] prilalorFrame", rhino.Type("Menu"));
        // Setting Aspect reshapes the frame and keeps it shown. The next bare _Enter hides it but
        // keeps the 4:3 shape.
        Assert.Contains("prilalor frame: shown, 4:3.", rhino.Type("prilalorFrame Aspect=4x3"));
        Assert.Contains("prilalor frame: hidden, 4:3.", rhino.Type("prilalorFrame _Enter"));
        // The Menu tick follows the shown state: "[x]" while shown and "[ ] " once hidden.
        Assert.Contains("[ ] prilalorFrame", rhino.Type("Menu"));
    }

    [Fact]
    public void PrilalorHelpAndLibraryOpenTheirPagesInTheBrowser()
    {
        using var rhino = new RhinoSession();
        Assert.Contains("help and getting started open in your browser", rhino.Type("prilalorHelp"));
        // Opened returns the address only if the session asked the browser to open it. This proves
        // the command launched the page, not just printed the message.
        Assert.Contains("https://studio.example/grasshopper", rhino.Opened("https://studio.example/grasshopper"));
        Assert.Contains("your renders open on studio.example", rhino.Type("prilalorLibrary"));
        Assert.Contains("https://studio.example/library", rhino.Opened("https://studio.example/library"));
    }

    [Fact]
    public void PrilalorToolbarShowsTheToolbarFromItsFileOrTellsWhereToFindIt()
    {
        using (var rhino = new RhinoSession())
            Assert.Contains("Toolbar \"prilalor\" shown.", rhino.Type("prilalorToolbar"));

        // Without the .rui beside the plug-in, Rhino's own toolbar commands are tried, then the person is told.
        var bare = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prilalor-rhp-" + Guid.NewGuid().ToString("N"))).FullName;
        // Every file beside the plug-in except the .rui is copied into a fresh temporary folder.
        // The plug-in then loads there without its toolbar file.
        foreach (var file in Directory.GetFiles(Path.GetDirectoryName(RhinoSession.PlugIn)!).Where(f => !f.EndsWith(".rui")))
            File.Copy(file, Path.Combine(bare, Path.GetFileName(file)));
        using (var rhino = new RhinoSession(Path.Combine(bare, Path.GetFileName(RhinoSession.PlugIn))))
            Assert.Contains("Rhino did not show the prilalor toolbar", rhino.Type("prilalorToolbar"));
        Directory.Delete(bare, true);
    }

    [Fact]
    public void RenderViewsRendersOnceAViewIsTickedAndPricedAndNoProblemStands()
    {
        // Names trims each entry, drops blanks and keeps the first of any duplicate. So "front", "
        // plan ", "", "front" gives front, plan.
        Assert.Equal(["front", "plan"], RenderViews.Names(["front", " plan ", "", "front"]));
        // With no price yet the summary is LoadingPrice. When the third argument holds a problem
        // text, that text is shown even if a price is known.
        Assert.Equal(RenderViews.LoadingPrice, RenderViews.Summary(2, null, null));
        Assert.Equal("Type a prompt", RenderViews.Summary(2, 8, "Type a prompt"));
        // CanRender needs a price, at least one ticked view and no problem. A missing price or
        // zero views each refuse.
        Assert.False(RenderViews.CanRender(2, null, null));
        Assert.False(RenderViews.CanRender(0, 8, null));
        Assert.True(RenderViews.CanRender(2, 8, null));
        Assert.Equal("Render 2 views", RenderViews.Button(2));
    }
}
