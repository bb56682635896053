using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Prilalor.Core;
using Prilalor.Tests.Service;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

/// <summary>The Account and Capture tabs on the canvas, against the render service stand-in and the Rhino stand-in's model.</summary>
[Collection(RenderServiceCollection.Name)]
public class AccountCaptureTests
{
    /// <summary>Sign In's button signs in through the stand-in browser and gives the account and its credits; Sign out ends it.</summary>
    [Fact]
    public void SignInGivesTheAccountAndSignOutEndsIt()
    {
        Services.Auth.SignOut();
        Services.NotifySessionChanged();
        using var canvas = new Canvas();
        var signIn = canvas.Place("Sign In");
        canvas.Click(signIn, "Sign in");
        canvas.Until(() => Canvas.Out(signIn, "Signed In").SequenceEqual(["True"]) && Canvas.Out(signIn, "Credits").Count == 1);

        var account = Services.Api.AccountAsync(CancellationToken.None).GetAwaiter().GetResult();
        Assert.Equal(account.Credits.ToString(), Canvas.Out(signIn, "Credits")[0]);
        Assert.StartsWith($"Free plan · {account.Credits:N0} credits · ", Canvas.Out(signIn, "Account")[0]);

        canvas.Click(signIn, "Sign out");
        canvas.Until(() => Canvas.Out(signIn, "Signed In").SequenceEqual(["False"]));
        Assert.False(Services.Store.Load().SignedIn);
        Assert.Equal(["Sign in"], canvas.Buttons(signIn));
    }

    /// <summary>
    /// Get Started refuses an example it doesn't have, puts a clicked one beside it as one wired group, and the
    /// panel's hook, set when the plug-in loads, opens one on a new canvas.
    /// </summary>
    [Fact]
    public void GetStartedPutsAnExampleOnTheCanvasAsOneWiredGroup()
    {
        using var canvas = new Canvas();
        var start = canvas.Place("Get Started");
        Canvas.Set(start, "Example", "9");
        Assert.StartsWith("There is no example \"9\".", Canvas.Messages(start)[0]);

        Canvas.Set(start, "Example", "Façade study");
        canvas.Click(start, "2");
        canvas.Until(() => canvas.Doc.Objects.OfType<GH_Group>().Any());
        var group = canvas.Doc.Objects.OfType<GH_Group>().Single();
        Assert.Equal("prilalor · Example 2 · Façade study", group.NickName);
        Assert.Equal(canvas.Doc.Objects.Where(o => o != start && o != group).Select(o => o.InstanceGuid).OrderBy(g => g), group.ObjectIDs.OrderBy(g => g));
        var reference = canvas.Doc.Objects.OfType<IGH_Component>().Single(c => c.Name == "prilalor Reference");
        var render = canvas.Doc.Objects.OfType<IGH_Component>().Single(c => c.Name == "prilalor Render");
        Assert.Same(reference.Params.Output.Single(), Canvas.In(render, "References").Sources.Single());
        Assert.StartsWith("Inserted Example 2", Canvas.Status(start));

        var shown = canvas.View.Document;
        Instances.ActiveCanvas = canvas.View;
        try
        {
            Assert.StartsWith("Example 1 · Massing options sweep is on a new Grasshopper canvas.", PanelBridge.InsertExample(1));
            Assert.NotSame(shown, canvas.View.Document);
            Assert.Equal("prilalor · Example 1 · Massing options sweep", canvas.View.Document!.Objects.OfType<GH_Group>().Single().NickName);
        }
        finally
        {
            Instances.DocumentServer.RemoveDocument(canvas.View.Document!);
            canvas.View.Document = shown;
            Instances.ActiveCanvas = null;
        }
    }

    /// <summary>
    /// Capture and Depth picture a view of the model, Line Drawing draws wired geometry, and Image brings in a file
    /// and an https address; a view that isn't there and a file that isn't a picture say so.
    /// </summary>
    [Fact]
    public void CaptureDepthLineDrawingAndImageBringPictures()
    {
        var (id, _) = StandIn.RenderedAsync().GetAwaiter().GetResult();
        var address = Services.Api.WaitAsync(id, CancellationToken.None).GetAwaiter().GetResult().ImageUrl;
        var notPicture = StandIn.Folder("not-a-picture.png");
        Directory.CreateDirectory(StandIn.Folder(""));
        File.WriteAllText(notPicture, "plain text");
        using var canvas = new Canvas();
        var capture = canvas.Place("Capture");
        var depth = canvas.Place("Depth");
        var lines = canvas.Place("Line Drawing");
        foreach (var c in new[] { capture, depth, lines })
        {
            Canvas.Set(c, "View", "Perspective");
            Canvas.Set(c, "Width", 512);
        }
        Canvas.Set(lines, "Geometry", canvas.Model.Objects.First().Id.ToString());
        var image = canvas.Place("Image");
        Canvas.Set(image, "File", address);
        canvas.Until(() => new[] { capture, depth, lines, image }.All(c => Canvas.Out(c, "Image").Count == 1));

        foreach (var c in new[] { capture, depth, lines })
        {
            Assert.Equal("512", Canvas.Out(c, "Width")[0]);
            using var picture = new System.Drawing.Bitmap(Canvas.Path(c, "Image"));
            Assert.True(Capture.Model.Inked(picture) > 1000, c.Name + " drew nothing.");
        }
        Assert.Equal(StandIn.Size(Canvas.Path(image, "Image")).Width.ToString(), Canvas.Out(image, "Width")[0]);

        Canvas.Set(capture, "View", "Nowhere");
        canvas.Until(() => Canvas.Messages(capture).Contains("No view or named view is called \"Nowhere\"."));
        Canvas.Set(image, "File", notPicture);
        Assert.Contains("not-a-picture.png is not a PNG, JPEG, WebP, GIF or BMP image.", Canvas.Messages(image));
    }
}
