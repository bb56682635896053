using System.Drawing;
using Prilalor.Grasshopper.Components;
using Prilalor.Core.Display;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Prilalor.Grasshopper.Display;

/// The /ls packet's thumbnail banding, drawn on the canvas: a single
/// column, each tile at the sheet's width, in volume order.
///
/// The grid shows at most sixteen cells; anything beyond that is named in
/// a caption instead of drawn.
internal sealed class LibraryAttributes : ImageAreaAttributes
{
    private const float GridWidth = 240f;
    private const float Gap = 3f;
    private const float CaptionHeight = 14f;

    private readonly LibraryComponent _owner;

    public LibraryAttributes(LibraryComponent owner) : base(owner) => _owner = owner;

    /// Every thumbnail on the sheets /ls remembers for this component, in
    /// volume order.
    private IReadOnlyList<string> Paths => _owner.ThumbnailPaths;

    /// <summary>
    /// Sixteen is the cell cap the class comment names; past it a caption row is added below the
    /// grid.
    /// </summary>
    private bool HasMore => Paths.Count > DisplayLayout.GridMaxImages;

    protected override SizeF AreaSize()
    {
        if (Paths.Count == 0)
        {
            // With no thumbnails the block keeps a fixed height of three 45-unit rows, so the
            // placeholder has room at the grid's width.
            return new SizeF(GridWidth, 45f * 3f);
        }

        double w = GridWidth;
        double aspect = CellAspect();

        // Height follows from count, width, square cells and gap; the caption row is added only
        // when there is overflow.
        double height = DisplayLayout.GridHeight(Paths.Count, w, aspect, Gap);
        return new SizeF((float)w, (float)height + (HasMore ? CaptionHeight : 0f));
    }

    /// Width over height of a cell: square.
    private static double CellAspect() => 1.0;

    private List<RectangleF> Cells()
    {
        // Draw and hit-test both place cells through this method, so a click lands on the tile
        // that was painted there.
        var boxes = DisplayLayout.Grid(Paths.Count, Area.Width, CellAspect(), Gap);
        return boxes
            .Select(b => new RectangleF(Area.X + (float)b.X, Area.Y + (float)b.Y, (float)b.W, (float)b.H))
            .ToList();
    }

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics)
    {
        // Below half zoom only backdrops and outlines draw; images, placeholders and the caption
        // are skipped.
        bool lod = canvas.Viewport.Zoom >= DisplayLayout.MinImageZoom;
        IReadOnlyList<string> paths = Paths;

        if (paths.Count == 0)
        {
            // Empty: the bare frame and a dark placeholder that says what
            // fills it.
            CanvasDraw.Backdrop(graphics, Area);
            if (lod)
            {
                CanvasDraw.Placeholder(graphics, Area, _owner.EmptyText);
            }

            CanvasDraw.Outline(graphics, Area);
            return;
        }

        List<RectangleF> cells = Cells();
        // Paths is indexed by cell position, so the grid must never yield more cells than there
        // are paths.
        for (int i = 0; i < cells.Count; i++)
        {
            // Only the newest sheet's thumbnail is the proposed result; the
            // rest are versions the volume already has, which carry no stage.
            RenderCell(graphics, paths[i], cells[i], lod, i == 0 ? _owner.Stage : null);
        }

        if (HasMore && lod)
        {
            var caption = new RectangleF(Area.X, Area.Bottom - CaptionHeight, Area.Width, CaptionHeight);
            // For example twenty paths give "+4 more not shown".
            CanvasDraw.Caption(graphics, caption, $"+{paths.Count - DisplayLayout.GridMaxImages} more not shown");
        }
    }

    private void RenderCell(
        Graphics g, string path, RectangleF cell, bool showImage, string badge)
    {
        CanvasDraw.Backdrop(g, cell);

        if (showImage)
        {
            // A null entry never reaches the image loader; it reads as unavailable and gets "No
            // preview".
            Shown shown = path is null
                ? Shown.Unavailable
                : CanvasDraw.Image(g, path, cell, Owner, ThumbnailCache.Probe(path));

            if (shown == Shown.Drawn)
            {
                // The stage badge goes over the proposed result.
                if (badge is not null)
                {
                    // Dimming first keeps the badge readable over the image.
                    CanvasDraw.Dim(g, cell);
                    CanvasDraw.Tag(g, cell, badge, running: false);
                }
            }
            else if (shown == Shown.Unavailable)
            {
                CanvasDraw.Placeholder(
                    g, cell, path is null ? "No preview" : "Double-click to open");
            }
        }

        CanvasDraw.Outline(g, cell);
    }

    /// The thumbnail under the canvas point, or -1. Hit-testing the same
    /// cells the draw used keeps the two honest with each other.
    private int IndexAt(PointF p)
    {
        if (!Area.Contains(p))
        {
            return -1;
        }

        List<RectangleF> cells = Cells();
        for (int i = 0; i < cells.Count; i++)
        {
            if (cells[i].Contains(p))
            {
                return i;
            }
        }

        return -1;
    }

    /// Double-click opens the thumbnail the cursor is over - and only that
    /// thumbnail. Elsewhere the default handling applies.
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        int i = IndexAt(e.CanvasLocation);
        // The hit index is checked against OpenPaths, a separate list from the drawn
        // ThumbnailPaths, so a cell past its end does nothing.
        IReadOnlyList<string> paths = _owner.OpenPaths;

        if (i >= 0 && i < paths.Count && paths[i] is { } path && File.Exists(path))
        {
            CanvasDraw.Open(path);
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDoubleClick(sender, e);
    }
}
