using System;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The account pill, sitting opposite the title. It owns its click rather than relying
/// on an overlaid click region, so it can take keyboard focus.
/// </summary>
internal sealed class PillButton : Drawable
{
    private string _text;
    private bool _hover;
    private bool _down;

    // The widest balance the pill makes room for, so its width doesn't move as the
    // account answers.
    private const string MinText = "88,888 credits";

    private readonly Font _font = PanelStyle.OwnFont();

    public PillButton(string text)
    {
        _text = text;
        Height = 24;
        CanFocus = true;
        Cursor = Cursors.Pointer;

        Paint += SafePaint.Wrap(OnPaint);
        MouseEnter += (_, _) => Hover(true);
        // Leaving cancels the press, so a release outside never fires Click.
        MouseLeave += (_, _) => { _down = false; Hover(false); };
        MouseDown += (_, e) =>
        {
            if (e.Buttons != MouseButtons.Primary) return;
            _down = true;
            e.Handled = true;
            Invalidate();
        };
        MouseUp += (_, e) =>
        {
            e.Handled = true;
            bool inside = _down && new RectangleF(PointF.Empty, Size).Contains(e.Location);
            _down = false;
            Invalidate();
            if (inside) SafeEvent.Raise(this, Click);
        };
        KeyDown += (_, e) =>
        {
            if (e.Key is not (Keys.Space or Keys.Enter)) return;
            e.Handled = true;
            SafeEvent.Raise(this, Click);
        };
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();

        // Sized now, not when the first text update arrives, so the pill starts at its
        // floor width.
        Fit();
    }

    public event EventHandler Click;

    public string Text
    {
        get => _text;
        set
        {
            if (_text == value) return;
            _text = value;
            Fit();
            Invalidate();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }

    private void Fit()
    {
        // Floor: the widest balance, so the pill never narrows as the balance updates. Measured
        // rather than counted, because digit widths vary with the typographic settings.
        int floor = Math.Max(PanelStyle.WidthFor(_font, MinText) - 8, PanelStyle.WidthFor(_font, _text) - 8);
        // Width only ever grows here, so a shorter balance leaves the pill as it was.
        if (floor > Width) Width = floor;
    }

    private void Hover(bool hover)
    {
        if (_hover == hover) return;
        _hover = hover;
        Invalidate();
    }

    private void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;

        using var path = GraphicsPath.GetRoundRect(
            new RectangleF(.5f, .5f, Width - 1, Height - 1), (Height - 1) / 2f);
        g.FillPath(_down ? PanelStyle.Faint(.20f) : _hover ? PanelStyle.Faint(.14f) : PanelStyle.Raised, path);
        if (HasFocus) g.DrawPath(PanelStyle.Accent, path);

        // Keeps 8 px clear on each side; longer text is cut to fit.
        string text = PanelStyle.Fit(g, _font, _text, Width - 16);
        SizeF s = g.MeasureString(_font, text);
        g.DrawText(_font, PanelStyle.Ink, new PointF((Width - s.Width) / 2, (Height - s.Height) / 2), text);
    }
}
