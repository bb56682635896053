using System.Drawing;
using System.Drawing.Drawing2D;
using Prilalor.Core.Display;
using Prilalor.Core.Regions;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Prilalor.Grasshopper.Display;

/// The mask picker's preview on the canvas: the painted mask image with its
/// region outline drawn over it on the same block.
///
/// The drawing pass reads `MaskImage`, `MaskOutline` and `MaskView` and
/// changes none of them.
internal sealed class MaskAttributes : ImageAreaAttributes
{
    /// <summary>
    /// Both colours share one blue; only alpha differs, so the fill stays see-through under a
    /// stronger edge.
    /// </summary>
    private static readonly Color Fill = Color.FromArgb(110, 29, 78, 216);
    private static readonly Color Edge = Color.FromArgb(240, 29, 78, 216);

    private readonly IMaskPreview _preview;

    public MaskAttributes(IGH_Component owner, IMaskPreview preview) : base(owner)
    {
        _preview = preview;
    }

    /// The view's shape: from the file when one is on disk (its own
    /// pixels), else the view's own size.
    private (int, int) Shape()
    {
        // A readable file size wins so the block matches the picture; a missing or zero-sized file
        // falls back to MaskView.
        ImageInfo info = ThumbnailCache.Probe(_preview.MaskImage);
        if (info.Exists && info.Width > 0 && info.Height > 0)
        {
            return (info.Width, info.Height);
        }

        return _preview.MaskView;
    }

    protected override SizeF AreaSize()
    {
        (int w, int h) = Shape();
        (double dw, double dh) = DisplayLayout.Thumbnail(w, h);
        return new SizeF((float)dw, (float)dh);
    }

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics)
    {
        RectangleF frame = Area;
        CanvasDraw.Backdrop(graphics, frame);

        // At low zoom only the backdrop and outline draw; the outline is not computed.
        if (canvas.Viewport.Zoom < DisplayLayout.MinImageZoom)
        {
            CanvasDraw.Outline(graphics, frame);
            return;
        }

        (int w, int h) = Shape();
        // The region maps into the fitted image rectangle, not the whole frame, so points stay
        // aligned with the letterboxed image.
        RectangleF display = CanvasDraw.ToRect(
            DisplayLayout.FitInside(w, h, CanvasDraw.ToBox(frame)));

        // The image first, the outline over it. A missing file still draws
        // the outline over the backdrop.
        string path = _preview.MaskImage;
        ImageInfo info = ThumbnailCache.Probe(path);
        if (info.Exists)
        {
            CanvasDraw.Image(graphics, path, frame, Owner, info);
        }

        IReadOnlyList<RegionPoint>? outline = _preview.MaskOutline;
        if (outline is { Count: >= 3 })
        {
            DrawRegion(graphics, display, outline);
        }
        else
        {
            // Fewer than three points is no region; say so where the mask
            // would have been.
            CanvasDraw.Placeholder(graphics, frame, _preview.MaskEmpty);
        }

        CanvasDraw.Outline(graphics, frame);
    }

    /// The region: a semi-transparent polygon fill (winding) and a 1px
    /// dashed edge stroke. Points are 0..1 on both axes.
    private static void DrawRegion(
        Graphics g, RectangleF frame, IReadOnlyList<RegionPoint> outline)
    {
        // Outline points are unit fractions; 0.5, 0.5 lands at the centre of the display
        // rectangle.
        PointF[] pts = outline
            .Select(p => new PointF(
                frame.X + (float)p.X * frame.Width,
                frame.Y + (float)p.Y * frame.Height))
            .ToArray();
        int n = outline.Count;

        // Smoothing and clip change the shared canvas Graphics; the saved state is restored even
        // if a draw throws.
        GraphicsState state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.SetClip(frame);

            // Winding fill keeps self-overlapping parts of the polygon filled rather than punched
            // out.
            using (var path = new GraphicsPath(FillMode.Winding))
            using (var brush = new SolidBrush(Fill))
            {
                path.AddPolygon(pts);
                g.FillPath(brush, path);
            }

            // An edge whose reverse is also present is a seam to a hole;
            // neither direction is stroked.
            using var pen = new Pen(Edge, 1f) { DashStyle = DashStyle.Dash };
            for (int i = 0; i < n; i++)
            {
                RegionPoint a = outline[i];
                // The modulo closes the ring: the last point joins back to the first.
                RegionPoint b = outline[(i + 1) % n];

                bool reversed = false;
                // This scan is quadratic in point count; it compares points by equality, so nearly
                // equal points do not pair up.
                for (int j = 0; j < n && !reversed; j++)
                {
                    reversed = outline[j] == b && outline[(j + 1) % n] == a;
                }

                if (!reversed)
                {
                    g.DrawLine(pen, pts[i], pts[(i + 1) % n]);
                }
            }
        }
        finally
        {
            g.Restore(state);
        }
    }

    /// Double-click opens the mask image - and only over the block.
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!Area.Contains(e.CanvasLocation))
        {
            return base.RespondToMouseDoubleClick(sender, e);
        }

        string path = _preview.MaskImage;
        if (path is not null && File.Exists(path))
        {
            CanvasDraw.Open(path);
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDoubleClick(sender, e);
    }
}
