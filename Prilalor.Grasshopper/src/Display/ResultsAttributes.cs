using System.Drawing;
using Prilalor.Core.Display;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Prilalor.Grasshopper.Display;

/// The render result's thumbnail banding, drawn on the canvas: a single
/// band at the result's own aspect when there is one, a grid when there
/// are several, the first tile badged with its stage.
///
/// This component resizes: a grid and a single image are different heights.
internal sealed class ResultsAttributes : ImageAreaAttributes
{
    private const float GridWidth = 240f;
    private const float Gap = 3f;
    private const float CaptionHeight = 14f;

    private readonly Prilalor.Grasshopper.Components.RenderPressComponent _owner;

    public ResultsAttributes(Prilalor.Grasshopper.Components.RenderPressComponent owner)
        : base(owner)
    {
        _owner = owner;
    }

    /// Every tile's file, in band order.
    private IReadOnlyList<string> Paths => _owner.ThumbnailPaths;

    /// <summary>
    /// One path or none is the single-image layout; the grid starts at two.
    /// </summary>
    private bool IsGrid => Paths.Count > 1;

    /// More renders than the grid shows.
    private bool HasMore => Paths.Count > DisplayLayout.GridMaxImages;

    protected override SizeF AreaSize()
    {
        if (!IsGrid)
        {
            // A single render at its own aspect.
            ImageInfo info = ThumbnailCache.Probe(Paths.FirstOrDefault());
            (double w, double h) = DisplayLayout.Thumbnail(info.Width, info.Height);
            return new SizeF((float)w, (float)h);
        }

        double width = GridWidth;

        // All tiles share one shape, so the height follows from the cell aspect.
        double height = DisplayLayout.GridHeight(Paths.Count, width, CellAspect(), Gap);
        return new SizeF((float)width, (float)height + (HasMore ? CaptionHeight : 0f));
    }

    /// Height over width of the first available result; without a sized
    /// render, 9:16.
    private double CellAspect()
    {
        // Skips null entries so a failed first render does not force the 9:16 fallback on the
        // whole grid.
        ImageInfo info = ThumbnailCache.Probe(Paths.FirstOrDefault(p => p is not null));
        return info.Width > 0 && info.Height > 0 ? (double)info.Height / info.Width : DisplayLayout.PlaceholderAspect;
    }

    /// Every drawn tile's rectangle, in paint/hit-test order.
    private List<RectangleF> Cells()
    {
        return DisplayLayout.Grid(Paths.Count, Area.Width, CellAspect(), Gap)
            .Select(b => new RectangleF(Area.X + (float)b.X, Area.Y + (float)b.Y, (float)b.W, (float)b.H))
            .ToList();
    }

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics)
    {
        if (!IsGrid)
        {
            // The single result always carries the badge, since it is the only tile.
            RenderCell(canvas, graphics, Paths.FirstOrDefault(), Area, badged: true);
            return;
        }

        List<RectangleF> cells = Cells();
        for (int i = 0; i < cells.Count; i++)
        {
            // Only the first tile is badged; the stage applies to the newest result.
            RenderCell(canvas, graphics, Paths[i], cells[i], badged: i == 0);
        }

        // The listing names what it is not showing.
        if (HasMore && canvas.Viewport.Zoom >= DisplayLayout.MinImageZoom)
        {
            var caption = new RectangleF(Area.X, Area.Bottom - CaptionHeight, Area.Width, CaptionHeight);
            CanvasDraw.Caption(graphics, caption, $"+{Paths.Count - DisplayLayout.GridMaxImages} more not shown");
        }
    }

    private void RenderCell(GH_Canvas canvas, Graphics g, string path, RectangleF cell, bool badged)
    {
        ImageInfo info = ThumbnailCache.Probe(path);
        ThumbnailLook look = DisplayLayout.Look(
            info.Exists, _owner.ThumbnailStale, _owner.ThumbnailStage, canvas.Viewport.Zoom);

        CanvasDraw.Backdrop(g, cell);

        Shown shown = look.ShowImage
            ? CanvasDraw.Image(g, path!, cell, Owner, info)
            : Shown.Unavailable;

        if (shown == Shown.Drawn)
        {
            if (look.Dim)
            {
                CanvasDraw.Dim(g, cell);
            }

            if (badged && look.Badge is { } badge)
            {
                CanvasDraw.Tag(g, cell, badge, running: false);
            }
        }
        else
        {
            // Nothing to draw. In a grid, a cell without any path says
            // "Failed"; a cell with a path but no bytes yet shows nothing,
            // rather than repeating the single result's guidance.
            string? text = look.Placeholder;
            // In a grid the single result's "No render yet" is replaced: a null path reads
            // "Failed", a present path shows nothing.
            if (text == "No render yet" && IsGrid)
            {
                text = path is null ? "Failed" : null;
            }

            // Unbadged tiles drop a placeholder that just repeats the stage, so the stage text
            // appears once, on the first tile.
            if (!badged && text == _owner.ThumbnailStage)
            {
                text = null;
            }

            // When nothing else is left for a tile that could not show, the hint to open it is
            // used, prefixed by the badge when Look gives one.
            if (text is null && shown == Shown.Unavailable)
            {
                text = look.Badge is { } badge
                    ? $"{badge} · double-click to open"
                    : "No preview · double-click to open";
            }

            if (text is not null)
            {
                CanvasDraw.Placeholder(g, cell, text);
            }
        }

        CanvasDraw.Outline(g, cell);
    }

    private string? PathAt(PointF p)
    {
        if (!Area.Contains(p))
        {
            return null;
        }

        if (!IsGrid)
        {
            // A single result's thumbnail is the whole block.
            return Paths.FirstOrDefault();
        }


        List<RectangleF> cells = Cells();
        for (int i = 0; i < cells.Count; i++)
        {
            if (cells[i].Contains(p))
            {
                return Paths[i];
            }
        }

        return null;
    }

    /// Double-click opens the tile under the cursor - and only that tile;
    /// elsewhere the default handling applies.
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        string? path = PathAt(e.CanvasLocation);
        // A path with no file on disk falls through to the default double-click handling.
        if (path is not null && File.Exists(path))
        {
            CanvasDraw.Open(path);
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDoubleClick(sender, e);
    }
}
