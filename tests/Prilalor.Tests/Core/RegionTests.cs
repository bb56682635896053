using Prilalor.Core.Regions;
using Xunit;

namespace Prilalor.Tests.Core;

public class RegionTests
{
    static IReadOnlyList<RegionPoint> Loop(params double[] xy) =>
        Enumerable.Range(0, xy.Length / 2).Select(i => new RegionPoint(xy[2 * i], xy[2 * i + 1])).ToList();

    [Fact]
    public void DrawnCurvesBecomeOneRegionToSend()
    {
        // As the Mask component builds it from curves projected into the view.
        var box = RegionBuilder.Build([Loop(0.1, 0.1, 0.1, 0.4, 0.5, 0.4, 0.5, 0.1)]);
        Assert.Empty(box.Notes);
        Assert.Equal("""{"box":{"x":0.1,"y":0.1,"width":0.4,"height":0.3}}""", box.Region!.ToJson());

        var two = RegionBuilder.Build([Loop(0.1, 0.1, 0.3, 0.1, 0.2, 0.3), Loop(0.6, 0.6, 0.9, 0.6, 0.9, 0.9), Loop(2, 2, 3, 2, 3, 3)]);
        Assert.Equal(["One curve is outside the view and was left out.", "2 curves are sent as one area."], two.Notes);
        Assert.Equal(3 + 3 + 2, two.Region!.Polygon!.Count);
        Assert.Equal(0.02 + 0.045, two.Region.Area, 9);

        // The goo stores the region as JSON and reads it back.
        Assert.Equal(two.Region.Key, Region.FromJson(two.Region.ToJson())!.Key);
        Assert.Equal(box.Region.Key, Region.FromJson("""{"region":""" + box.Region.ToJson() + "}")!.Key);
    }

    [Fact]
    public void CurvesThatCannotMakeARegionSayWhy()
    {
        Assert.Contains("Draw closed curves", RegionBuilder.Build([]).Problem);
        var none = RegionBuilder.Build([Loop(2, 2, 3, 2, 3, 3), Loop(0.1, 0.1, 0.2, 0.2, 0.3, 0.3)]);
        Assert.Null(none.Region);
        Assert.Equal("None of the curves covers part of the view.", none.Problem);
        Assert.Equal(2, none.Notes.Count);

        // A square half outside the view is clipped to its visible quarter.
        Assert.Equal(new RegionBox(0, 0, 0.5, 0.5), RegionBuilder.Build([Loop(-0.5, -0.5, 0.5, -0.5, 0.5, 0.5, -0.5, 0.5)]).Region!.Box);

        // A hand-drawn circle of 200 points is simplified to prilalor's budget, and says by how much.
        var circle = Enumerable.Range(0, 200).Select(i => new RegionPoint(0.5 + 0.4 * Math.Cos(i * Math.PI / 100), 0.5 + 0.4 * Math.Sin(i * Math.PI / 100))).ToList();
        var fitted = RegionBuilder.Build([circle]);
        Assert.InRange(fitted.Region!.Polygon!.Count, 3, Region.MaxPoints);
        Assert.StartsWith("Simplified to prilalor's 64 points", Assert.Single(fitted.Notes));

        // JSON that is not exactly one box or one polygon inside the image is not a region.
        Assert.Null(Region.FromJson("""{"box":{"x":0,"y":0,"width":0.5,"height":0.5},"polygon":[[0,0],[1,0],[1,1]]}"""));
        Assert.Null(Region.FromJson("""{"box":{"x":2,"y":2,"width":0.5,"height":0.5}}"""));
        Assert.Null(Region.FromJson("""{"polygon":[[0,0],[1,1],[0.5,0.5]]}"""));
        Assert.Null(Region.FromJson("""{"polygon":[[0,0],[1,"a"],[0,1]]}"""));
        Assert.Null(Region.FromJson("box"));
    }

    [Fact]
    public void MarksOnTheViewerAreTracedIntoARegion()
    {
        // As the large viewer collects dragged boxes and painted strokes on a 200 × 100 image.
        var marks = new EditMarks(200, 100);
        Assert.Contains("Mark the area first", marks.ToRegion().Problem);
        marks.Add(new BoxMark(50, 40, 0, 0));
        marks.Add(new BoxMark(10, 10, 10.5, 60)); // a click, not a drag
        Assert.Single(marks.Marks);
        Assert.Equal(new RegionBox(0, 0, 0.25, 0.4), marks.ToRegion().Region!.Box);

        marks.Add(new StrokeMark([new RegionPoint(100, 80), new RegionPoint(180, 80)], 5));
        var traced = marks.ToRegion();
        Assert.NotNull(traced.Region!.Polygon);
        // The box and the stroke's band, within a cell or so of what was painted.
        Assert.InRange(traced.Region.Area, 0.1 + 0.04, 0.1 + 0.06);

        marks.Undo();
        Assert.NotNull(marks.ToRegion().Region!.Box);
        marks.Clear();
        marks.Add(new StrokeMark([new RegionPoint(300, 300)], 2));
        Assert.Equal("The marked area is outside the image.", marks.ToRegion().Problem);
    }

    [Fact]
    public void MaskTracingKeepsOuterEdgesAndSeparatesCornerTouches()
    {
        // A ring (its hole is filled in: outer boundaries only) and, apart, two cells meeting at one corner.
        var grid = new bool[8, 4];
        for (var x = 0; x < 3; x++)
            for (var y = 0; y < 3; y++)
                grid[x, y] = !(x == 1 && y == 1);
        grid[5, 0] = grid[6, 1] = true;

        var loops = MaskTrace.Outlines(grid);
        Assert.Equal(3, loops.Count);
        Assert.All(loops, l => Assert.True(Geometry.SignedArea(l) > 0));
        Assert.Equal([9.0, 1.0, 1.0], loops.Select(l => Geometry.SignedArea(l)).OrderByDescending(a => a));
        Assert.All(loops, l => Assert.Equal(4, l.Count));
    }
}
