using System.Drawing;
using Grasshopper.Kernel;
using Prilalor.Tests.Service;
using Rhino.DocObjects;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

/// <summary>The Display tab on the canvas.</summary>
[Collection(RenderServiceCollection.Name)]
public class DisplayTests
{
    /// <summary>
    /// Viewer compares a render with the capture: its divider, dragged on the canvas, moves, and undo puts it back.
    /// Bake Picture says a missing file is missing, and puts the render in the model as a picture frame.
    /// </summary>
    [Fact]
    public void ViewerDividerDragsAndUndoesAndBakePicturePlacesAFrame()
    {
        var (_, render) = StandIn.RenderedAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas();
        var capture = canvas.Place("Capture");
        Canvas.Set(capture, "Width", 512);
        var viewer = canvas.Place("Viewer");
        Canvas.Set(viewer, "Image", render);
        canvas.Wire(capture, "Image", viewer, "Before");
        canvas.Until(() => ((GH_Component)viewer).Message == "Before / after");

        canvas.Drag(viewer, new PointF(0.5f, 0.9f), new PointF(0.25f, 0.9f));
        Assert.InRange(Canvas.Saved(viewer, "prilalor.viewer.divider"), 0.2, 0.3);
        Assert.True(canvas.Doc.UndoServer.Undo());
        Assert.Equal(0.5, Canvas.Saved(viewer, "prilalor.viewer.divider"));

        var bake = canvas.Place("Bake Picture");
        Canvas.Set(bake, "Image", render + ".gone");
        Assert.Contains("Not found on this computer: " + render + ".gone", Canvas.Messages(bake));
        Canvas.Set(bake, "Image", render);
        canvas.Click(bake, "Bake into Rhino");
        canvas.Until(() => Canvas.Out(bake, "Id").Count == 1);
        var frame = Assert.IsType<PictureObject>(canvas.Model.Objects.FindId(Guid.Parse(Canvas.Out(bake, "Id")[0])));
        Assert.Equal(render, frame.FilePath);
        Assert.Equal("prilalor renders", canvas.Model.Layers.FindIndex(frame.Attributes.LayerIndex)!.Name);
    }
}
