using System.Drawing;
using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Grasshopper.Components;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Prilalor.Grasshopper.Display;

/// sail_reference's thumbnail banding, drawn on the canvas: one reference is
/// one image at its own aspect; several are a grid, each tile badged with
/// its role.
///
/// Like the render result, this component resizes - a grid and a single
/// image are different heights. Width is one fixed size for the grid;
/// height is what moves.
internal sealed class ReferenceAttributes : ImageAreaAttributes
{
    private const float Gap = 3f;
    private const float CaptionHeight = 14f;

    private readonly ReferenceComponent _owner;

    public ReferenceAttributes(ReferenceComponent owner) : base(owner) => _owner = owner;

    /// More references than the grid shows: the listing names the overflow.
    private bool HasMore => _owner.Shown.Count > DisplayLayout.GridMaxImages;

    protected override SizeF AreaSize()
    {
        IReadOnlyList<ReferenceImage> shown = _owner.Shown;

        // Zero or one reference sizes as a single image at its own aspect; zero probes default
        // info and gets the fallback shape.
        if (shown.Count <= 1)
        {
            ImageInfo info = shown.Count == 1
                ? ThumbnailCache.Probe(shown[0].Image.Path)
                : default;
            (double w, double h) = DisplayLayout.Thumbnail(info.Width, info.Height);
            return new SizeF((float)w, (float)h);
        }

        // The grid uses a narrower fixed width than the render result's grid.
        double width = 160d;
        double height = DisplayLayout.GridHeight(shown.Count, width, CellAspect(), Gap);
        return new SizeF((float)width, (float)height + (HasMore ? CaptionHeight : 0f));
    }

    /// Height over width of the first reference image. Without a readable
    /// size: 9:16.
    private double CellAspect()
    {
        // Reads Shown[0], so it is only called with at least one reference; all tiles take the
        // first image's shape.
        ImageInfo info = ThumbnailCache.Probe(_owner.Shown[0].Image.Path);
        // For example a 1600 by 900 image gives 0.5625, the same as the 9:16 fallback.
        return info.Width > 0 && info.Height > 0 ? (double)info.Height / info.Width : DisplayLayout.PlaceholderAspect;
    }

    /// Every drawn tile's rectangle, in paint order - the same placement the
    /// draw and the hit-test both read.
    private List<RectangleF> Cells()
    {
        var cells = new List<RectangleF>();
        IReadOnlyList<ReferenceImage> shown = _owner.Shown;

        if (shown.Count == 1)
        {
            // A single reference fills the whole area, matching the single-image size above.
            cells.Add(Area);
            return cells;
        }

        foreach (Box box in DisplayLayout.Grid(shown.Count, Area.Width, CellAspect(), Gap))
        {
            cells.Add(new RectangleF(Area.X + (float)box.X, Area.Y + (float)box.Y, (float)box.W, (float)box.H));
        }

        return cells;
    }

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics)
    {
        bool lod = canvas.Viewport.Zoom >= DisplayLayout.MinImageZoom;
        IReadOnlyList<ReferenceImage> shown = _owner.Shown;

        if (shown.Count == 0)
        {
            // Empty: the bare frame and a dark placeholder that says what fills
            // it. Below the level of detail only the frame outline draws.
            CanvasDraw.Backdrop(graphics, Area);

            if (lod)
            {
                CanvasDraw.Placeholder(graphics, Area, _owner.EmptyText);
            }

            CanvasDraw.Outline(graphics, Area);
            return;
        }

        List<RectangleF> cells = Cells();
        for (int i = 0; i < cells.Count; i++)
        {
            RectangleF cell = cells[i];
            string path = shown[i].Image.Path;
            CanvasDraw.Backdrop(graphics, cell);

            // At low zoom nothing of the thumbnail is legible - only the frame
            // outline shows.
            if (lod)
            {
                if (CanvasDraw.Image(graphics, path, cell, Owner, ThumbnailCache.Probe(path)) == Shown.Unavailable)
                {
                    CanvasDraw.Placeholder(graphics, cell, "No preview");
                }

                // Each tile carries its role.
                CanvasDraw.Tag(graphics, cell, shown[i].Role, running: false);
            }

            CanvasDraw.Outline(graphics, cell);
        }

        if (HasMore && lod)
        {
            var caption = new RectangleF(Area.X, Area.Bottom - CaptionHeight, Area.Width, CaptionHeight);
            CanvasDraw.Caption(graphics, caption, $"+{shown.Count - DisplayLayout.GridMaxImages} more not shown");
        }
    }

    /// Double-click opens the tile under the cursor; elsewhere the default
    /// handling applies.
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        List<RectangleF> cells = _owner.Shown.Count == 0 ? new List<RectangleF>() : Cells();
        IReadOnlyList<ReferenceImage> shown = _owner.Shown;
        // Bounding by both lists guards against the cell and reference counts differing.
        for (int i = 0; i < cells.Count && i < shown.Count; i++)
        {
            if (cells[i].Contains(e.CanvasLocation))
            {
                // Unlike the other blocks, this opens without checking that the file exists.
                CanvasDraw.Open(shown[i].Image.Path);
                return GH_ObjectResponse.Handled;
            }
        }

        return base.RespondToMouseDoubleClick(sender, e);
    }
}
