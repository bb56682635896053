namespace Prilalor.Core.Regions;

/// <summary>
/// The region to send, the notes on what was changed on the way, or the problem that kept a region from being
/// built.
/// </summary>
internal sealed record RegionBuild(Region? Region, IReadOnlyList<string> Notes, string? Problem);

/// <summary>
/// Turns drawn curves into one region within prilalor's 64-point outline budget. Curves that vanish
/// are counted in the notes, never raised as errors.
/// </summary>
internal static class RegionBuilder
{
    public const int MaxOutlines = 13;

    /// <summary>
    /// Tolerance for a zero area or a level edge. Below it an outline counts as edge-on, or a side
    /// counts as straight.
    /// </summary>
    private const double Upright = 1e-6;

    public static RegionBuild Build(IReadOnlyList<IReadOnlyList<RegionPoint>> outlines)
    {
        List<string> notes = [];
        List<List<RegionPoint>> loops = [];

        int outside = 0, edgeOn = 0;
        foreach (IReadOnlyList<RegionPoint> outline in outlines)
        {
            // Deduplicating before clipping removes repeated points, and deduplicating after
            // removes the ones clipping creates on the image border. Fewer than three points after
            // that means the curve lay outside the view.
            List<RegionPoint> drawn = Geometry.Deduplicate(Geometry.ClipToImage(Geometry.Deduplicate(outline, 1e-9)), 1e-9);
            if (drawn.Count < 3)
            {
                outside++;
                continue;
            }

            double area = Geometry.SignedArea(drawn);
            if (Math.Abs(area) < Upright)
            {
                edgeOn++;
                continue;
            }

            // prilalor wants counter-clockwise with y down, where that is the positive sign, so an outline with a
            // negative area is reversed.
            if (area < 0)
            {
                drawn.Reverse();
            }

            loops.Add(drawn);
        }

        if (outside > 0)
        {
            notes.Add(outside == 1
                ? "One curve is outside the view and was left out."
                : $"{outside} curves are outside the view and were left out.");
        }

        if (edgeOn > 0)
        {
            notes.Add(edgeOn == 1
                ? "One curve covers no area in the view (seen edge-on, or too small) and was left out."
                : $"{edgeOn} curves cover no area in the view and were left out.");
        }

        if (loops.Count == 0)
        {
            string problem = outlines.Count == 0
                ? NextStep.Say("Draw closed curves around the area and set them in Curves.")
                : "None of the curves covers part of the view.";
            return new RegionBuild(null, notes, problem);
        }

        if (loops.Count > MaxOutlines)
        {
            int left = loops.Count - MaxOutlines;
            // Loops are already counter-clockwise here, so the signed area is positive and orders
            // them by size.
            loops = loops.OrderByDescending(l => Geometry.SignedArea(l)).Take(MaxOutlines).ToList();
            notes.Add(
                $"prilalor takes one outline of 64 points: the {MaxOutlines} largest curves are kept, the {left} smallest left out.");
        }

        // The tolerance comes back as 0 when nothing had to be simplified, so the note is added
        // only when points were dropped.
        List<List<RegionPoint>> fitted = FitBudget(loops, out double tolerance);
        if (tolerance > 0)
        {
            notes.Add(
                $"Simplified to prilalor's 64 points: the outline is off the curves by at most {Percent(tolerance)} of the image.");
        }

        if (fitted.Count == 1)
        {
            // A single rectangle is sent as a box; any other outline goes as a polygon.
            Region? box = AsBox(fitted[0]);
            if (box is not null)
            {
                return new RegionBuild(box, notes, null);
            }
        }

        // A single loop that is not a rectangle falls through to the polygon path with no note.
        if (fitted.Count > 1)
        {
            notes.Add($"{fitted.Count} curves are sent as one area.");
        }

        try
        {
            return new RegionBuild(Region.FromPolygon(Join(fitted)), notes, null);
        }
        catch (ArgumentException error)
        {
            // The local checks passed and the polygon was still refused; its own message is the problem.
            return new RegionBuild(null, notes, error.Message);
        }
    }

    /// <summary>
    /// Simplifies every outline by the largest tolerance for which the whole fits the point budget, found by
    /// search.
    /// </summary>
    internal static List<List<RegionPoint>> FitBudget(IReadOnlyList<List<RegionPoint>> loops, out double tolerance)
    {
        // The tolerance is measured as a fraction of the image, as Percent shows. 1e-9 removes
        // only points that are practically redundant.
        List<List<RegionPoint>> SimplifyAll(double fraction) => [.. loops.Select(l => Geometry.Simplify(l, fraction))];

        tolerance = 0;

        // Whatever costs no more than the budget is sent as it is. Only a request that needs reducing is fitted.
        List<List<RegionPoint>> exact = SimplifyAll(1e-9);
        if (Cost(exact) <= Region.MaxPoints)
        {
            return exact;
        }

        // The search keeps a fitting result at high. If even 1.5 does not fit, best stays the 1.5
        // result and may exceed the budget.
        double low = 0;
        double high = 1.5;
        List<List<RegionPoint>> best = SimplifyAll(high);

        // Forty-eight halvings narrow the range far below anything in the drawing.
        for (int step = 0; step < 48; step++)
        {
            double mid = (low + high) / 2;
            List<List<RegionPoint>> attempt = SimplifyAll(mid);
            if (Cost(attempt) <= Region.MaxPoints)
            {
                best = attempt;
                high = mid;
            }
            else
            {
                low = mid;
            }
        }

        tolerance = high;
        return best;
    }

    /// <summary>
    /// Each loop after the first adds two points in Join: the gateway and the repeated entry
    /// vertex. For example, loops of 20, 15 and 10 points cost 45 + 4 = 49.
    /// </summary>
    internal static int Cost(IReadOnlyList<IReadOnlyList<RegionPoint>> loops) =>
        loops.Sum(l => l.Count) + (2 * Math.Max(0, loops.Count - 1));

    /// <summary>
    /// Joins the outlines into the one that prilalor is given. The edge to each further outline begins at its
    /// vertex nearest to the first outline's first point, and the cost is the two points each join adds.
    /// </summary>
    internal static List<RegionPoint> Join(IReadOnlyList<IReadOnlyList<RegionPoint>> loops)
    {
        IReadOnlyList<RegionPoint> first = loops[0];
        RegionPoint gateway = first[0];
        List<RegionPoint> joined = new(first);

        for (int i = 1; i < loops.Count; i++)
        {
            IReadOnlyList<RegionPoint> loop = loops[i];
            int near = 0;
            for (int p = 1; p < loop.Count; p++)
            {
                if (Geometry.Distance(loop[p], gateway) < Geometry.Distance(loop[near], gateway))
                {
                    near = p;
                }
            }

            // Each further loop is entered from the gateway, walked fully from its nearest vertex,
            // closed on that vertex again, and then the outline returns to the gateway. That is
            // how separate loops form one outline.
            joined.Add(gateway);
            for (int p = 0; p < loop.Count; p++)
            {
                joined.Add(loop[(near + p) % loop.Count]);
            }
            joined.Add(loop[near]);
        }

        return joined;
    }

    /// <summary>
    /// A four-point outline that is an axis-aligned rectangle becomes a box, in whichever order and with either
    /// winding it was drawn.
    /// </summary>
    internal static Region? AsBox(IReadOnlyList<RegionPoint> loop)
    {
        if (loop.Count != 4)
        {
            return null;
        }

        for (int i = 0; i < 4; i++)
        {
            RegionPoint p = loop[i];
            RegionPoint next = loop[(i + 1) % 4];
            // When both coordinates change along a side, that side is diagonal and the shape is
            // not a box.
            if (Math.Abs(p.X - next.X) > Upright && Math.Abs(p.Y - next.Y) > Upright)
            {
                return null;
            }
        }

        double left = loop.Min(p => p.X), right = loop.Max(p => p.X);
        double top = loop.Min(p => p.Y), bottom = loop.Max(p => p.Y);
        // With four axis-aligned sides the shape can still cross itself. Its area must match the
        // bounding rectangle's area.
        if (Math.Abs(Math.Abs(Geometry.SignedArea(loop)) - ((right - left) * (bottom - top))) > 1e-9)
        {
            return null;
        }

        try
        {
            return Region.FromBox(left, top, right - left, bottom - top);
        }
        catch (ArgumentException)
        {
            // A box FromBox refuses is left to the polygon path.
            return null;
        }
    }

    private static string Percent(double fraction)
    {
        double value = fraction * 100;
        // The value shows one decimal below 10 % and none above. For example, 0.0234 gives "2.3 %"
        // and 0.153 gives "15 %".
        return value >= 0.1
            ? value.ToString(value < 10 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture) + " %"
            : "under 0.1 %";
    }
}
