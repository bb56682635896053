using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Prilalor.Core.Jobs;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core.Display;

namespace Prilalor.RhinoPlugin;

// The session's prior results as a row of tiles under the viewer. Each picture is drawn
// contain-fit to its own aspect; tiles are sized from the first picture whose size is known.
// A tile without a picture shows its number. Clicking a tile other than the shown one picks it.
sealed class LargeViewerStrip : Drawable
{
    const int TileHeight = 72;

    readonly Font _font = PanelStyle.OwnFont(0, false);
    string _selected;
    readonly List<(HistoryItem Item, LargeViewerImage Image, RectangleF Rect)> _tiles = new();

    public LargeViewerStrip()
    {
        Height = TileHeight;
        // Hidden until Show is first called.
        Visible = false;
        Cursor = Cursors.Pointer;
        Paint += SafePaint.Wrap(OnPaint);
        MouseDown += SafeEvent.Wrap<MouseEventArgs>(OnDown);
        SizeChanged += (_, _) => Arrange();
    }

    public event EventHandler<HistoryItem> Picked;

    public void Show(IReadOnlyList<(HistoryItem Item, LargeViewerImage Image)> tiles, string selected)
    {
        // Handlers from the previous set are removed first so a replaced image cannot keep
        // invalidating this strip.
        foreach (var (_, img, _) in _tiles)
            if (img != null) img.Ready -= OnReady;
        _tiles.Clear();
        foreach (var (item, img) in tiles)
        {
            _tiles.Add((item, img, RectangleF.Empty));
            if (img != null) img.Ready += OnReady;
        }
        _selected = selected;
        // A single render needs no strip.
        Visible = _tiles.Count > 1;
        Arrange();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }

    void OnReady(object sender, EventArgs e) => Invalidate();

    // Tile width follows the picture's own aspect, clamped between 0.75 and 2.5 times the height.
    void Arrange()
    {
        var first = _tiles.Select(t => t.Image).FirstOrDefault(i => i is { Width: > 0, Height: > 0 });
        // With no known size yet, tiles start at 3:2 and do not change until Show or a resize
        // calls Arrange again.
        float ar = first == null ? 1.5f : (float)first.Width / first.Height;
        // With a 3:2 picture: th is 68, so w is 102, inside the 51 to 170 range the clamp allows.
        float th = TileHeight - 4, w = Math.Max(th * 0.75f, Math.Min(th * 2.5f, th * ar));
        for (int i = 0; i < _tiles.Count; i++)
            _tiles[i] = (_tiles[i].Item1, _tiles[i].Image, new RectangleF(2 + i * (w + 8), 2, w, th));
    }

    void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.ImageInterpolation = ImageInterpolation.High;
        // Device pixels, so the cut asked for matches the screen's real resolution.
        float devicePx = Math.Max(1f, ParentWindow?.Screen?.LogicalPixelSize ?? 1f);
        for (int i = 0; i < _tiles.Count; i++)
        {
            var (item, img, r) = _tiles[i];
            g.FillRectangle(PanelStyle.Faint(0.08f), r);
            var bmp = img?.Best(r.Width * devicePx);
            // Without a known size the fit cannot be worked out, so the numbered placeholder shows
            // even if a bitmap came back.
            if (bmp != null && img.Width > 0 && img.Height > 0)
            {
                // Contain-fit: with a 102 by 68 tile and a 2000 by 1000 picture, fit is 0.051 and
                // the picture draws 102 by 51, centred.
                float fit = Math.Min(r.Width / img.Width, r.Height / img.Height);
                var drawn = new SizeF(img.Width * fit, img.Height * fit);
                g.DrawImage(bmp, new RectangleF(r.X + (r.Width - drawn.Width) / 2f, r.Y + (r.Height - drawn.Height) / 2f, drawn.Width, drawn.Height));
            }
            else
            {
                // Numbers are one-based and invariant, so they read the same under every culture.
                string number = (i + 1).ToString(CultureInfo.InvariantCulture);
                var sz = g.MeasureString(_font, number);
                g.DrawText(_font, PanelStyle.Quiet, new PointF(r.X + (r.Width - sz.Width) / 2f, r.Y + (r.Height - sz.Height) / 2f), number);
            }
            bool on = item.RenderId == _selected;
            using var pen = new Pen(on ? PanelStyle.Ink : PanelStyle.Faint(0.2f), on ? 2 : 1);
            g.DrawRectangle(pen, r);
        }
    }

    void OnDown(object sender, MouseEventArgs e)
    {
        foreach (var (item, _, r) in _tiles)
            if (r.Contains(e.Location))
            {
                // The click is consumed even on the selected tile, so it does not pass through to
                // the parent.
                e.Handled = true;
                // Re-picking what is already shown does nothing.
                if (item.RenderId != _selected) SafeEvent.Raise(this, Picked, item);
                return;
            }
    }
}
