/*
 * Runs the plug-in's signed-in commands inside RhinoSession against the shared render service, so
 * sign-in, renders and history go through real service calls. The tests check both the
 * command-line text and the panel's control tree, which they read by typing Inspect. TypeUntil and
 * Until poll, because sign-in and renders finish after the command returns. Several tests first
 * show the signed-out behaviour, then sign in with prilalorSignIn before the part that needs an
 * account.
 */
using Prilalor.Tests.Service;
using Xunit;

namespace Prilalor.Tests.RhinoPlugin;

/// <summary>The plug-in's commands and panel header against the render service stand-in, typed as a person types them.</summary>
[Collection(RenderServiceCollection.Name)]
public class SignedInCommandTests
{
    [Fact]
    public void PrilalorSignInAndOutChangeTheSessionAndThePanel()
    {
        using var rhino = new RhinoSession();
        // The panel is opened first so that its header is there to inspect once the sign-in
        // completes.
        rhino.Type("prilalor");
        // A second sign-in while the first waits for the browser is refused.
        var said = rhino.Type("prilalorSignIn", "prilalorSignIn");
        Assert.Contains("finish signing in in your browser", said);
        Assert.Contains("a sign-in is open in your browser", said);
        // Until keeps reading the session output until the signed-in line appears, which happens
        // only after the browser step finishes.
        Assert.True(rhino.Until("prilalor: signed in."));
        // Once signed in, the header holds a pill button whose label ends in " credits". TypeUntil
        // repeats Inspect until that label shows up.
        Assert.Contains("PillButton:Drawable", rhino.TypeUntil("Inspect", " credits\""));

        Assert.Contains("signed out on this computer", rhino.Type("prilalorSignOut"));
        Assert.Contains("\"Sign in to prilalor\"", rhino.TypeUntil("Inspect", "\"Sign in to prilalor\""));
        // A second sign-out finds no session and says so rather than failing.
        Assert.Contains("you are not signed in", rhino.Type("prilalorSignOut"));
    }

    [Fact]
    public void PrilalorRenderRendersTheViewInTheFramesShapeOntoTheResultPage()
    {
        using var rhino = new RhinoSession();
        // A box and a zoom to extents give the viewport something to capture.
        rhino.Type("Box 0,0,0 10,10,10", "ZE");
        Assert.Contains("Sign in at the top of this panel first", rhino.Type("prilalorRender"));
        rhino.Type("prilalorSignIn");
        Assert.True(rhino.Until("prilalor: signed in."));

        // The frame is made square first. The dashed command form then takes its options on the
        // command line: Prompt, then the prompt text, then Mode=Interior, with _Enter starting the
        // render.
        rhino.Type("prilalorFrame Aspect=1x1", "-prilalorRender Prompt", "brick house at dusk", "Mode=Interior _Enter");
        // The second argument gives this wait a longer limit, since the render runs on the
        // service.
        Assert.True(rhino.Until("[progress] Rendering on prilalor done", 90));
        var page = rhino.TypeUntil("Inspect", "Label \"brick house at dusk\"");
        Assert.Contains("(Selected=Result)", page);
        Assert.Contains("Label \"brick house at dusk\"", page);
        // The result page carries the mode and the viewport's name joined by a middle dot.
        Assert.Contains("Interior · Perspective", page);
        // The render is as square as the frame.
        var (width, height) = StandIn.Size(Directory.GetFiles(Path.Combine(rhino.Home, "data", "prilalor", "cache", "results")).Single());
        Assert.Equal(width, height);
    }

    [Fact]
    public void PrilalorRenderViewsPricesAndRendersTheTickedNamedViews()
    {
        using var rhino = new RhinoSession();
        Assert.Contains("This model has no named views yet", rhino.Type("prilalorRenderViews"));
        // Two named views are saved from different viewports: front from the current view, and
        // plan after switching to Top.
        rhino.Type("Box 0,0,0 10,10,10", "NamedView Save front", "SetActiveViewport Top", "NamedView Save plan", "prilalorSignIn");
        Assert.True(rhino.Until("prilalor: signed in."));

        rhino.Type("prilalorRenderViews", "Tick front", "Tick plan");
        // Ticking both makes the button read "Render 2 views". The summary text containing "2
        // views × " appears once the price is known.
        Assert.Contains("Button \"Render 2 views\"", rhino.TypeUntil("Inspect", "2 views × "));
        rhino.Type("Press \"Render 2 views\"");
        Assert.True(rhino.Until("[progress] Rendering on prilalor done", 90));
        // After the render, the panel lists the results under "Earlier this session".
        Assert.Contains("Earlier this session", rhino.TypeUntil("Inspect", "Earlier this session"));
    }

    [Fact]
    public async Task PrilalorHistoryShowsTheAccountsRendersWithThumbnails()
    {
        // A render made on the account beforehand gives History something to show once signed in.
        await StandIn.RenderedAsync();
        using var rhino = new RhinoSession();
        // Signed out, the panel asks for a sign-in instead.
        Assert.Contains("\"Sign in to prilalor\"", rhino.Type("prilalorHistory", "Inspect"));
        rhino.Type("prilalorSignIn");
        Assert.True(rhino.Until("prilalor: signed in."));

        rhino.Type("prilalorHistory");
        // The wait ends when a tile has an image bound, so thumbnails have loaded and are not only
        // placeholders.
        var page = rhino.TypeUntil("Inspect", "ImageTile:Drawable (Image=");
        Assert.Contains("(Selected=History)", page);
        Assert.Contains("ImageTile:Drawable (Image=", page);
    }

    [Fact]
    public void TheWelcomePageSignsInOrCancelsAndTheHeaderOpensBillingAndSignsOut()
    {
        using var rhino = new RhinoSession();
        // Cancelled while the browser is still out, the sign-in ends and the welcome page stays.
        rhino.Type("prilalor", "Press \"Sign in to prilalor\"", "Press \"Cancel sign-in\"");
        rhino.TypeUntil("Inspect", "\"Sign in to prilalor\"");
        // Sign-out finding nobody signed in proves the cancel left no session behind.
        Assert.Contains("you are not signed in", rhino.Type("prilalorSignOut"));

        rhino.Type("Press \"Sign in to prilalor\"");
        Assert.Contains("PillButton:Drawable", rhino.TypeUntil("Inspect", " credits\""));
        // "#1" and "#2" press header controls by position. The first opens the billing page, and
        // the second opens a menu that offers "Buy credits…".
        rhino.Type("Press #1");
        Assert.Contains("https://prilalor.ai/billing", rhino.Opened("https://prilalor.ai/billing"));
        Assert.Contains("\"Buy credits…\"", rhino.Type("Press #2", "Inspect"));
        rhino.Type("Press \"Sign out\"");
        // Signing out from the header brings back the welcome page with its sign-in button.
        Assert.Contains("\"Sign in to prilalor\"", rhino.TypeUntil("Inspect", "\"Sign in to prilalor\""));
    }
}
