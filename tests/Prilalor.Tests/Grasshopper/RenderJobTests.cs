using System.Drawing;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Tests.Service;
using Rhino.StandIn;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

/// <summary>The Render tab on the canvas, against the render service stand-in and the Rhino stand-in's model.</summary>
[Collection(RenderServiceCollection.Name)]
public class RenderJobTests
{
    /// <summary>
    /// Blocks on the async account call and keeps only the credit count; the tests compare two such
    /// reads to see what a press spent.
    /// </summary>
    static int Credits() => Services.Api.AccountAsync(CancellationToken.None).GetAwaiter().GetResult().Credits;

    static string House()
    {
        var path = StandIn.Folder("house.png");
        // The folder is created first because File.WriteAllBytes does not create a missing
        // directory.
        Directory.CreateDirectory(StandIn.Folder(""));
        File.WriteAllBytes(path, StandIn.View(Color.Firebrick));
        return path;
    }

    /// <summary>
    /// Render renders a capture of the view it names, Staging a wired Capture, Style Transfer an image after a
    /// reference: each shows its price, works, and gives its result, file and link for that price.
    /// </summary>
    [Fact]
    public void RenderStagingAndStyleTransferGiveRendersForTheirPrice()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        var credits = Credits();
        using var canvas = new Canvas();
        var render = canvas.Place("Render");
        Canvas.Set(render, "Prompt", "a brick house at dusk");
        Canvas.Set(render, "View", "Perspective");
        Canvas.Set(render, "Width", 512);
        var capture = canvas.Place("Capture");
        Canvas.Set(capture, "Width", 512);
        var staging = canvas.Place("Staging");
        // Staging gets its picture from the Capture's Image output instead of naming a view
        // itself.
        canvas.Wire(capture, "Image", staging, "Source");
        var image = canvas.Place("Image");
        Canvas.Set(image, "File", House());
        var reference = canvas.Place("Reference");
        canvas.Wire(image, "Image", reference, "Image");
        var style = canvas.Place("Style Transfer");
        canvas.Wire(image, "Image", style, "Source");
        canvas.Wire(reference, "References", style, "Style");

        // Each of the three components goes through the same steps: wait for the price, press,
        // watch the status, and then check the outputs.
        foreach (var press in new[] { render, staging, style })
        {
            // The button shows its price only once the component has one, so the press waits for
            // that label before checking the Price output.
            canvas.Until(() => canvas.Buttons(press)[0] == "Render · 8 credits");
            Assert.Equal("8", Canvas.Out(press, "Price")[0]);
            canvas.Click(press, "Render");
            // Right after the click, the status shows the wait for a render slot; the result only
            // comes later.
            Assert.StartsWith("Waiting for a free render slot", Canvas.Status(press));
            canvas.Until(() => Canvas.Out(press, "Images").Count == 1);
            Assert.Equal("Done: 8 credits spent.", Canvas.Status(press));
            Assert.True(File.Exists(Canvas.Out(press, "Images")[0]));
            Assert.StartsWith(StandIn.Site + "/open/render/", Canvas.Out(press, "Links")[0]);
            Assert.EndsWith("· 8 credits", Canvas.Out(press, "Results")[0]);
        }
        // Three presses at 8 credits each: the balance falls by 3 × 8 = 24.
        Assert.Equal(credits - 24, Credits());
    }

    /// <summary>
    /// An empty prompt and a missing style hold the press; a view that isn't there stops it; a batch of five asks
    /// first, and No spends nothing.
    /// </summary>
    [Fact]
    public void MistakesAndAnAnsweredNoSpendNothing()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        var credits = Credits();
        using var canvas = new Canvas();
        var render = canvas.Place("Render");
        var style = canvas.Place("Style Transfer");
        // Before anything is set, each component's status names what is missing: Render its
        // prompt, Style Transfer its reference.
        Assert.Equal("Add a Prompt: say what to render.", Canvas.Status(render));
        Assert.StartsWith("Style Transfer needs a Reference", Canvas.Status(style));

        Canvas.Set(render, "Prompt", "a brick house at dusk");
        // No view is called "Nowhere", yet the button still offers its price; only the press
        // itself finds the view missing and stops.
        Canvas.Set(render, "View", "Nowhere");
        canvas.Until(() => canvas.Buttons(render)[0] == "Render · 8 credits");
        canvas.Click(render, "Render");
        canvas.Until(() => Canvas.Status(render) == "No view or named view is called \"Nowhere\".");

        var house = House();
        // Five copies of one source make a batch of five: 5 × 8 = 40 credits, which puts it in the
        // range where the press asks first.
        Canvas.Set(render, "Source", house, house, house, house, house);
        canvas.Until(() => canvas.Buttons(render)[0] == "Render 5 · 40 credits");
        // The answer is queued before the click, so the question the press asks reads it; Pending
        // being 0 afterwards shows it was taken.
        TypedInput.Type("No");
        canvas.Click(render, "Render");
        canvas.Until(() => Canvas.Status(render) == "Not rendered: you said No. Nothing was spent.");
        Assert.Equal(0, TypedInput.Pending);
        Assert.Equal(credits, Credits());
    }

    /// <summary>A render still running when the definition was saved and the account signed out finishes in the reopened definition once it signs in.</summary>
    [Fact]
    public void ARenderLeftPendingResumesAfterSignIn()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        // A 5-second render keeps the job running long enough for the save below to catch it
        // part-way.
        StandIn.AdminAsync("/admin/account", """{"render_seconds": 5}""").GetAwaiter().GetResult();
        try
        {
            using var canvas = new Canvas();
            var render = canvas.Place("Render");
            Canvas.Set(render, "Prompt", "a brick house at dusk");
            Canvas.Set(render, "Width", 512);
            canvas.Until(() => canvas.Buttons(render)[0] == "Render · 8 credits");
            canvas.Click(render, "Render");
            var saved = new GH_Archive();
            // The definition is written again on each poll until the archive's XML holds
            // "render:", the sign that the running job was saved with it.
            canvas.Until(() =>
            {
                canvas.Doc.Write(saved.CreateTopLevelNode("Definition"));
                return saved.Serialize_Xml().Contains("render:");
            });
            var first = canvas.Doc;
            // Once the component is removed from the first document, only the reopened copy is
            // left to take up the job.
            first.RemoveObject(render, false);
            Services.Auth.SignOut();
            Services.NotifySessionChanged();

            // The saved archive is read into a new document, which the view shows before the first
            // document is dropped and a solution is run.
            var reopened = Instances.DocumentServer.AddNewDocument();
            reopened.Read(saved.GetRootNode);
            canvas.View.Document = reopened;
            Instances.DocumentServer.RemoveDocument(first);
            reopened.NewSolution(false);
            var again = reopened.Objects.OfType<IGH_Component>().Single();
            // While signed out, the reopened component gives no image; its button offers the
            // sign-in instead.
            Assert.Empty(Canvas.Out(again, "Images"));
            canvas.Click(again, "Sign in to render");
            canvas.Until(() => Canvas.Out(again, "Images").Count == 1);
            Assert.Equal("Done: 8 credits spent.", Canvas.Status(again));
        }
        finally
        {
            // Puts the render time back at 1 second so that later tests in the collection are not
            // slowed down.
            StandIn.AdminAsync("/admin/account", """{"render_seconds": 1}""").GetAwaiter().GetResult();
        }
    }

    /// <summary>Render (0.2) becomes Render with the values set on it and its wires in and out.</summary>
    [Fact]
    public void TheOldRenderIsUpgradedWithItsValuesAndWires()
    {
        using var canvas = new Canvas();
        var old = canvas.Place("Render (0.2)");
        var helper = canvas.Place("Prompt Helper");
        var viewer = canvas.Place("Viewer");
        canvas.Wire(helper, "Prompt", old, "Prompt");
        canvas.Wire(old, "Image", viewer, "Image");
        Canvas.Set(old, "Mode", "interior");
        Canvas.Set(old, "Seed", 7);

        // Single requires exactly one upgrader registered for the old component's GUID.
        var upgrader = Instances.ComponentServer.Upgraders.Single(u => u.UpgradeFrom == old.ComponentGuid);
        var neu = Assert.IsAssignableFrom<IGH_Component>(upgrader.Upgrade(old, canvas.Doc));
        Assert.DoesNotContain(old, canvas.Doc.Objects);
        Assert.Contains(neu, canvas.Doc.Objects);
        Assert.Equal("prilalor Render", neu.Name);
        // Wires carry over: the helper's Prompt output feeds the new Prompt input, and the old
        // Image output's target now draws from Images.
        Assert.Same(helper.Params.Output.First(p => p.Name == "Prompt"), Canvas.In(neu, "Prompt").Sources.Single());
        Assert.Same(neu.Params.Output.First(p => p.Name == "Images"), Canvas.In(viewer, "Image").Sources.Single());
        // The values set on the old Mode and Seed inputs come across as persistent data on the new
        // inputs.
        Assert.Equal("interior", ((GH_PersistentParam<GH_String>)Canvas.In(neu, "Mode")).PersistentData.FlattenData().Single().Value);
        Assert.Equal(7, ((GH_PersistentParam<GH_Integer>)Canvas.In(neu, "Seed")).PersistentData.FlattenData().Single().Value);
    }

    /// <summary>
    /// Settings builds its inputs from the catalogue of the mode and sums up what is set, naming a value it doesn't
    /// take; Engines lists the engines; Reference gives an image its role, naming one it doesn't know; Prompt Helper
    /// describes an image and writes a concept from keywords.
    /// </summary>
    [Fact]
    public void RenderHelpersReadTheCatalogueAndWritePrompts()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas();
        var settings = canvas.Place("Settings");
        // Inputs are built from the mode's catalogue after placing, so the test polls the input
        // names.
        List<string> Inputs() => settings.Params.Input.Select(p => p.Name).ToList();
        canvas.Until(() => Inputs().Contains("timeOfDay"));
        Canvas.Set(settings, "timeOfDay", "Golden hour");
        Canvas.Set(settings, "weather", "sleet");
        Assert.Contains("Time of day: Golden hour (golden_hour)", Canvas.Out(settings, "Summary")[0]);
        // The value "sleet" is not accepted, and the component's message lists the values it does
        // take.
        Assert.Contains("Weather: \"sleet\" is not one of Clear, Overcast.", Canvas.Messages(settings));
        Canvas.Set(settings, "Mode", "interior");
        // Switching Mode to interior swaps the inputs: ambience comes in and timeOfDay goes.
        canvas.Until(() => Inputs().Contains("ambience") && !Inputs().Contains("timeOfDay"));

        var engines = canvas.Place("Engines");
        canvas.Until(() => Canvas.Out(engines, "Names").Count > 1);
        Assert.Contains(Canvas.Out(engines, "Default")[0], Canvas.Out(engines, "Names"));

        var image = canvas.Place("Image");
        Canvas.Set(image, "File", House());
        var reference = canvas.Place("Reference");
        // A double-click on a Reference that holds nothing yet opens nothing.
        canvas.View.Refresh();
        // The double-click is aimed at the centre of the Reference's bounds, which are read after
        // the refresh.
        var box = reference.Attributes.Bounds;
        Assert.Equal(GH_ObjectResponse.Ignore, canvas.View.MouseDoubleClick(new PointF(box.X + box.Width / 2, box.Y + box.Height / 2)));
        canvas.Wire(image, "Image", reference, "Image");
        Canvas.Set(reference, "Role", "material");
        // With the role set to material, the References output is one label naming that role.
        Assert.Equal(["prilalor material reference"], Canvas.Out(reference, "References"));
        Canvas.Set(reference, "Role", "hat");
        // An unknown role is named in a message that goes on to list the roles it does know.
        Assert.StartsWith("Role \"hat\" is not one of: ", Canvas.Messages(reference)[0]);

        var helper = canvas.Place("Prompt Helper");
        canvas.Wire(image, "Image", helper, "Image");
        Canvas.Set(helper, "Keywords", "timber, lake, dusk");
        canvas.Click(helper, "Write prompt");
        // Both outputs are filled in later, so the test waits until both are non-empty before it
        // checks that the concept uses a keyword.
        canvas.Until(() => Canvas.Out(helper, "Prompt")[0].Length > 0 && Canvas.Out(helper, "Concept")[0].Length > 0);
        Assert.Contains("timber", Canvas.Out(helper, "Concept")[0]);
    }
}
