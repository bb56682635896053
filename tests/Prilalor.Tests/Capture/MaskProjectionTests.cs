/*
 * Checks MaskProjection.Project, which turns model curves into outlines given as fractions of a
 * named view's image and adds a note for each curve it cannot use. The first case gives the Top
 * view a closed square and an open line. The second builds a square around the perspective camera
 * so that part of it falls behind the eye.
 */
using Prilalor.Capture;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Capture;

[Collection("Rhino")]
public class MaskProjectionTests
{
    [Fact]
    public void ClosedCurvesBecomeOutlinesInViewFractionsAndOpenOnesAreNoted()
    {
        using var doc = Model.WithBox();
        // The Top view spans x -30..30 and y -20..20 at 1200x800.
        Curve square = new PolylineCurve([new(0, 0, 0), new(15, 0, 0), new(15, 10, 0), new(0, 10, 0), new(0, 0, 0)]);
        Curve open = new LineCurve(new Point3d(0, 0, 0), new Point3d(5, 5, 0));

        var mask = MaskProjection.Project(doc, "Top", [square, open]);

        Assert.Equal(("Top", 1200, 800), (mask.View, mask.Width, mask.Height));
        var outline = Assert.Single(mask.Outlines);
        // The closing point repeats the first, and the outline keeps four corners, so the repeat
        // is dropped.
        Assert.Equal(4, outline.Count);
        Assert.Equal(0.5, outline[0].X, 6);
        Assert.Equal(0.5, outline[0].Y, 6);
        Assert.Equal(0.75, outline[1].X, 6);
        Assert.Equal(0.25, outline[2].Y, 6);
        Assert.Equal(["One curve is not closed and was left out: a mask needs closed curves."], mask.Notes);
    }

    [Fact]
    public void ACurvePartlyBehindThePerspectiveCameraIsLeftOut()
    {
        using var doc = Model.WithBox();
        var camera = doc.Views.ActiveView!.ActiveViewport.CameraLocation;
        var corners = new[] { (-5, -5), (5, -5), (5, 5), (-5, 5), (-5, -5) }.Select(c => camera + new Vector3d(c.Item1, c.Item2, 0));
        Curve around = new PolylineCurve(corners);

        // The square sits around the active viewport's camera and is given with an empty view
        // name; the curve is refused whole rather than cut.
        var mask = MaskProjection.Project(doc, "", [around]);

        Assert.Empty(mask.Outlines);
        Assert.Equal(["One curve is partly behind the camera and was left out."], mask.Notes);
    }
}
