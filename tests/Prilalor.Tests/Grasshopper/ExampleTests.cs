using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Prilalor.Core.Examples;
using Prilalor.Tests.Service;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

/// <summary>The examples Get Started puts on the canvas, against the render service stand-in.</summary>
[Collection(RenderServiceCollection.Name)]
public class ExampleTests
{
    /// <summary>Every example of the catalogue passes its check, lands from Get Started as a group of its own and solves with no error.</summary>
    [Fact]
    public void EveryExampleLandsAndSolvesOnACanvas()
    {
        using var canvas = new Canvas();
        var start = canvas.Place("Get Started");
        foreach (var example in ExampleCatalog.All)
        {
            Assert.Empty(ExampleCheck.Problems(example));
            canvas.Click(start, example.Number.ToString());
            canvas.Until(() => canvas.Doc.Objects.OfType<GH_Group>().Any(g => g.NickName == "prilalor · " + example.Title));
        }
        canvas.Doc.NewSolution(false);
        Assert.Empty(canvas.Doc.Objects.OfType<IGH_ActiveObject>().Where(o => o.RuntimeMessageLevel == GH_RuntimeMessageLevel.Error).Select(o => o.NickName));
    }

    /// <summary>The massing sweep keeps a drawing of each height it was dragged to and renders them all in one press, with one seed.</summary>
    [Fact]
    public void TheMassingSweepRendersEveryHeightItKept()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas();
        // Far enough out to see the 24 × 16 m box at every height, in the model's millimetres.
        canvas.Model.Views.ActiveView!.ActiveViewport.SetCameraLocations(new Point3d(12000, 8000, 8000), new Point3d(90000, -70000, 60000));
        var start = canvas.Place("Get Started");
        canvas.Click(start, "1");
        canvas.Until(() => canvas.Doc.Objects.OfType<GH_NumberSlider>().Any());
        var height = canvas.Doc.Objects.OfType<GH_NumberSlider>().Single();
        var options = canvas.Doc.Objects.OfType<IGH_Component>().Single(c => c.Name == "Create Set");
        var render = canvas.Doc.Objects.OfType<IGH_Component>().Single(c => c.Name == "prilalor Render");
        var nine = height.CurrentValue;
        foreach (var times in new[] { 2, 3 })
        {
            canvas.Until(() => Canvas.Out(options, "Set").Count == times - 1);
            height.SetSliderValue(nine * times);
            height.ExpireSolution(true);
        }
        canvas.Until(() => Canvas.Out(options, "Set").Count == 3 && canvas.Buttons(render)[0].EndsWith("24 credits"));
        canvas.Click(render, "Render");
        canvas.Until(() => Canvas.Out(render, "Images").Count == 3);
        Assert.Equal("Done: 3 renders, 24 credits spent.", Canvas.Status(render));
        Assert.Equal(3, Canvas.Out(render, "Images").Select(File.ReadAllBytes).Select(Convert.ToBase64String).Distinct().Count());
    }
}
