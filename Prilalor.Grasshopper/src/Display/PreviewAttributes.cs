using System.Drawing;
using Prilalor.Core.Capture;
using Prilalor.Core.Display;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Prilalor.Grasshopper.Display;

/// The preview frame on the canvas: the saved preview, drawn.
///
/// The drawing pass reads the preview path and changes nothing; it uses the
/// same thumbnail cache as every other block.
internal sealed class PreviewAttributes : ImageAreaAttributes
{
    private readonly IImagePreview _preview;

    public PreviewAttributes(IGH_Component owner, IImagePreview preview) : base(owner)
    {
        _preview = preview;
    }

    protected override SizeF AreaSize()
    {
        // A missing file probes without a size; Thumbnail then supplies the block's default shape.
        ImageInfo info = ThumbnailCache.Probe(_preview.PreviewPath);
        (double w, double h) = DisplayLayout.Thumbnail(info.Width, info.Height);
        return new SizeF((float)w, (float)h);
    }

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics)
    {
        RectangleF frame = Area;
        string path = _preview.PreviewPath;
        ImageInfo info = ThumbnailCache.Probe(path);

        // The arbitrating rules live in core.
        ThumbnailLook look = Prilalor.Core.Capture.CapturePreview.Look(
            info.Exists, _preview.PreviewBusy, canvas.Viewport.Zoom, _preview.PreviewEmpty);

        CanvasDraw.Backdrop(graphics, frame);

        Shown shown = look.ShowImage
            ? CanvasDraw.Image(graphics, path!, frame, Owner, info)
            : Shown.Unavailable;

        if (shown == Shown.Drawn)
        {
            if (look.Dim)
            {
                CanvasDraw.Dim(graphics, frame);
            }

            if (look.Badge is { } badge)
            {
                CanvasDraw.Tag(graphics, frame, badge, running: false);
            }
        }
        else
        {
            // Nothing to draw: the same "No preview" the rest of the tools
            // show for the same silence.
            string? text = look.Placeholder;
            // A placeholder from Look takes priority; the generic text fills in only when there is
            // none.
            if (text is null && shown == Shown.Unavailable)
            {
                text = "No preview · double-click to open";
            }

            if (text is not null)
            {
                CanvasDraw.Placeholder(graphics, frame, text);
            }
        }

        CanvasDraw.Outline(graphics, frame);
    }

    /// Double-click opens the preview.
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!Area.Contains(e.CanvasLocation))
        {
            return base.RespondToMouseDoubleClick(sender, e);
        }

        string? path = _preview.PreviewPath;
        // Double-clicking a preview not yet on disk falls through to the default handling.
        if (path is not null && File.Exists(path))
        {
            CanvasDraw.Open(path);
            return GH_ObjectResponse.Handled;
        }

        return base.RespondToMouseDoubleClick(sender, e);
    }
}
