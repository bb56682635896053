namespace Prilalor.Core.Examples;

/// <summary>A box on the canvas, in canvas units from its top-left corner.</summary>
internal readonly record struct CanvasBox(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    public bool Overlaps(CanvasBox other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;

    /// <summary>The smallest box around all of them; an empty box at the origin for none.</summary>
    public static CanvasBox Union(IEnumerable<CanvasBox> boxes)
    {
        var all = boxes.ToList();
        if (all.Count == 0) return new CanvasBox(0, 0, 0, 0);
        double left = all.Min(b => b.X), top = all.Min(b => b.Y);
        return new CanvasBox(left, top, all.Max(b => b.Right) - left, all.Max(b => b.Bottom) - top);
    }
}

/// <summary>
/// Where an example's nodes go: bands from top to bottom (title, account, body), each shared group
/// of the account band on a row of its own, columns from left to right within a row, and the nodes
/// of one column stacked in the order the example lists them.
/// </summary>
internal static class ExampleLayout
{
    /// <summary>Between columns, room for the wires.</summary>
    public const double ColumnGap = 70;
    public const double RowGap = 24;
    public const double StackGap = 16;

    /// <summary>A node's size when the canvas cannot measure it: what the example gives, else one typical of its kind, with its reserve below.</summary>
    public static (double W, double H) Estimate(ExampleNode node)
    {
        var (w, h) = node.Kind switch
        {
            ExampleNodeKind.Slider => (200d, 20d),
            ExampleNodeKind.Button => (60d, 22d),
            ExampleNodeKind.Recorder => (120d, 100d),
            ExampleNodeKind.Panel or ExampleNodeKind.Note => (200d, 24d),
            _ => (160d, 120d),
        };
        return (node.Width > 0 ? node.Width : w, (node.Height > 0 ? node.Height : h) + node.Reserve);
    }

    /// <summary>A measured size, grown to the size the example gives, with the node's reserve below.</summary>
    public static (double W, double H) AtLeast(ExampleNode node, double width, double height) =>
        (Math.Max(width, node.Width), Math.Max(height, node.Height) + node.Reserve);

    /// <summary>Every node's box, by id, laid out from the origin.</summary>
    public static IReadOnlyDictionary<string, CanvasBox> Place(ExampleDefinition example, Func<ExampleNode, (double W, double H)> size)
    {
        var boxes = new Dictionary<string, CanvasBox>(StringComparer.Ordinal);
        double top = 0;
        // One row per band, and in the account band one per shared group.
        foreach (var row in example.Nodes.GroupBy(n => (n.Band, n.Shared)).OrderBy(g => g.Key.Band).ThenBy(g => g.Key.Shared))
        {
            double left = 0, height = 0;
            foreach (var column in row.GroupBy(n => n.Column).OrderBy(c => c.Key))
            {
                double y = top, width = 0;
                foreach (var node in column)
                {
                    var (w, h) = size(node);
                    boxes[node.Id] = new CanvasBox(left + node.LeftMargin, y, w, h);
                    width = Math.Max(width, node.LeftMargin + w);
                    y += h + StackGap;
                }
                height = Math.Max(height, y - StackGap - top);
                left += width + ColumnGap;
            }
            top += height + RowGap;
        }
        return boxes;
    }

    /// <summary>
    /// The top-left corner for a box of <paramref name="size"/>: a column gap right of
    /// <paramref name="anchor"/>, moved down past whatever already stands there.
    /// </summary>
    public static (double Left, double Top) FreeSpot(CanvasBox anchor, (double W, double H) size, List<CanvasBox> placed)
    {
        var spot = new CanvasBox(anchor.Right + ColumnGap, anchor.Y, size.W, size.H);
        // Each step moves below one box in the way, so this ends after at most one step per box.
        for (var step = 0; step <= placed.Count; step++)
        {
            var inTheWay = placed.Where(b => b.Overlaps(spot)).ToList();
            if (inTheWay.Count == 0) break;
            spot = spot with { Y = inTheWay.Max(b => b.Bottom) + RowGap };
        }
        return (spot.X, spot.Y);
    }
}
