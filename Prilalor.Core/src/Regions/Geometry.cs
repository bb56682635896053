namespace Prilalor.Core.Regions;

/// <summary>
/// Polygon geometry in unit image space: clip to the image, measure,
/// deduplicate and simplify loops.
/// </summary>
internal static class Geometry
{
    /// <summary>Signed area of a closed loop.</summary>
    public static double SignedArea(IReadOnlyList<RegionPoint> loop)
    {
        // Shoelace formula. It is positive when points run counter-clockwise with y up; in image
        // space with y down, that is clockwise on screen. The unit square (0,0),(1,0),(1,1),(0,1)
        // gives +1.
        var area = 0.0;
        for (var i = 0; i < loop.Count; i++)
        {
            var a = loop[i];
            // The modulo closes the loop, so callers must not repeat the first point.
            var b = loop[(i + 1) % loop.Count];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }

    /// <summary>Where a loop, drawn anywhere, meets the image edges.</summary>
    public static List<RegionPoint> ClipToImage(IReadOnlyList<RegionPoint> loop) =>
        ClipEdge(
            ClipEdge(ClipEdge(ClipEdge(loop.ToList(),
                p => p.X >= 0, (a, b) => AtX(a, b, 0)),
                p => p.X <= 1, (a, b) => AtX(a, b, 1)),
                p => p.Y >= 0, (a, b) => AtY(a, b, 0)),
            p => p.Y <= 1, (a, b) => AtY(a, b, 1));

    /// <summary>
    /// One Sutherland-Hodgman pass against a single edge. A loop wholly outside comes back empty.
    /// </summary>
    private static List<RegionPoint> ClipEdge(List<RegionPoint> points, Func<RegionPoint, bool> inside, Func<RegionPoint, RegionPoint, RegionPoint> cross)
    {
        var output = new List<RegionPoint>();
        if (points.Count == 0) return output;
        // Starting from the last point makes the closing edge the first one tested.
        var previous = points[^1];
        foreach (var current in points)
        {
            var currentInside = inside(current);
            var previousInside = inside(previous);
            if (currentInside)
            {
                // A crossing is computed only when the two points lie on opposite sides, so the
                // divisor in AtX and AtY is never zero here.
                if (!previousInside) output.Add(cross(previous, current));
                output.Add(current);
            }
            else if (previousInside)
            {
                output.Add(cross(previous, current));
            }
            previous = current;
        }
        return output;
    }

    private static RegionPoint AtX(RegionPoint a, RegionPoint b, double x)
    {
        var t = (x - a.X) / (b.X - a.X);
        return new RegionPoint(x, a.Y + t * (b.Y - a.Y));
    }

    private static RegionPoint AtY(RegionPoint a, RegionPoint b, double y)
    {
        var t = (y - a.Y) / (b.Y - a.Y);
        return new RegionPoint(a.X + t * (b.X - a.X), y);
    }

    /// <summary>Drops points that repeat the one before, including a closing point that repeats the first.</summary>
    public static List<RegionPoint> Deduplicate(IReadOnlyList<RegionPoint> loop, double epsilon = 1e-9)
    {
        var list = new List<RegionPoint>();
        foreach (var p in loop)
            if (list.Count == 0 || Distance(list[^1], p) > epsilon)
                list.Add(p);
        // Count stays above one so a loop of identical points keeps one point.
        while (list.Count > 1 && Distance(list[^1], list[0]) <= epsilon)
            list.RemoveAt(list.Count - 1);
        return list;
    }

    /// <summary>
    /// Douglas-Peucker simplification of a closed loop; a loop of more than
    /// three points keeps at least three where it can.
    /// </summary>
    public static List<RegionPoint> Simplify(IReadOnlyList<RegionPoint> loop, double tolerance)
    {
        // Three or fewer points are already minimal and come back as a copy.
        if (loop.Count <= 3) return loop.ToList();
        // The first point and the point farthest from it are always kept.
        var farthest = 0;
        for (var i = 1; i < loop.Count; i++)
            if (Distance(loop[0], loop[i]) > Distance(loop[0], loop[farthest])) farthest = i;
        var keep = new bool[loop.Count];
        keep[0] = keep[farthest] = true;
        Mark(loop, 0, farthest, tolerance, keep);
        // The index runs up to Count, which Mark reads modulo Count as point 0. This closes the
        // loop.
        Mark(loop, farthest, loop.Count, tolerance, keep);

        // This happens when every point lies within tolerance of the chord between the two kept
        // points.
        if (keep.Count(k => k) < 3)
        {
            // Too few points for a polygon: add the one farthest from the
            // line between the two kept ones.
            var extra = -1;
            var extraDistance = -1.0;
            for (var i = 0; i < loop.Count; i++)
            {
                if (keep[i]) continue;
                var d = SegmentDistance(loop[i], loop[0], loop[farthest]);
                if (d > extraDistance) { extra = i; extraDistance = d; }
            }
            if (extra >= 0) keep[extra] = true;
        }
        return loop.Where((_, i) => keep[i]).ToList();
    }

    // Douglas-Peucker, recursion turned into a stack so a long hand drawn
    // loop cannot run out of it.
    private static void Mark(IReadOnlyList<RegionPoint> loop, int from, int to, double tolerance, bool[] keep)
    {
        var stack = new Stack<(int, int)>();
        stack.Push((from, to));
        while (stack.Count > 0)
        {
            var (a, b) = stack.Pop();
            // A span with no interior points has nothing to test.
            if (b - a < 2) continue;
            var pa = loop[a % loop.Count];
            var pb = loop[b % loop.Count];
            var worst = -1;
            var worstDistance = -1.0;
            for (var i = a + 1; i < b; i++)
            {
                var d = SegmentDistance(loop[i], pa, pb);
                if (d > worstDistance) { worst = i; worstDistance = d; }
            }
            // If every interior point is within tolerance, the span collapses to its two ends.
            if (worst < 0 || worstDistance <= tolerance) continue;
            keep[worst] = true;
            stack.Push((a, worst));
            stack.Push((worst, b));
        }
    }

    public static double Distance(RegionPoint a, RegionPoint b)
    {
        var dx = a.X - b.X;
        var dy = a.Y - b.Y;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    public static double SegmentDistance(RegionPoint p, RegionPoint a, RegionPoint b)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var lengthSquared = vx * vx + vy * vy;
        // Degenerate segment: the distance to a point is used instead.
        if (lengthSquared <= 0) return Distance(p, a);
        var t = ((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lengthSquared;
        // Clamping t measures distance to the segment, not to the infinite line.
        t = Math.Max(0, Math.Min(1, t));
        return Distance(p, new RegionPoint(a.X + t * vx, a.Y + t * vy));
    }
}
