namespace Prilalor.Core.Display;

/// <summary>The sizes the canvas makes decisions from.</summary>
internal readonly record struct Box(double X, double Y, double W, double H)
{
    public double Right => X + W;
    public double Bottom => Y + H;
    /// <summary>
    /// Edges are inclusive, so a point on a shared edge counts for both boxes and Hit returns the
    /// lower index.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
}

/// <summary>
/// Where a panel's buttons sit and how they hit. ONE hit-test, used by both the click path
/// and the mouse-move hover that decides whether a press is live — they must agree, and
/// one geometry makes that true by construction.
/// </summary>
internal static class ActionLayout
{
    public const double ButtonHeight = 22;
    public const double Gap = 4;
    public const double Radius = 6;

    /// <summary>The floor for every label's zoom: below it the text spreads past its box.</summary>
    public const double MinTextZoom = 0.5;

    /// <summary>One button's footprint, one calibration: the strip's own.</summary>
    public const double MinStripWidth = 120;
    public const double StripHeight = 27;

    /// <summary>Equal cells, a gap between — a pair of actions sharing a panel splits it instead of stacking. Coordinates are ROUNDED: a fractional rect paints a seam down its side the moment the canvas is zoomed or panned, because Rhino draws the same logical rect differently at different scales once the edges land between pixels.</summary>
    public static IReadOnlyList<Box> Buttons(Box strip, int count)
    {
        var shapes = new List<Box>();
        if (count <= 0) return shapes;
        // The gaps are removed before dividing: a 250-wide strip with 2 buttons gives (250 - 4) /
        // 2 = 123 each.
        var w = (strip.W - Gap * (count - 1)) / count;
        for (var i = 0; i < count; i++)
            shapes.Add(new Box(Math.Round(strip.X + i * (w + Gap)), strip.Y, Math.Round(w), strip.H));
        return shapes;
    }

    /// <summary>Stacked action rows, count of them, each a button high, a gap between.</summary>
    public static IReadOnlyList<Box> Rows(Box area, int count)
    {
        var shapes = new List<Box>();
        for (var i = 0; i < count; i++)
            shapes.Add(new Box(area.X, area.Y + i * (ButtonHeight + Gap), area.W, ButtonHeight));
        return shapes;
    }

    /// <summary>What the action rows occupy from the panel's top, the gaps with them.</summary>
    public static double RowsHeight(int count) => count <= 0 ? 0 : count * ButtonHeight + (count - 1) * Gap;

    /// <summary>Which button a point is on, or -1.</summary>
    public static int Hit(IReadOnlyList<Box> buttons, double x, double y)
    {
        // The first matching button wins, which matters only where boxes touch at an edge.
        for (var i = 0; i < buttons.Count; i++)
            if (buttons[i].Contains(x, y)) return i;
        return -1;
    }
}
