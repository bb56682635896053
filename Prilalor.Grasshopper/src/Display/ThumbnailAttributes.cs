/*
 * Draws the owner's saved render as one image on the canvas and opens it on double-click. Both
 * sizing and painting probe the owner's ThumbnailPath through ThumbnailCache. DisplayLayout.Look
 * turns the file's existence, staleness, stage and the canvas zoom into what gets drawn. Each
 * paint goes backdrop, then the image or a placeholder, then the outline.
 */
using System.Drawing;
using Prilalor.Core.Display;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Prilalor.Grasshopper.Display;

/// sail_run's thumbnail banding, drawn on the canvas: the saved render at
/// its own aspect.
///
/// This component resizes: the banding's height depends on the file's
/// aspect, which is only known once the render exists.
internal sealed class ThumbnailAttributes : ImageAreaAttributes
{
    private readonly Prilalor.Grasshopper.Components.RenderComponent _owner;

    public ThumbnailAttributes(Prilalor.Grasshopper.Components.RenderComponent owner) : base(owner) => _owner = owner;

    protected override SizeF AreaSize()
    {
        ImageInfo info = ThumbnailCache.Probe(_owner.ThumbnailPath);
        (double w, double h) = DisplayLayout.Thumbnail(info.Width, info.Height);
        return new SizeF((float)w, (float)h);
    }

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics)
    {
        RectangleF area = Area;
        string path = _owner.ThumbnailPath;
        ImageInfo info = ThumbnailCache.Probe(path);

        // The arbitrating rules live in core.
        ThumbnailLook look = DisplayLayout.Look(
            info.Exists, _owner.ThumbnailStale, _owner.ThumbnailStage, canvas.Viewport.Zoom);

        CanvasDraw.Backdrop(graphics, area);

        // When the look hides the image, the cell counts as Unavailable, so the placeholder branch
        // below still runs.
        Shown shown = look.ShowImage
            ? CanvasDraw.Image(graphics, path!, area, Owner, info)
            : Shown.Unavailable;

        if (shown == Shown.Drawn)
        {
            if (look.Dim)
            {
                CanvasDraw.Dim(graphics, area);
            }

            if (look.Badge is { } badge)
            {
                CanvasDraw.Tag(graphics, area, badge, running: false);
            }
        }
        else
        {
            string? text = look.Placeholder;
            // The fallback applies only when the look gives no placeholder text and nothing was
            // drawn. Any other outcome of the image draw gets no text. With a badge the text
            // becomes that badge plus the open hint.
            if (text is null && shown == Shown.Unavailable)
            {
                text = look.Badge is { } badge
                    ? $"{badge} · double-click to open"
                    : "No preview · double-click to open";
            }

            if (text is not null)
            {
                CanvasDraw.Placeholder(graphics, area, text);
            }
        }

        // The outline goes last so it sits over the image, the dimming and any placeholder.
        CanvasDraw.Outline(graphics, area);
    }

    /// Double-click opens the image; elsewhere the default handling applies.
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!Area.Contains(e.CanvasLocation))
        {
            return base.RespondToMouseDoubleClick(sender, e);
        }

        string? path = _owner.ThumbnailPath;
        // The file's existence is checked at click time. A missing file falls through to the
        // default handling.
        if (path is not null && File.Exists(path))
        {
            CanvasDraw.Open(path);
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDoubleClick(sender, e);
    }
}
