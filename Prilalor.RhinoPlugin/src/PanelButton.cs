using System;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The panel's button, drawn by hand. Eto's native button knows system color changes but
/// not the theme, and sizes to its own padding rather than the text, so the panel owns
/// both: fill, border, ink, focus ring and metrics, all from one place.
///
/// Styled buttons are never offered their native default shape. Pressing Enter where a
/// form has no default button beeps, because the keystroke finds nothing to press; a
/// drawn button that isn’t keyboard-focusable is exactly that.
/// </summary>
internal sealed class PanelButton : Drawable
{
    private string _text;

    // Owned font, disposed with the control.
    private readonly Font _font = PanelStyle.OwnFont();

    private bool _hover;
    private bool _down;
    private bool _primary;
    private bool _menu;
    private bool _row;

    /// <summary>The whole widened row is the clickable surface; its text splits at a tab.</summary>
    public bool Row
    {
        get => _row;
        set => Set(ref _row, value);
    }

    public PanelButton(string text, bool primary = false)
    {
        _text = text;
        _primary = primary;
        Height = 32;
        CanFocus = true;
        Cursor = Cursors.Pointer;

        Paint += SafePaint.Wrap(OnPaint);
        MouseEnter += (_, _) => Set(ref _hover, true);
        // Leaving clears the press, so moving out and back in before releasing does not fire.
        MouseLeave += (_, _) => { Set(ref _down, false); Set(ref _hover, false); };
        MouseDown += (_, e) =>
        {
            // Only the primary button arms a press; any other button leaves _down false, so its
            // release never fires.
            if (e.Buttons != MouseButtons.Primary) return;
            Set(ref _down, true);
            e.Handled = true;
        };
        MouseUp += (_, e) =>
        {
            // Fires only if the press began here and the release lands inside the bounds; dragging
            // off and releasing does nothing.
            bool inside = _down && new RectangleF(PointF.Empty, Size).Contains(e.Location);
            Set(ref _down, false);
            e.Handled = true;        // so the form has no native default to press instead
            if (inside) Fire();
        };
        KeyDown += (_, e) =>
        {
            // Space and Enter both fire, and the key is marked handled so it goes no further.
            if (e.Key is not (Keys.Space or Keys.Enter)) return;
            e.Handled = true;
            Fire();
        };
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();
    }

    public event EventHandler Click;

    public string Text
    {
        get => _text;
        set { if (_text == value) return; _text = value; Invalidate(); }
    }

    public bool Primary
    {
        get => _primary;
        set => Set(ref _primary, value);
    }

    public bool Menu
    {
        get => _menu;
        set => Set(ref _menu, value);
    }

    /// <summary>
    /// The extra 16 matches the chevron space that OnPaint reserves when Menu is set.
    /// </summary>
    public int NeededWidth => PanelStyle.WidthFor(_font, _text, _menu ? 16 : 0);

    /// <summary>Sizes the button to its text, so width stops being a decision at each call site.</summary>
    public PanelButton Fit()
    {
        Width = NeededWidth;
        return this;
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Pointer : Cursors.Default;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }

    private void Fire()
    {
        // Keyboard and mouse both come through here, so a disabled button never raises Click.
        if (Enabled) SafeEvent.Raise(this, Click);
    }

    /// <summary>
    /// Repaints only on an actual change, so repeated hover or press events cost nothing.
    /// </summary>
    private void Set(ref bool field, bool value)
    {
        if (field == value) return;
        field = value;
        Invalidate();
    }

    private void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        // Half-pixel inset, so the one-pixel border lands on whole pixels.
        using var path = GraphicsPath.GetRoundRect(
            new RectangleF(.5f, .5f, Width - 1, Height - 1), 6f);

        // Row mode ignores Primary and Menu entirely and paints only the two-column row.
        if (_row) { PaintRow(g, path); return; }

        Color ink;
        if (_primary)
        {
            var fill = !Enabled ? PanelStyle.Faint(.10f)
                     : _down ? PanelStyle.AccentPressed
                     : _hover ? PanelStyle.AccentHover
                     : PanelStyle.Accent;
            g.FillPath(fill, path);
            // The focus ring on a primary button is faint ink, because an accent ring would vanish
            // against the accent fill.
            if (HasFocus && Enabled) g.DrawPath(PanelStyle.Faint(.5f), path);
            ink = Enabled ? PanelStyle.OnAccent : PanelStyle.DisabledInk;
        }
        else
        {
            if (Enabled && (_hover || _down)) g.FillPath(PanelStyle.Faint(_down ? .12f : .06f), path);
            g.DrawPath(HasFocus && Enabled ? PanelStyle.Accent : Enabled ? PanelStyle.Line : PanelStyle.Faint(.14f), path);
            ink = Enabled ? PanelStyle.Ink : PanelStyle.DisabledInk;
        }

        // Menu buttons centre their label in what's left of the row, but keep a minimum
        // margin.
        int chevron = _menu ? 16 : 0;
        // Leaves 16 px of margin plus the chevron column; e.g. Width 120 with a menu gives 88 px
        // for the label.
        int textRight = Width - 16 - chevron;
        string text = PanelStyle.Fit(g, _font, _text, textRight);
        SizeF s = g.MeasureString(_font, text);
        // Centres within the width less the chevron, but never closer than 8 px to the left edge;
        // e.g. (120 - 16 - 60) / 2 = 22.
        float x = Math.Max(8, (Width - chevron - s.Width) / 2);
        g.DrawText(_font, ink, new PointF(x, (Height - s.Height) / 2), text);

        if (!_menu) return;
        // A V with its point at (Width - 14, cy + 2) and arms 3.5 px to each side, 3.5 px higher.
        float mx = Width - 14f, cy = Height / 2f;
        using var pen = new Pen(ink, 1.5f);
        g.DrawLine(pen, mx - 3.5f, cy - 1.5f, mx, cy + 2);
        g.DrawLine(pen, mx, cy + 2, mx + 3.5f, cy - 1.5f);
    }

    /// <summary>
    /// Full-width row: label at the left, detail at the right in the quiet ink. The whole
    /// row is the click target.
    /// </summary>
    private void PaintRow(Graphics g, IGraphicsPath path)
    {
        if (Enabled && (_hover || _down)) g.FillPath(PanelStyle.Faint(_down ? .12f : .07f), path);
        if (HasFocus && Enabled) g.DrawPath(PanelStyle.Accent, path);
        Color ink = Enabled ? PanelStyle.Ink : PanelStyle.DisabledInk;
        Color quiet = Enabled ? PanelStyle.Quiet : PanelStyle.DisabledInk;

        // The label and its detail are drawn as separate columns.
        var (label, detail) = PanelText.RowParts(_text);

        const float inset = 12f;
        // With no detail, nothing is measured and the label gets the full width between the
        // insets.
        var detailSize = detail.Length == 0 ? SizeF.Empty : g.MeasureString(_font, detail);
        // Both insets and an 8 px gap before the detail come off; e.g. 200 - 24 - (40 + 8) = 128
        // px for the label.
        float textRight = Width - inset * 2 - (detail.Length == 0 ? 0 : detailSize.Width + 8);
        string fit = PanelStyle.Fit(g, _font, label, (int)textRight);
        var size = g.MeasureString(_font, fit);
        g.DrawText(_font, ink, new PointF(inset, (Height - size.Height) / 2), fit);

        if (detail.Length == 0) return;
        g.DrawText(_font, quiet, new PointF(Width - inset - detailSize.Width, (Height - detailSize.Height) / 2), detail);
    }
}
