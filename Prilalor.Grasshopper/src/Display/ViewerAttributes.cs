using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Prilalor.Core.Display;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;

namespace Prilalor.Grasshopper.Display;

/// <summary>
/// Draws a viewer's images inside its own node. One picture fills it. Several sit side by side as
/// even cells, showing as many as fit and saying how many are hidden. With <em>Before</em> wired the
/// two compare: the <em>After</em> picture fills the node and <em>Before</em> shows left of a divider
/// that can be dragged. A double-click opens the picture under it.
/// </summary>
internal sealed partial class ViewerAttributes(Components.ViewerComponent owner) : ImageAreaAttributes(owner)
{
    /// <summary>
    /// Space between grid cells, in canvas units, passed to the layout for both sizing and drawing.
    /// </summary>
    private const float Gap = 4f;
    /// <summary>
    /// Height of the strip along the bottom that reports hidden pictures; the node grows by it only
    /// when some are hidden.
    /// </summary>
    private const float CaptionHeight = 14f;
    private const float GrabPixels = 7f;

    private readonly Components.ViewerComponent _owner = owner;
    private bool _dragging;

    /// <summary>The poster found for each render id, and when it was looked up.</summary>
    private readonly Dictionary<string, (string? Poster, DateTime Read)> _posters =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Compare mode needs both Before and at least one picture; with Before wired but no pictures
    /// the node shows the empty placeholder instead.
    /// </summary>
    private bool Split => _owner.Before is not null && _owner.Images.Count > 0;

    /// <summary>How many pictures the node can hold.</summary>
    private int ShownCount => Math.Min(_owner.Images.Count, DisplayLayout.GridMaxImages);

    /// <summary>Whether any are hidden, which is when the node says how many.</summary>
    private bool HasMore => _owner.Images.Count > DisplayLayout.GridMaxImages;

    // Keep both sizes measured from the same cell row used for drawing.
    protected override SizeF AreaSize()
    {
        var images = _owner.Images;
        int size = _owner.DisplaySize;
        // One picture and compare mode both size the node from the first picture, so Before never
        // changes the node's size.
        if (images.Count <= 1 || Split)
        {
            var info = images.Count > 0 ? ThumbnailCache.Probe(Picture(images[0])) : default;
            var (w, h) = DisplayLayout.Single(info.Width, info.Height, size);
            return new SizeF((float)w, (float)h);
        }
        // AreaSize and Cells both take CellAspect from the first picture, so every cell shares one
        // aspect and the drawn grid matches the measured height.
        double height = DisplayLayout.GridHeight(images.Count, size, CellAspect(), Gap);
        return new SizeF(size, (float)height + (HasMore ? CaptionHeight : 0f));
    }

    /// <summary>Height over width of the first cell, taken from the first picture. 16:9 when the size is not known.</summary>
    private double CellAspect()
    {
        var info = ThumbnailCache.Probe(Picture(_owner.Images[0]));
        // Falls back to 9 over 16 when the probe gives no size, so a 1600 wide cell is 900 high.
        return info.Width > 0 && info.Height > 0 ? (double)info.Height / info.Width : DisplayLayout.PlaceholderAspect;
    }

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics)
    {
        // Below half zoom only frames and backdrops are drawn, which keeps painting cheap when
        // zoomed out.
        bool showImage = canvas.Viewport.Zoom >= DisplayLayout.MinImageZoom;
        var images = _owner.Images;
        if (images.Count == 0)
        {
            CanvasDraw.Backdrop(graphics, Area);
            if (showImage) CanvasDraw.Placeholder(graphics, Area, _owner.EmptyText);
            CanvasDraw.Outline(graphics, Area);
            return;
        }
        if (Split)
        {
            RenderSplit(graphics, images[0], _owner.Before!, showImage);
            return;
        }
        if (images.Count == 1)
        {
            RenderOne(graphics, images[0], Area, showImage);
            return;
        }
        var cells = Cells();
        // Cells may hold fewer boxes than there are pictures, so the loop runs over the cells and
        // pictures past them stay hidden.
        for (int i = 0; i < cells.Count; i++) RenderOne(graphics, images[i], cells[i], showImage);
        if (HasMore && showImage)
        {
            var caption = new RectangleF(Area.X, Area.Y + Area.Height - CaptionHeight, Area.Width, CaptionHeight);
            // With 20 pictures and 16 shown, this reads "+4 more not shown".
            CanvasDraw.Caption(graphics, caption, $"+{images.Count - ShownCount} more not shown");
        }
    }

    /// <summary>
    /// Draws one picture, or its poster where it has one with a play mark over it, says so where it
    /// cannot be drawn, and frames the cell.
    /// </summary>
    private void RenderOne(Graphics g, string path, RectangleF cell, bool showImage)
    {
        CanvasDraw.Backdrop(g, cell);
        if (showImage)
        {
            string? poster = PosterOf(path);
            string picture = poster ?? path;
            // The probe is of the picture actually drawn, the poster when there is one, so sizes
            // match what is shown.
            var shown = CanvasDraw.Image(g, picture, cell, _owner, ThumbnailCache.Probe(picture));

            if (shown == Shown.Drawn && poster is not null)
            {
                VideoResultsAttributes.Play(g, cell);
            }
            else if (shown == Shown.Unavailable)
            {
                // A path that names a render still opens on a double-click even when no preview
                // can be drawn.
                CanvasDraw.Placeholder(g, cell,
                    Prilalor.Core.VideoPosters.RenderIdOf(path) is not null ? "Double-click to play" : "No preview · double-click to open");
            }
        }
        CanvasDraw.Outline(g, cell);
    }

    /// <summary>The poster of the render <paramref name="path"/> names, where there is one. One not found yet is looked for again at most once a second.</summary>
    private string? PosterOf(string path)
    {
        string? id = Prilalor.Core.VideoPosters.RenderIdOf(path);
        if (id is null) return null;
        var now = DateTime.UtcNow;
        // A found poster is kept for as long as this node lives; a missing one is looked up again
        // only once a second has passed, so painting does not hit the cache on every frame.
        if (_posters.TryGetValue(id, out var read) && (read.Poster is not null || now - read.Read < TimeSpan.FromSeconds(1)))
            return read.Poster;
        string? poster = Prilalor.Core.VideoPosters.Find(Core.Services.Cache, id);
        // Misses are stored with their time too, which is what throttles the next lookup.
        _posters[id] = (poster, now);
        return poster;
    }

    /// <summary>The picture a cell draws for <paramref name="path"/>: its poster where it has one, the path itself where it does not.</summary>
    private string Picture(string path) => PosterOf(path) ?? path;

    /// <summary>
    /// Two pictures, one node. The <em>After</em> picture fills it in full, and the <em>Before</em>
    /// picture is drawn over it clipped to the divider, so the divider is where the two meet.
    /// </summary>
    private void RenderSplit(Graphics g, string after, string before, bool showImages)
    {
        var area = Area;
        CanvasDraw.Backdrop(g, area);
        if (showImages)
        {
            // After is drawn across the whole area first, so anything right of the divider is
            // After.
            string afterPicture = Picture(after);
            CanvasDraw.Image(g, afterPicture, area, _owner, ThumbnailCache.Probe(afterPicture));
            float x = (float)DisplayLayout.DividerX(CanvasDraw.ToBox(area), _owner.Divider);
            var clipped = g.Save();
            try
            {
                // The clip runs from the left edge to the divider, so Before covers only that
                // part; a divider at the left edge leaves a zero-wide clip and Before does not
                // show.
                g.SetClip(new RectangleF(area.X, area.Y, x - area.X, area.Height));
                // The backdrop is repainted inside the clip so transparent parts of Before do not
                // let After show through.
                CanvasDraw.Backdrop(g, area);
                CanvasDraw.Image(g, before, area, _owner, ThumbnailCache.Probe(before));
            }
            finally { g.Restore(clipped); }
            CanvasDraw.Tag(g, area, "Before", false);
            CanvasDraw.Tag(g, area, "After", true);
            Divider(g, x, area);
        }
        CanvasDraw.Outline(g, area);
    }

    /// <summary>A line down the cut, with a round handle at its middle.</summary>
    private static void Divider(Graphics g, float x, RectangleF area)
    {
        // Smoothing is changed here, so the graphics state is saved and restored to leave other
        // drawing as it was.
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A wide dark line under a thin white one keeps the divider visible on both light and
            // dark pictures.
            using (var dark = new Pen(Color.FromArgb(90, 0, 0, 0), 3f))
                g.DrawLine(dark, x, area.Y, x, area.Bottom);
            using (var light = new Pen(Color.White, 1.5f))
                g.DrawLine(light, x, area.Y, x, area.Bottom);
            float y = area.Y + area.Height / 2;
            // The handle is 14 across, centred on the divider and the middle of the node.
            var handle = new RectangleF(x - 7, y - 7, CaptionHeight, CaptionHeight);
            using (var fill = new SolidBrush(Color.White)) g.FillEllipse(fill, handle);
            using (var edge = new Pen(Color.FromArgb(140, 0, 0, 0), 1f)) g.DrawEllipse(edge, handle);
            using var arrow = new SolidBrush(Color.FromArgb(220, 29, 78, 216));
            g.FillPolygon(arrow, [new PointF(x - 5, y), new PointF(x - 1.5f, y - 3), new PointF(x - 1.5f, y + 3)]);
            g.FillPolygon(arrow, [new PointF(x + 5, y), new PointF(x + 1.5f, y - 3), new PointF(x + 1.5f, y + 3)]);
        }
        finally { g.Restore(state); }
    }

    /// <summary>Cells filling the node, in the same row-major order the pictures are.</summary>
    private List<RectangleF> Cells()
    {
        var cells = new List<RectangleF>();
        foreach (var box in DisplayLayout.Grid(_owner.Images.Count, Area.Width, CellAspect(), Gap))
            cells.Add(new RectangleF(Area.X + (float)box.X, Area.Y + (float)box.Y, (float)box.W, (float)box.H));
        return cells;
    }

    /// <summary>The picture at <paramref name="p"/>, for a double-click.</summary>
    private string? ImageAt(PointF p)
    {
        var images = _owner.Images;
        if (images.Count == 0 || !Area.Contains(p)) return null;
        // Left of the divider hits Before, at or right of it hits After, matching how compare mode
        // draws.
        if (Split) return p.X < DisplayLayout.DividerX(CanvasDraw.ToBox(Area), _owner.Divider) ? _owner.Before : images[0];
        if (images.Count == 1) return images[0];
        var cells = Cells();
        for (int i = 0; i < cells.Count; i++)
            if (cells[i].Contains(p)) return images[i];
        // A point in a gap between cells, or on the hidden-count strip, picks nothing.
        return null;
    }

    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        // The grab reaches seven screen pixels whatever the zoom.
        float grab = GrabPixels / Math.Max(0.1f, sender.Viewport.Zoom);
        // Dragging is only offered where the divider is drawn, at half zoom or more.
        if (Split && IsLeft(e) && sender.Viewport.Zoom >= DisplayLayout.MinImageZoom &&
            DisplayLayout.OnDivider(e.CanvasX, e.CanvasY, CanvasDraw.ToBox(Area), _owner.Divider, grab))
        {
            // The undo event is recorded once when the drag starts, so the whole drag undoes as
            // one step.
            _owner.RecordUndoEvent("Move the prilalor Viewer divider");
            _dragging = true;
            // Capturing keeps mouse moves and the release coming to this node while the drag
            // lasts.
            return GH_ObjectResponse.Capture;
        }
        return base.RespondToMouseDown(sender, e);
    }

    public override GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!_dragging) return base.RespondToMouseMove(sender, e);
        _owner.Divider = DisplayLayout.Fraction(e.CanvasX, CanvasDraw.ToBox(Area));
        // Only the display is redrawn; the divider position needs no new solution.
        _owner.OnDisplayExpired(true);
        return GH_ObjectResponse.Handled;
    }

    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (!_dragging) return base.RespondToMouseUp(sender, e);
        _dragging = false;
        // The release also sets the divider, so the last position counts even with no move before
        // it.
        _owner.Divider = DisplayLayout.Fraction(e.CanvasX, CanvasDraw.ToBox(Area));
        _owner.OnDisplayExpired(true);
        // Release ends the capture taken on mouse down.
        return GH_ObjectResponse.Release;
    }

    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (ImageAt(e.CanvasLocation) is { } path)
        {
            CanvasDraw.Open(path);
            return GH_ObjectResponse.Handled;
        }
        return base.RespondToMouseDoubleClick(sender, e);
    }

    /// <summary>The mouse event's button, looked up once by reflection.</summary>
    private static readonly PropertyInfo? ButtonProperty = typeof(GH_CanvasMouseEvent).GetProperty("Button");
}
