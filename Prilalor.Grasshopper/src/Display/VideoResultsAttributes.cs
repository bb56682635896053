namespace Prilalor.Grasshopper.Display;

using System.Drawing;
using System.Drawing.Drawing2D;
using global::Grasshopper.GUI;
using global::Grasshopper.GUI.Canvas;
using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Grasshopper.Components;

internal sealed class VideoResultsAttributes(RenderPressComponent owner) : ImageAreaAttributes(owner)
{
    /// <summary>
    /// At 100% zoom, 240 model units draw as roughly 240 screen pixels.
    /// </summary>
    private const float GridWidth = 240;    // model units ≈ screen px at 100%
    private const float Gap = 3;
    private const float CaptionHeight = 14;
    private static readonly Color Disc = Color.FromArgb(200, 29, 78, 216);
    private static readonly TimeSpan RecheckEvery = TimeSpan.FromSeconds(1);
    private readonly RenderPressComponent _owner = owner;
    private readonly Dictionary<string, (string? Path, DateTime CheckedAt)> _posters = new(StringComparer.Ordinal);

    /// <summary>
    /// Videos and Posters align by index; a poster is null when no outcome exists at that slot.
    /// </summary>
    private IReadOnlyList<string> Videos => _owner.ThumbnailPaths;

    // Posters by index — NOT Zip. Every render writes the same poster.png beside
    // its video, so once the videos are deleted each surviving render's poster
    // sits at poster.png, and Zip would hand the video at slot 1 a poster that
    // still exists. The ordering pairs files to outcomes for that path.
    private List<string?> Posters()
    {
        IReadOnlyList<RenderOutcome> results = _owner.Results;
        // Slots past the outcome list or with a null outcome get no poster rather than borrowing a
        // neighbour's.
        return Videos.Select((_, i) => i < results.Count && results[i] != null ? PosterOf(results[i].RenderId) : null).ToList();
    }

    // Beside the video, then the session cache. Every format writes its own
    // poster now, so GIF results get one like the others; the format-less
    // poster.png stands in only for renders this session predates.
    private string? PosterOf(string renderId)
    {
        // Every redraw reaches here and each grid cell stats twice — rows in the
        // render-dir listing cache, poster.png by path. Re-check once a
        // second; an outcome's RenderId is valid for the session.
        DateTime now = DateTime.UtcNow;
        // A found poster is cached for the session; only a miss is retried, at most once per
        // second.
        if (_posters.TryGetValue(renderId, out (string? Path, DateTime CheckedAt) known) &&
            (known.Path != null || now - known.CheckedAt < RecheckEvery)) return known.Path;
        string? path = VideoPosters.Find(Services.Cache, renderId);
        _posters[renderId] = (path, now);
        return path;
    }

    private bool IsGrid => Videos.Count > 1;
    /// <summary>
    /// The grid draws at most 16 cells; the caption accounts for the rest, e.g. 20 videos shows "+4
    /// more not shown".
    /// </summary>
    private bool HasMore => Videos.Count > DisplayLayout.GridMaxImages;

    protected override SizeF AreaSize()
    {
        List<string?> posters = Posters();
        if (!IsGrid)
        {
            ImageInfo info = ThumbnailCache.Probe(posters.FirstOrDefault());
            (double w, double h) = DisplayLayout.Thumbnail(info.Width, info.Height);
            return new((float)w, (float)h);
        }
        // Every cell takes the aspect of the first known poster, so one odd poster reshapes the
        // whole grid.
        double height = DisplayLayout.GridHeight(Videos.Count, GridWidth, CellAspect(posters), Gap);
        return new(GridWidth, (float)height + (HasMore ? CaptionHeight : 0));
    }

    private static double CellAspect(List<string?> posters)
    {
        ImageInfo info = ThumbnailCache.Probe(posters.FirstOrDefault(p => p != null));
        // Without a readable poster, cells fall back to 16:9 (0.5625 = 9/16).
        return info.Width > 0 && info.Height > 0 ? (double)info.Height / info.Width : DisplayLayout.PlaceholderAspect;
    }

    /// <summary>
    /// Must use the same aspect as AreaSize and rendering so hit testing matches what was drawn.
    /// </summary>
    private List<RectangleF> Cells(List<string?> posters) =>
        DisplayLayout.Grid(Videos.Count, Area.Width, CellAspect(posters), Gap)
            .Select(b => new RectangleF(Area.X + (float)b.X, Area.Y + (float)b.Y, (float)b.W, (float)b.H))
            .ToList();

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics)
    {
        List<string?> posters = Posters();
        if (!IsGrid)
        {
            // With no videos, the single cell draws with null video and poster and shows its
            // placeholder.
            RenderCell(canvas, graphics, Videos.FirstOrDefault(), posters.FirstOrDefault(), Area, badged: true);
            return;
        }
        List<RectangleF> cells = Cells(posters);
        // Only the first cell carries the badge, so the status tag appears once per grid.
        for (int i = 0; i < cells.Count; i++) RenderCell(canvas, graphics, Videos[i], posters[i], cells[i], badged: i == 0);
        // Text is noise when cells are already indistinguishable specks.
        if (HasMore && canvas.Viewport.Zoom >= DisplayLayout.MinImageZoom)
            CanvasDraw.Caption(graphics, new RectangleF(Area.X, Area.Bottom - CaptionHeight, Area.Width, CaptionHeight),
                $"+{Videos.Count - DisplayLayout.GridMaxImages} more not shown");
    }

    private void RenderCell(GH_Canvas canvas, Graphics g, string? video, string? poster, RectangleF cell, bool badged)
    {
        // A missing video file changes the look even when its poster still decodes.
        bool exists = video != null && File.Exists(video);
        ImageInfo info = ThumbnailCache.Probe(poster);
        ThumbnailLook look = DisplayLayout.Look(exists, _owner.ThumbnailStale, _owner.ThumbnailStage, canvas.Viewport.Zoom);
        CanvasDraw.Backdrop(g, cell);
        // CanvasDraw.Image draws from the cache and returns Unavailable when the poster will not
        // decode.
        Shown shown = look.ShowImage && info.Exists
            ? CanvasDraw.Image(g, poster!, cell, Owner, info)
            : Shown.Loading;
        if (shown == Shown.Drawn)
        {
            // A dimmed cell drops the play mark, since the image is not the current result.
            if (look.Dim) CanvasDraw.Dim(g, cell); else Play(g, cell);
            if (badged && look.Badge != null) CanvasDraw.Tag(g, cell, look.Badge, running: false);
        }
        else if (look.ShowImage && shown == Shown.Unavailable)
        {
            // A recorded poster that will not decode is a poster fault, not a
            // video fault — owning the cell with a placeholder here misstated
            // a playable video. Recede, keep the play mark, and point
            // at the way in rather than asserting an empty folder.
            if (!look.Dim) Play(g, cell);
            string? label = look.Badge != null && badged ? look.Badge + " · double-click to play" : "Double-click to play";
            CanvasDraw.Placeholder(g, new RectangleF(cell.X, cell.Bottom - 18, cell.Width, 16), label);
        }
        else
        {
            // No poster image path and no decode fault: the backdrop already shows.
            // "No render yet" names a single-video slot that is still empty.
            string? note = look.Placeholder;
            // In a grid, an empty slot with a null video is a failed render; a slot that has a
            // video shows no note.
            if (note == "No render yet") note = IsGrid ? (video == null ? "Failed" : null) : "No animation yet";
            // Non-badged cells drop the stage note already shown on the badged cell.
            if (!badged && note == _owner.ThumbnailStage) note = null;   // the stage banner said it once
            if (note != null) CanvasDraw.Placeholder(g, cell, note);
        }
        CanvasDraw.Outline(g, cell);   // over the image, not just the backdrop
    }

    internal static void Play(Graphics g, RectangleF cell)
    {
        // Example: a 50-px-tall cell gives a 20-px disc; cells above 70 px cap it at 28.
        float d = Math.Min(28, Math.Min(cell.Width, cell.Height) * 0.4f);   // shrinks for a stage, not the viewport
        if (d < 10) return;                                                 // too small to mean anything
        var disc = new RectangleF(cell.X + (cell.Width - d) / 2, cell.Y + (cell.Height - d) / 2, d, d);
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(Disc)) g.FillEllipse(brush, disc);
            // The triangle shifts right by a quarter of its half-height so it reads as centred in
            // the disc.
            float h = d * 0.22f, cx = disc.X + d / 2 + h * 0.25f, cy = disc.Y + d / 2;  // optically centred
            g.FillPolygon(Brushes.White, new[] { new PointF(cx - h, cy - h * 1.15f), new PointF(cx + h * 1.1f, cy), new PointF(cx - h, cy + h * 1.15f) });
        }
        finally { g.Restore(state); }
    }

    private string? VideoAt(PointF p)
    {
        if (!Area.Contains(p)) return null;
        // A single result spans the whole area, so any click inside opens the first video.
        if (!IsGrid) return Videos.FirstOrDefault();
        List<RectangleF> cells = Cells(Posters());
        for (int i = 0; i < cells.Count; i++) if (cells[i].Contains(p)) return Videos[i];
        return null;
    }

    // One component serves both modes, so its button double-clicks route by
    // where the click lands: a video cell plays, anywhere else goes to the base.
    public override GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        string? video = VideoAt(e.CanvasLocation);
        // A deleted video falls through to the base handler instead of opening a missing file.
        if (video != null && File.Exists(video))
        {
            CanvasDraw.Open(video);
            return GH_ObjectResponse.Handled;
        }
        return base.RespondToMouseDoubleClick(sender, e);
    }
}
