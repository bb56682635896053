/*
 * Draws a row of equal-width text cells and keeps at most one selected. A mouse press picks the
 * cell under the pointer and Left/Right step the selection; both go through Pick, the only path
 * that raises SelectedIndexChanged. Setting SelectedIndex from code turns out-of-range values into
 * -1 and repaints without raising the event. Hover and pressed state only change how cells are
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// One control, many choices, with at most one highlighted. The mutual exclusion lives
/// in the control, not in caller discipline, so a caller cannot get it wrong.
/// </summary>
internal sealed class SegmentedControl : Drawable
{
    private readonly IReadOnlyList<string> _labels;
    private readonly Font _font = PanelStyle.OwnFont();

    /// <summary>
    /// -1 means no cell; _hover also uses -1 once the pointer has left.
    /// </summary>
    private int _selected = -1;
    private int _hover = -1;
    private bool _pressed;

    public SegmentedControl(System.Collections.Generic.IEnumerable<string> labels)
    {
        _labels = labels.ToList();
        Height = 32;
        // Starting width of 32 pixels per label, and still 32 with no labels.
        Width = 32 * Math.Max(1, _labels.Count);
        CanFocus = true;
        Cursor = Cursors.Pointer;

        Paint += SafePaint.Wrap(OnPaint);

        MouseMove += (_, e) => Hover(IndexAt(e.Location.X));
        MouseLeave += (_, _) => { _pressed = false; Hover(-1); };
        MouseDown += (_, e) =>
        {
            if (e.Buttons != MouseButtons.Primary || !Enabled) return;
            e.Handled = true;
            _pressed = true;
            // The choice is made on press, not release; MouseUp only clears the pressed look.
            Pick(IndexAt(e.Location.X));
            Invalidate();
        };
        MouseUp += (_, _) => { _pressed = false; Invalidate(); };
        KeyDown += (_, e) =>
        {
            if (!Enabled) return;
            // With nothing selected, both Left (Max(0, -2)) and Right (Min(Count - 1, 0)) land on
            // the first cell.
            if (e.Key == Keys.Left) Pick(Math.Max(0, _selected - 1));
            else if (e.Key == Keys.Right) Pick(Math.Min(_labels.Count - 1, _selected + 1));
            else return;
            e.Handled = true;
        };
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();
    }

    public event EventHandler SelectedIndexChanged;

    /// <summary>-1 means nothing highlighted, which is how a selection that belongs to
    /// another mode is shown rather than silently re-pointed.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Any value outside 0..Count-1, including every value when there are no labels,
            // becomes -1.
            int next = value >= 0 && value < _labels.Count ? value : -1;
            if (next == _selected) return;
            _selected = next;
            Invalidate();
        }
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }

    private int IndexAt(float x)
    {
        if (_labels.Count == 0 || Width <= 0) return -1;
        // Width 96 with three labels gives 32-pixel slots, so x = 70 maps to 70 / 32 = 2.19, which
        // becomes 2; x = -40 gives -1 and x = 120 gives 3, and the clamp turns these into 0 and 2.
        return Math.Max(0, Math.Min(_labels.Count - 1, (int)(x / ((float)Width / _labels.Count))));
    }

    private void Hover(int index)
    {
        if (index == _hover) return;
        _hover = index;
        Invalidate();
    }

    private void Pick(int index)
    {
        // Negative indexes and re-picking the current cell return early, so the event fires only
        // on a real change.
        if (index < 0 || index == _selected) return;
        _selected = index;
        Invalidate();
        SafeEvent.Raise(this, SelectedIndexChanged);
    }

    private void OnPaint(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;

        var bounds = new RectangleF(.5f, .5f, Width - 1, Height - 1);
        using var track = GraphicsPath.GetRoundRect(bounds, 6f);

        // Keeping n at least 1 avoids dividing by zero; with no labels the loop draws nothing and
        // only the track outline appears.
        int n = Math.Max(1, _labels.Count);
        float slot = bounds.Width / n;
        for (int i = 0; i < _labels.Count; i++)
        {
            var r = new RectangleF(bounds.X + i * slot, bounds.Y, slot, bounds.Height);
            bool chosen = i == _selected;
            if (chosen)
            {
                // Inset from the track — the selection reads as a chip sitting in it,
                // not as a fill claiming the cell's own corners.
                using var pill = GraphicsPath.GetRoundRect(
                    new RectangleF(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4), 4f);
                // The pressed colour shows only while the pointer is still over the chosen cell.
                g.FillPath(!Enabled ? PanelStyle.Faint(.18f)
                         : _pressed && i == _hover ? PanelStyle.AccentPressed : PanelStyle.Accent, pill);
            }
            else if (i == _hover && Enabled)
            {
                using var pill = GraphicsPath.GetRoundRect(
                    new RectangleF(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4), 4f);
                g.FillPath(PanelStyle.Faint(_pressed ? .12f : .06f), pill);
            }

            var ink = chosen && Enabled ? PanelStyle.OnAccent
                    : Enabled ? PanelStyle.Ink : PanelStyle.DisabledInk;
            string text = PanelStyle.Fit(g, _font, _labels[i], r.Width - 4);
            var size = g.MeasureString(_font, text);
            g.DrawText(_font, ink, new PointF(r.X + (r.Width - size.Width) / 2,
                                              r.Y + (r.Height - size.Height) / 2), text);
        }

        // The outline is drawn last so it sits on top of the cell fills.
        g.DrawPath(HasFocus ? PanelStyle.Accent : PanelStyle.Line, track);
    }
}
