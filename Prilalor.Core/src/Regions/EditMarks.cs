using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilalor.Core.Regions;

/// <summary>An edit region being drawn: what the user has marked so far.</summary>
/// <remarks>
/// Dragged rectangles and painted strokes share the same marks and the same undo.
/// A single rectangle goes up as that box; anything else is rasterised onto a grid and traced back to outlines
/// (<see cref="MaskTrace"/>), which go up together as one region.
/// </remarks>
internal abstract record EditMark;

/// <summary>A dragged rectangle, as paired corners in image pixels.</summary>
internal sealed record BoxMark(double X0, double Y0, double X1, double Y1) : EditMark
{
    public double Left => Math.Min(X0, X1);
    public double Top => Math.Min(Y0, Y1);
    public double Right => Math.Max(X0, X1);
    public double Bottom => Math.Max(Y0, Y1);
}

/// <summary>A painted line, in image pixels, with the brush's own half-width.</summary>
internal sealed record StrokeMark(IReadOnlyList<RegionPoint> Points, double Radius) : EditMark;

/// <summary>The marks one edit is made of, in image pixels.</summary>
internal sealed class EditMarks
{
    private readonly List<EditMark> _marks = [];
    /// <summary>The number of grid cells along the image's long side when the marks are rasterised.</summary>
    public const int GridCells = 192;

    public EditMarks(int imageWidth, int imageHeight)
    {
        if (imageWidth <= 0 || imageHeight <= 0) throw new ArgumentException("The image has no size.");
        Width = imageWidth;
        Height = imageHeight;
    }

    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<EditMark> Marks => _marks;
    public bool IsEmpty => _marks.Count == 0;

    public void Add(EditMark mark)
    {
        // A stroke with no points marks nothing and would only add a step to undo.
        if (mark is StrokeMark { Points.Count: 0 }) return;
        // Boxes under a pixel on either side come from clicks rather than drags, so they are
        // dropped.
        if (mark is BoxMark b && (b.Right - b.Left < 1 || b.Bottom - b.Top < 1)) return;
        _marks.Add(mark);
    }

    public void Undo()
    {
        if (_marks.Count == 0) return;
        _marks.RemoveAt(_marks.Count - 1);
    }

    public void Clear() => _marks.Clear();

    public RegionBuild ToRegion()
    {
        if (_marks.Count == 0)
            return new RegionBuild(null, Array.Empty<string>(), "Mark the area first: paint over it, or drag a rectangle.");
        // A lone box goes up exactly as drawn, in 0–1 fractions of the image, with no grid
        // rounding.
        if (_marks.Count == 1 && _marks[0] is BoxMark box)
        {
            try { return new RegionBuild(Region.FromBox(box.Left / Width, box.Top / Height, (box.Right - box.Left) / Width, (box.Bottom - box.Top) / Height), Array.Empty<string>(), null); }
            catch (ArgumentException ex) { return new RegionBuild(null, Array.Empty<string>(), ex.Message); }
        }

        var mask = Rasterize(out var cell);
        // Grid corners are scaled to 0–1 fractions of the image. A traced line left with fewer
        // than three points cannot enclose an area, so it is dropped.
        var outlines = MaskTrace.Outlines(mask)
            .Select(l => Geometry.Simplify(l.Select(p => new RegionPoint(p.X * cell / Width, p.Y * cell / Height)).ToList(), 0.0026041666666666665))
            .Where(l => l.Count >= 3)
            .Select(l => (IReadOnlyList<RegionPoint>)l)
            .ToList();
        // Marks that lie wholly off the image leave the grid empty, so nothing is traced.
        if (outlines.Count == 0) return new RegionBuild(null, Array.Empty<string>(), "The marked area is outside the image.");
        return RegionBuilder.Build(outlines) with { Notes = Array.Empty<string>() };
    }

    internal bool[,] Rasterize(out double cell)
    {
        // The long side is GridCells cells, and the cells are square in image pixels.
        cell = Math.Max(Width, Height) / (double)GridCells;
        int cols = Math.Max(1, (int)Math.Ceiling(Width / cell));
        int rows = Math.Max(1, (int)Math.Ceiling(Height / cell));
        var grid = new bool[cols, rows];
        foreach (var m in _marks)
        {
            switch (m)
            {
                case BoxMark b:
                    Fill(grid, cell, b.Left, b.Top, b.Right, b.Bottom, (x, y) => true);
                    break;
                case StrokeMark s:
                    // The brush is at least three quarters of a cell wide, so a thin stroke still
                    // covers the cells it crosses.
                    double r = Math.Max(s.Radius, cell * 0.75);
                    for (int i = 0; i < s.Points.Count; i++)
                    {
                        var a = s.Points[i];
                        // The last point pairs with itself, so a one-point stroke paints a dot and
                        // every segment is filled.
                        var c = s.Points[Math.Min(i + 1, s.Points.Count - 1)];
                        Fill(grid, cell, Math.Min(a.X, c.X) - r, Math.Min(a.Y, c.Y) - r, Math.Max(a.X, c.X) + r, Math.Max(a.Y, c.Y) + r,
                            (x, y) => Geometry.SegmentDistance(new RegionPoint(x, y), a, c) <= r);
                    }
                    break;
            }
        }
        return grid;
    }

    private static void Fill(bool[,] grid, double cell, double left, double top, double right, double bottom, Func<double, double, bool> inside)
    {
        int cols = grid.GetLength(0), rows = grid.GetLength(1);
        // The −0.5 turns the edge into a cell index measured from cell centres. The range is
        // clamped to the grid, so marks off the image are cut off at its edge.
        int x0 = Math.Max(0, (int)Math.Floor(left / cell - 0.5)), x1 = Math.Min(cols - 1, (int)Math.Ceiling(right / cell - 0.5));
        int y0 = Math.Max(0, (int)Math.Floor(top / cell - 0.5)), y1 = Math.Min(rows - 1, (int)Math.Ceiling(bottom / cell - 0.5));
        for (int col = x0; col <= x1; col++)
            for (int row = y0; row <= y1; row++)
            {
                // A cell already set by an earlier mark skips the distance test.
                if (grid[col, row]) continue;
                double cx = (col + 0.5) * cell, cy = (row + 0.5) * cell;
                // A cell counts only when its centre lies inside the bounds and passes the shape
                // test.
                if (cx < left || cx > right || cy < top || cy > bottom) continue;
                if (inside(cx, cy)) grid[col, row] = true;
            }
    }
}
