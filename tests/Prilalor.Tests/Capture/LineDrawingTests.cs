/*
 * Checks LineDrawing in two steps: Prepare fixes the view, the geometry and the size, and Render
 * then draws the prepared drawing as a PNG with a given LineLook. Hidden edges add ink only when
 * they are both prepared and rendered, geometry passed to Prepare takes the place of the model,
 * and a model with nothing in it is refused at Prepare.
 */
using System.Drawing;
using Prilalor.Capture;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Capture;

[Collection("Rhino")]
public class LineDrawingTests
{
    [Fact]
    public void TheModelIsDrawnInLinesWithItsHiddenEdgesOnlyWhenAsked()
    {
        using var doc = Model.WithBox();

        var seen = LineDrawing.Prepare(doc, "Perspective", [], 800, hidden: false);
        // The two preparations differ only in hidden, and their renders differ only in the
        // LineLook's last argument.
        var all = LineDrawing.Prepare(doc, "Perspective", [], 800, hidden: true);
        using var seenPng = Model.Png(seen.Render(new LineLook(2, Color.White, false), null, CancellationToken.None));
        using var allPng = Model.Png(all.Render(new LineLook(2, Color.White, true), null, CancellationToken.None));

        // 800 × 2/3 is 533.33, giving a height of 533, and Objects is 1 for the model's single
        // object.
        Assert.Equal((800, 533, 1), (seen.Width, seen.Height, seen.Objects));
        Assert.Equal(new Size(800, 533), seenPng.Size);
        // The ink must be more than a trace, at least 1000 pixels, yet no more than a quarter of
        // the picture: 800 × 533 / 4 = 106,600.
        Assert.InRange(Model.Inked(seenPng), 1000, 800 * 533 / 4);
        Assert.True(Model.Inked(allPng) > Model.Inked(seenPng));
    }

    [Fact]
    public void GeometryGivenIsDrawnInsteadOfTheModel()
    {
        using var doc = Model.WithBox();
        // The polyline runs from x 20 to 30 and ends on its first point, which puts it to the
        // right of the model's geometry.
        GeometryBase[] square = [new PolylineCurve([new(20, 0, 0), new(30, 0, 0), new(30, 10, 0), new(20, 0, 0)])];

        var drawing = LineDrawing.Prepare(doc, "Top", square, 600, hidden: false);
        using var png = Model.Png(drawing.Render(new LineLook(1, Color.Black, false), null, CancellationToken.None));

        // Only the given curve counts as an object, not the model's object.
        Assert.Equal(1, drawing.Objects);
        // White ink on the dark ground, all of it at the right, where the curve is and the box is not.
        var inked = (from y in Enumerable.Range(0, png.Height) from x in Enumerable.Range(0, png.Width) where png.GetPixel(x, y).R > 128 select x).ToList();
        Assert.NotEmpty(inked);
        // On a 600-pixel-wide picture, every inked x must lie between 480 and 600.
        Assert.All(inked, x => Assert.InRange(x, png.Width * 0.8, png.Width));
    }

    [Fact]
    public void AnEmptyModelHasNothingToDraw()
    {
        using var doc = Model.WithBox();
        doc.Objects.Delete(doc.Objects.First(), true);

        // With the model's only object deleted, Prepare throws before anything is rendered, even
        // with hidden edges asked.
        var error = Assert.Throws<InvalidOperationException>(() => LineDrawing.Prepare(doc, "", [], 800, hidden: true));

        Assert.Equal("There is nothing visible in the Rhino model to draw.", error.Message);
    }
}
