namespace Prilalor.Core.Regions;

/// <summary>
/// Where a grid of filled unit cells meets empty space: the outline of a mask,
/// in cell units.
/// </summary>
internal static class MaskTrace
{
    /// <summary>The outlines of the filled cells, outer boundaries only.</summary>
    public static List<List<RegionPoint>> Outlines(bool[,] grid)
    {
        var gx = grid.GetLength(0);
        var gy = grid.GetLength(1);
        var edges = new Dictionary<(int, int), List<(int, int)>>();
        bool Filled(int x, int y) => x >= 0 && y >= 0 && x < gx && y < gy && grid[x, y];
        void Edge(int ax, int ay, int bx, int by)
        {
            if (!edges.TryGetValue((ax, ay), out var outs)) edges[(ax, ay)] = outs = new List<(int, int)>(2);
            outs.Add((bx, by));
        }
        // Every cell edge with filled on one side and empty on the other,
        // directed so the filled side is always on the right.
        for (var x = 0; x < gx; x++)
            for (var y = 0; y < gy; y++)
            {
                if (!grid[x, y]) continue;
                // The y axis grows downward. Walking the top edge left to right keeps the cell on
                // the right, so outer loops come out with positive SignedArea.
                if (!Filled(x, y - 1)) Edge(x, y, x + 1, y);
                if (!Filled(x + 1, y)) Edge(x + 1, y, x + 1, y + 1);
                if (!Filled(x, y + 1)) Edge(x + 1, y + 1, x, y + 1);
                if (!Filled(x - 1, y)) Edge(x, y + 1, x, y);
            }
        var loops = new List<List<RegionPoint>>();
        while (edges.Count > 0)
        {
            // Each pass consumes one loop's edges, so the outer loop always ends.
            var start = edges.Keys.First();
            var loop = new List<(int, int)> { start };
            var at = start;
            var from = start;
            while (true)
            {
                var next = Take(edges, at, from);
                // Null means a dead end, which should not happen on a closed cell boundary.
                // Reaching start again closes the loop.
                if (next is null || next == start) break;
                from = at;
                at = next.Value;
                loop.Add(at);
            }
            var corners = Corners(loop);
            // Outer boundaries come out with positive area; holes come out
            // negative and are left out.
            if (corners.Count >= 3 && Geometry.SignedArea(corners) > 0) loops.Add(corners);
        }
        return loops;
    }

    // Follows the turn that keeps the shape on the right, so a barely
    // touching corner (two cells, one corner) cannot weld two shapes.
    private static (int, int)? Take(Dictionary<(int, int), List<(int, int)>> edges, (int, int) at, (int, int) from)
    {
        if (!edges.TryGetValue(at, out var outs) || outs.Count == 0) return null;
        int index;
        // Two outgoing edges at one vertex happen only where two cells touch at a single corner.
        if (outs.Count == 1) index = 0;
        else
        {
            var din = (at.Item1 - from.Item1, at.Item2 - from.Item2);
            index = 0;
            for (var i = 0; i < outs.Count; i++)
                if ((outs[i].Item1 - at.Item1, outs[i].Item2 - at.Item2) is var dout && dout == (-din.Item2, din.Item1))
                {
                    index = i;
                    break;
                }
        }
        var next = outs[index];
        outs.RemoveAt(index);
        // Emptied vertices are removed so the outer while loop can end.
        if (outs.Count == 0) edges.Remove(at);
        return next;
    }

    private static List<RegionPoint> Corners(List<(int, int)> loop)
    {
        var corners = new List<RegionPoint>();
        for (var i = 0; i < loop.Count; i++)
        {
            var prev = loop[(i + loop.Count - 1) % loop.Count];
            var cur = loop[i];
            var next = loop[(i + 1) % loop.Count];
            var cross = (cur.Item1 - prev.Item1) * (next.Item2 - cur.Item2) - (cur.Item2 - prev.Item2) * (next.Item1 - cur.Item1);
            // Only vertices where the direction changes are kept, so straight runs of cell edges
            // become one side.
            if (cross != 0) corners.Add(new RegionPoint(cur.Item1, cur.Item2));
        }
        return corners;
    }
}
