using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core.Regions;
using Region = Prilalor.Core.Regions.Region;
using Prilalor.Core.Viewer;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// A reviewer's pan and zoom over one image, with an optional before beside it or under a wipe.
///
/// Click and drag pans; a double click toggles between fit and actual size.
/// </summary>
internal sealed class LargeViewerCanvas : Drawable
{
    /// <summary>
    /// The strip, in device units, between the before and after halves in side by side.
    /// </summary>
    private const int Gap = 8;

    private double _split = 0.5;
    private string _placeholder = "";

    /// <summary>Where the split is, 0 (all after) to 1 (all before).</summary>
    public double Split
    {
        get => _split;
        // Clamped to 0..1, so a drag past either edge of the image leaves the divider at that
        // edge.
        set { _split = Math.Max(0, Math.Min(1, value)); Invalidate(); }
    }

    public event EventHandler? SplitChanged;

    private LargeViewerImage? _after, _before;
    private ViewerMode _mode;
    private bool _playable;       // a render: a single click plays it
    private Drag _drag = Drag.None;
    private PointF _last;

    // Where the pointer is over the canvas, for the brush outline and the play glyph.
    private PointF? _pointer;

    // The mark being drawn, and the points of a stroke while it is drawn.
    private EditMark? _drawing;
    private List<RegionPoint>? _stroke;

    public event EventHandler? Play;
    public event EventHandler? ZoomChanged;
    public event EventHandler? MarksChanged;

    /// <summary>Where this window's marks are kept.</summary>
    public EditMarks? Marks { get; set; }

    /// <summary>The region's outline over the image, shown while nothing is being drawn.</summary>
    public Region? Region { get; set; }
    public EditTool Tool { get; set; }

    /// <summary>The brush's radius, on screen.</summary>
    public double BrushRadius { get; set; } = 24;

    /// <summary>
    /// On while Space is held: a primary drag then pans instead of drawing or playing.
    /// </summary>
    private bool _space;
    /// <summary>
    /// Set only when a primary press begins on a playable image without Space; OnUp plays only if
    /// this is still set.
    /// </summary>
    private bool _playDown;  // a click that began on the image, to be told apart from a drag

    public ViewerCamera Camera { get; } = new();
    private readonly Font _font = PanelStyle.OwnFont();

    public LargeViewerCanvas()
    {
        CanFocus = true;
        BackgroundColor = PanelStyle.Surface;
        Paint += SafePaint.Wrap(OnPaint);
        BuildInput();
    }

    /// <summary>
    /// Whether a single click means "play this" rather than "pan". A render is the only case.
    /// </summary>
    public bool Playable
    {
        get => _playable;
        set
        {
            if (_playable == value) return;
            _playable = value;
            ToolTip = value ? "Plays in your video player" : null;
            UpdateCursor();
            Invalidate();
        }
    }

    public ViewerMode Mode
    {
        get => _mode;
        set { _mode = value; UpdateCursor(); Invalidate(); }
    }

    public bool HasBefore => _before is not null;

    /// <summary>
    /// The physical pixels of one device unit on the screen showing this window, so the image is drawn
    /// at the pixel it is, rather than stretched to a neighbouring one.
    /// </summary>
    public double PixelSize
    {
        get
        {
            // Never below 1, so a zoom to actual size never draws an image pixel smaller than a
            // device unit.
            return Math.Max(1, ParentWindow?.Screen?.LogicalPixelSize ?? 1f);
        }
    }

    /// <summary>
    /// Shows these images, fitted — unless the image is the same size as before, in which case only the bitmaps
    /// are replaced, so the zoom does not start over.
    /// </summary>
    public void Show(LargeViewerImage? after, LargeViewerImage? before, string placeholder)
    {
        // The old images are unhooked first, so a late Ready from a replaced image cannot keep
        // repainting this canvas.
        if (_after is not null) _after.Ready -= OnReady;
        if (_before is not null) _before.Ready -= OnReady;

        // Compared against the outgoing image before the fields are replaced; a null on either
        // side always counts as a new size and refits.
        bool sameSize = _after is not null && after is not null
            && _after.Width == after.Width && _after.Height == after.Height;

        _after = after;
        _before = before;
        _placeholder = placeholder;

        if (after is not null) after.Ready += OnReady;
        if (before is not null) before.Ready += OnReady;

        if (!sameSize)
        {
            Camera.Fit();
        }

        UpdateCursor();
        // ZoomChanged is raised even when the camera is kept, since the zoom text can change with
        // the new image.
        SafeEvent.Raise(this, ZoomChanged);
        Invalidate();
    }

    /// <summary>Back to the whole image, for when the camera has been moved away from it.</summary>
    public void FitToWindow()
    {
        Camera.Fit();
        SafeEvent.Raise(this, ZoomChanged);
        Invalidate();
    }

    /// <summary>Every pixel of it, for judging what a frame is actually like at full size.</summary>
    public void ActualSize()
    {
        LargeViewerImage? image = _after;
        // Without a measured width there is no actual size to go to.
        if (image is null || image.Width <= 0) return;
        Camera.Actual(image.Width, image.Height, MainArea(), PixelSize);
        SafeEvent.Raise(this, ZoomChanged);
        Invalidate();
    }

    /// <summary>
    /// The ratio of the image to the window, in words.
    /// </summary>
    public string ZoomText
    {
        get
        {
            LargeViewerImage? image = _after;
            if (image is null || image.Width <= 0) return "";
            double scale = Camera.Scale(image.Width, image.Height, MainArea());
            // Measured against MainArea, so in side by side the words describe the after half
            // only.
            return ViewerText.Zoom(Camera.Fitted, scale, PixelSize);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }

    private void OnReady(object? sender, EventArgs e) => Invalidate();

    /// <summary>The part of the window the image may occupy — half of it, for side by side.</summary>
    private ViewBox MainArea()
        => _mode == ViewerMode.SideBySide && _before is not null
            ? new ViewBox((Width + Gap) / 2d, 0, (Width - Gap) / 2d, Height)
            : new ViewBox(0, 0, Width, Height);

    private ViewBox LeftArea() => new(0, 0, (Width - Gap) / 2d, Height);

    private static RectangleF Rect(ViewBox b) => new((float)b.X, (float)b.Y, (float)b.Width, (float)b.Height);

    private void OnPaint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The surface is painted first and then a faint wash over it, so the backdrop is the same
        // whether or not an image is drawn.
        g.FillRectangle(PanelStyle.Surface, new RectangleF(0, 0, Width, Height));
        g.FillRectangle(PanelStyle.Faint(0.06f), new RectangleF(0, 0, Width, Height));

        LargeViewerImage? image = _after;
        // Covers images not yet loaded as well as failed ones; only a Failed image changes the
        // message.
        if (image is null || image.Width <= 0 || image.Height <= 0)
        {
            // A render still being made: the play affordance stands in for the image.
            if (Playable)
            {
                PlayOverlay(g, new ViewBox(0, 0, Width, Height));
                return;
            }

            string message = _after is { Failed: true }
                ? "This image cannot be shown here. Use Save image… to open it elsewhere."
                : _placeholder;

            SizeF size = g.MeasureString(_font, message);
            g.DrawText(_font, PanelStyle.Quiet,
                new PointF(Math.Max(16, (Width - size.Width) / 2f), (Height - size.Height) / 2f), message);
            return;
        }

        g.ImageInterpolation = ImageInterpolation.High;
        ViewBox area = MainArea();
        ViewBox place = Camera.Place(image.Width, image.Height, area);

        if (_mode == ViewerMode.SideBySide && _before is not null)
        {
            // The same crop, not the same portion: next to the other, a scene partly
            // off screen would otherwise look as though it had been moved.
            ViewBox left = LeftArea();
            // The before is drawn at the same place shifted by the half's offset, so both halves
            // show the same part of their image.
            double dx = area.X - left.X;
            Draw(g, _before, new ViewBox(place.X - dx, place.Y, place.Width, place.Height), left);
            Draw(g, image, place, area);

            Label(g, "Before", left, top: true);
            Label(g, "After", area, top: true);
        }
        else
        {
            Draw(g, image, place, area);

            if (_mode == ViewerMode.Slider && _before is not null)
            {
                Wipe(g, _before, place, area);
            }
        }

        // Marks are drawn only in Region mode, after the images, so they sit on top of any wipe.
        if (_mode == ViewerMode.EditArea)
        {
            DrawMarks(g, place, image);
        }

        if (_playable) PlayOverlay(g, place);
    }

    /// <summary>
    /// Where a render's single click goes: the play glyph, highlighted once the pointer is on it,
    /// with a word underneath saying what it does.
    /// </summary>
    private void PlayOverlay(Graphics g, ViewBox over)
    {
        // The glyph is a sixth of the shorter side, held between 24 and 48.
        float chip = (float)Math.Max(24, Math.Min(48, Math.Min(over.Width, over.Height) / 6));
        var center = new PointF(
            (float)(over.X + (over.Width / 2)),
            (float)(over.Y + (over.Height / 2)));

        // Highlighted while the pointer is within one chip size of the glyph's centre.
        PanelGlyphs.Play(g, center, chip,
            _pointer is PointF at && Distance(at, center) <= chip);

        // The word under the glyph says what a click does.
        var rest = new ViewBox(over.X, center.Y + chip + 8, over.Width, 32);
        const string text = "Plays in your video player";
        SizeF size = g.MeasureString(_font, text);
        Label(g, text, new ViewBox(over.X + ((over.Width - size.Width) / 2) - 12,
            rest.Y - 8, size.Width + 24, rest.Height), top: true);
    }

    private static double Distance(PointF a, PointF b)
        => Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)));

    private void Draw(Graphics g, LargeViewerImage image, ViewBox place, ViewBox area)
    {
        // The best rendering there is of the image for the size it is drawn at.
        Bitmap? best = image.Best(place.Width * PixelSize);
        // Nothing is drawn until the image has a bitmap; its Ready event repaints later.
        if (best is null) return;

        // Clipped to the part of the window the main image gets, so a crop drawn to the other's
        // size cannot walk over the strip between them or onto the caption above.
        g.SetClip(Rect(area));
        g.DrawImage(best, Rect(place));
        g.ResetClip();
    }

    private void Wipe(Graphics g, LargeViewerImage before, ViewBox place, ViewBox area)
    {
        // The divider sits at _split of the image's drawn width; below is where it is clipped to
        // the visible area.
        double x = place.X + (place.Width * _split);
        double below = Math.Min(x, area.Right);

        // When the divider is at or left of the area's edge, none of the before shows and its
        // drawing is skipped.
        if (below > area.X)
        {
            Bitmap? best = before.Best(place.Width * PixelSize);
            if (best is not null)
            {
                g.SetClip(new RectangleF((float)area.X, (float)area.Y, (float)(below - area.X), (float)area.Height));
                g.DrawImage(best, Rect(place));
                g.ResetClip();
            }
        }

        // The line and handle span only the part of the image inside the area, so a zoomed image
        // keeps the handle on screen.
        float top = (float)Math.Max(area.Y, place.Y);
        float bottom = (float)Math.Min(area.Bottom, place.Bottom);

        using (var line = new Pen(Colors.White, 2))
            g.DrawLine(line, (float)x, top, (float)x, bottom);

        var handle = new RectangleF((float)x - 10, (top + bottom) / 2 - 10, 20, 20);
        g.FillEllipse(Colors.White, handle);

        using (var ring = new Pen(Color.FromArgb(0, 0, 0, 90), 1))
            g.DrawEllipse(ring, handle);

        // The labels are placed within the visible image, not the whole window, so they stay on
        // the picture.
        var within = new ViewBox(Math.Max(area.X, place.X), top,
            Math.Min(area.Right, place.Right) - Math.Max(area.X, place.X), bottom - top);

        Label(g, "Before", within, top: true);
        Label(g, "After", within, top: true, right: true);
    }

    /// <summary>
    /// A "Before"/"After" label in its own darkened chip: it has to say which of them the sides
    /// mean rather than leaving that to where they happen to be.
    /// </summary>
    private void Label(Graphics g, string text, ViewBox within, bool top, bool right = false)
    {
        SizeF size = g.MeasureString(_font, text);
        const float pad = 4;
        // A right label ends 8 in from the right edge; a left one starts 8 in.
        double left = right ? within.Right - size.Width - (pad * 2) - 8 : within.X + 8;
        double y = top ? within.Y + 8 : within.Bottom - size.Height - (pad * 2) - 8;

        RectangleF chip = new((float)left, (float)y, size.Width + (pad * 2), size.Height + (pad * 2));
        using IGraphicsPath path = GraphicsPath.GetRoundRect(chip, 4);
        g.FillPath(Color.FromArgb(0, 0, 0, 140), path);
        g.DrawText(_font, Colors.White, new PointF(chip.X + pad, chip.Y + pad), text);
    }

    /// <summary>
    /// The edits, the drawing under way, and the brush outline at the pointer, drawn where the image is — so what
    /// is kept is what is on screen, not a related picture.
    /// </summary>
    private void DrawMarks(Graphics g, ViewBox place, LargeViewerImage after)
    {
        EditMarks? marks = Marks;
        if (marks is null) return;

        // Image pixels to screen by one factor for both axes, since the image is placed at its own
        // aspect; the Max avoids a zero width.
        double k = place.Width / Math.Max(1, after.Width);
        PointF ToScreen(double x, double y) => new((float)(place.X + (x * k)), (float)(place.Y + (y * k)));

        var fill = new Color(PanelStyle.Accent, 0.35f);

        // The mark being drawn is painted with the kept ones but is only added on release.
        foreach (EditMark one in marks.Marks.Concat(_drawing is null ? Array.Empty<EditMark>() : new[] { _drawing }))
        {
            switch (one)
            {
                case BoxMark box:
                    {
                        PointF a = ToScreen(box.Left, box.Top);
                        PointF z = ToScreen(box.Right, box.Bottom);
                        g.FillRectangle(fill, new RectangleF(a, new SizeF(z.X - a.X, z.Y - a.Y)));
                        break;
                    }
                case StrokeMark stroke:
                    {
                        float width = (float)Math.Max(1, stroke.Radius * 2 * k);
                        // A one-point stroke is a dot: a path of one point would draw nothing.
                        if (stroke.Points.Count == 1)
                        {
                            PointF p = ToScreen(stroke.Points[0].X, stroke.Points[0].Y);
                            g.FillEllipse(fill, new RectangleF(p.X - (width / 2), p.Y - (width / 2), width, width));
                        }
                        else
                        {
                            using var pen = new Pen(fill, width)
                            {
                                LineCap = PenLineCap.Round,
                                LineJoin = PenLineJoin.Round,
                            };
                            using var path = new GraphicsPath();
                            // The pen's width is the stroke's radius in image units times the
                            // scale, so a brush keeps its image size when zoomed.
                            path.AddLines(stroke.Points.Select(p => ToScreen(p.X, p.Y)).ToArray());
                            g.DrawPath(pen, path);
                        }

                        break;
                    }
            }
        }

        // The region's outline, where there is one and nothing is being drawn over it.
        Region? region = Region;
        // Hidden while drawing, so the outline does not hide the new mark.
        if (region is not null && _drawing is null)
        {
            PointF[] points = region.Outline
                .Select(p => ToScreen(p.X * after.Width, p.Y * after.Height)).ToArray();

            using var pen = new Pen(Colors.White, 1.5f);
            g.DrawPolygon(pen, points);
        }

        if (_pointer is PointF at && Mode == ViewerMode.EditArea && Tool == EditTool.Brush)
        {
            // The brush outline uses BrushRadius in screen units, not the stroke's image radius,
            // so it shows what the next stroke will cover.
            float width = (float)BrushRadius;
            using var pen = new Pen(Colors.White, 1);
            g.DrawEllipse(pen, new RectangleF(at.X - width, at.Y - width, width * 2, width * 2));
        }
    }

    private void BuildInput()
    {
        MouseDown += SafeEvent.Wrap<MouseEventArgs>(OnDown);
        MouseMove += SafeEvent.Wrap<MouseEventArgs>(OnMove);
        MouseUp += SafeEvent.Wrap<MouseEventArgs>(OnUp);

        // Leaving the canvas clears the brush outline and the play highlight.
        MouseLeave += (_, _) => { _pointer = null; if (_mode == ViewerMode.EditArea || _playable) Invalidate(); };

        MouseWheel += SafeEvent.Wrap<MouseEventArgs>(OnWheel);
        MouseDoubleClick += (_, e) =>
        {
            if (_mode == ViewerMode.EditArea || _playable || e.Buttons != MouseButtons.Primary)
            {
                // a render has nothing to zoom, and a double click while marking is part of the drawing
                return;
            }

            // From fit, zooms to actual size about the pointer; otherwise goes back to fit.
            if (Camera.Fitted) ZoomTo(e.Location);
            else FitToWindow();
            e.Handled = true;
        };

        KeyDown += (_, e) => { if (e.Key == Keys.Space) _space = true; };
        KeyUp += (_, e) => { if (e.Key == Keys.Space) _space = false; };
    }

    private void UpdateCursor()
    {
        Cursor = _playable ? Cursors.Pointer
            : (_mode == ViewerMode.EditArea ? Cursors.Crosshair
                : (_mode == ViewerMode.Slider && _before is not null ? Cursors.VerticalSplit
                    : (Camera.Fitted ? Cursors.Default : Cursors.Move)));
    }

    private void ZoomTo(PointF at)
    {
        LargeViewerImage? image = _after;
        if (image is null || image.Width <= 0) return;

        ViewBox area = MainArea();
        double scale = Camera.Scale(image.Width, image.Height, area);

        // The factor takes the current scale to one image pixel per physical pixel.
        Camera.ZoomBy(1 / PixelSize / scale, image.Width, image.Height, area, Anchor(at).X, at.Y);
        Zoomed();
    }

    private PointF Anchor(PointF at)
    {
        if (_mode != ViewerMode.SideBySide || _before is null) return at;

        ViewBox area = MainArea();
        // A point over the before half is moved to the same place over the after half, since the
        // camera is set against the after area.
        return at.X < area.X ? new PointF(at.X + (float)area.X, at.Y) : at;
    }

    private void Zoomed()
    {
        UpdateCursor();
        SafeEvent.Raise(this, ZoomChanged);
        Invalidate();
    }

    /// <summary>
    /// The wheel zooms in and out about the pointer. The motion is scaled by the wheel's delta rather than set per
    /// notch, so a hard scroll and a gentle one are not an order of magnitude apart.
    /// </summary>
    private void OnWheel(object? sender, MouseEventArgs e)
    {
        LargeViewerImage? image = _after;
        if (image is null || image.Width <= 0) return;

        float delta = e.Delta.Height;
        // A delta of about zero changes nothing and is ignored.
        if (Math.Abs(delta) < 0.01f) return;

        // A delta of 1 zooms by 1.2 and -1 by 1/1.2; a delta of 2.5 gives about 1.58.
        Camera.ZoomBy(Math.Pow(1.2, delta), image.Width, image.Height, MainArea(),
            Anchor(e.Location).X, e.Location.Y);
        Zoomed();
        e.Handled = true;
    }

    private void OnDown(object? sender, MouseEventArgs e)
    {
        // Taking focus lets this canvas receive Space for panning.
        Focus();
        _last = e.Location;

        bool primary = e.Buttons == MouseButtons.Primary && !_space;
        _playDown = primary && Playable;

        if (_playDown)
        {
            // Whether this is a click to play is decided at MouseUp.
            _drag = Drag.None;
        }
        else if (!primary)
        {
            // Space or another button drags a window that has already been zoomed: a primary drag on its own
            // would start something else this window does.
            _drag = Camera.Fitted ? Drag.None : Drag.Pan;
        }
        else if (_mode == ViewerMode.EditArea && Marks is not null && ImagePoint(e.Location) is RegionPoint start)
        {
            _drag = Drag.Mark;

            if (Tool == EditTool.Rectangle)
            {
                _drawing = new BoxMark(start.X, start.Y, start.X, start.Y);
            }
            else
            {
                _stroke = [start];
                // The brush's screen radius over the current scale, so a 24 pixel brush at a scale
                // of 0.5 covers 48 image pixels; the floor avoids a division by zero.
                _drawing = new StrokeMark(_stroke, BrushRadius / Math.Max(1e-6, ImageScale()));
            }
        }
        else if (_mode == ViewerMode.Slider && _before is not null)
        {
            _drag = Drag.Split;
            MoveSplit(e.Location);
        }
        else
        {
            _drag = Camera.Fitted ? Drag.None : Drag.Pan;
        }

        e.Handled = true;
        Invalidate();
    }

    private void OnMove(object? sender, MouseEventArgs e)
    {
        _pointer = e.Location;

        switch (_drag)
        {
            case Drag.Pan:
                {
                    LargeViewerImage? image = _after;
                    if (image is not null && image.Width > 0)
                        Camera.Pan(e.Location.X - _last.X, e.Location.Y - _last.Y,
                            image.Width, image.Height, MainArea());
                    break;
                }

            case Drag.Split:
                {
                    MoveSplit(e.Location);
                    break;
                }

            case Drag.Mark:
                {
                    // Without clamping, a stroke or box may run past the edge of the image.
                    if (ImagePoint(e.Location, clamp: false) is RegionPoint at)
                    {
                        // Only the far corner moves; the first corner stays where the press was.
                        if (_drawing is BoxMark box) _drawing = box with { X1 = at.X, Y1 = at.Y };
                        else _stroke?.Add(at);
                    }
                    break;
                }
        }

        // Pan moves by the motion since the last event, so _last is updated after every move.
        _last = e.Location;
        if (_drag != Drag.None || _mode == ViewerMode.EditArea || _playable) Invalidate();
    }

    private void OnUp(object? sender, MouseEventArgs e)
    {
        if (_drag == Drag.Mark && _drawing is not null)
        {
            // A single dot stays — a click without a drag is still a pixel drawn
            // rather than a stroke left out of the record.
            if (Marks is not null)
            {
                // A mark is kept even when nothing was dragged, so a click leaves a dot or a
                // zero-sized box.
                Marks.Add(_drawing);
                SafeEvent.Raise(this, MarksChanged);
            }
        }

        // Cleared whatever the outcome, so the next press always starts from no drag.
        _drawing = null;
        _stroke = null;
        _drag = Drag.None;
        e.Handled = true;
        Invalidate();

        // A press that began on a playable image and is released inside the canvas plays it.
        bool click = _playDown && Playable && new RectangleF(PointF.Empty, Size).Contains(e.Location);
        _playDown = false;
        if (click) SafeEvent.Raise(this, Play);
    }

    private void MoveSplit(PointF at)
    {
        LargeViewerImage? image = _after;
        if (image is null || image.Width <= 0) return;

        ViewBox place = Camera.Place(image.Width, image.Height, MainArea());
        if (place.Width <= 0) return;

        // The split is measured against the drawn image, not the area, so 0.5 is always its
        // middle.
        Split = (at.X - place.X) / place.Width;
        SafeEvent.Raise(this, SplitChanged);
    }

    /// <summary>The on-screen scale of the image itself, for turning a brush's pixel width into image units.</summary>
    private double ImageScale()
    {
        LargeViewerImage? image = _after;
        if (image is null || image.Width <= 0) return 1;
        return Camera.Scale(image.Width, image.Height, MainArea());
    }

    /// <summary>
    /// Where a point on screen is on this image. With <paramref name="clamp"/>, a point outside the image gives
    /// none; without it, a stroke may trail off the edge.
    /// </summary>
    private RegionPoint? ImagePoint(PointF at, bool clamp = true)
    {
        LargeViewerImage? image = _after;
        if (image is null || image.Width <= 0) return null;

        (double x, double y) = Camera.ToImage(at.X, at.Y, image.Width, image.Height, MainArea());
        // A point on the far edge, x equal to the width, still counts as on the image.
        if (clamp && (x < 0 || y < 0 || x > image.Width || y > image.Height)) return null;
        return new RegionPoint(x, y);
    }

    private enum Drag { None, Pan, Split, Mark }
}
