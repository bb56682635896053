/*
 * Draws a drop-down field itself and keeps the choice as an index into a list of labels, with -1
 * meaning nothing is chosen. A primary click, Enter, Space or Alt+Down opens a context menu of
 * check items, while plain Up and Down step through the options without the menu. Every user
 * choice goes through Pick, which ignores an index that is out of range or unchanged and otherwise
 * repaints and raises Picked. Setting SelectedIndex from code only clamps and repaints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// A compact drop-down: a rounded field showing the selected label and a chevron, which opens a
/// menu of the options with the current one checked.
/// </summary>
internal sealed class ChoicePicker : Drawable
{
    private bool _hover;
    private readonly Font _font = PanelStyle.OwnFont(0f, false);

    public ChoicePicker()
    {
        Height = 24;
        Width = 48;
        CanFocus = true;
        Cursor = Cursors.Pointer;
        Paint += SafePaint.Wrap(OnPaint);
        MouseEnter += (_, _) => Hover(true);
        MouseLeave += (_, _) => Hover(false);
        MouseDown += (_, e) =>
        {
            // Only a primary click on an enabled control opens the menu. Taking focus first makes
            // the accent border show while the menu is open.
            if (e.Buttons != MouseButtons.Primary || !Enabled) return;
            e.Handled = true;
            Focus();
            Open();
        };
        KeyDown += (_, e) =>
        {
            if (!Enabled) return;
            // With nothing selected (-1), Up gives Max(0, -2) = 0 and Down gives Min(Count - 1, 0)
            // = 0, so either key picks the first option. With no labels, Down gives -1, which Pick
            // ignores.
            if (e.Key is Keys.Enter or Keys.Space || (e.Key == Keys.Down && e.Alt)) Open();
            else if (e.Key == Keys.Up) Pick(Math.Max(0, _selected - 1));
            else if (e.Key == Keys.Down) Pick(Math.Min(_labels.Count - 1, _selected + 1));
            else return;
            // Keys the picker does not act on return early above, so they stay unhandled and pass
            // on.
            e.Handled = true;
        };
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();
    }

    /// <summary>Fires when the user picks a different option.</summary>
    public event EventHandler? Picked;

    /// <summary>The options shown.</summary>
    public IReadOnlyList<string> Labels
    {
        get => _labels;
        set
        {
            _labels = value.ToList();
            // A selection that is still in range survives a new list. For example, index 3 with a
            // new list of 3 labels becomes -1.
            if (_selected >= _labels.Count) _selected = -1;
            Invalidate();
        }
    }

    /// <summary>The selected option, or -1 while there is none. Setting doesn't fire
    /// <see cref="Picked"/>.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Any value outside 0..Count-1 becomes -1. For example, 5 with three labels clears the
            // selection.
            int clamped = value >= 0 && value < _labels.Count ? value : -1;
            if (clamped == _selected) return;
            _selected = clamped;
            Invalidate();
        }
    }

    private IReadOnlyList<string> _labels = Array.Empty<string>();
    private int _selected = -1;

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Cursor = Enabled ? Cursors.Pointer : Cursors.Default;
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // The font is created per control in the field initialiser, so the control disposes it.
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Tracks the mouse over the control for the hover tint.</summary>
    private void Hover(bool hover)
    {
        if (_hover == hover) return;
        _hover = hover;
        Invalidate();
    }

    /// <summary>Selects an option and fires <see cref="Picked"/>.</summary>
    private void Pick(int index)
    {
        // The early return keeps Picked from firing for a re-pick of the current option.
        if (index < 0 || index >= _labels.Count || index == _selected) return;
        _selected = index;
        Invalidate();
        SafeEvent.Raise(this, Picked);
    }

    private void Open()
    {
        if (_labels.Count == 0) return;
        var menu = new ContextMenu();
        for (int index = 0; index < _labels.Count; index++)
        {
            // The for variable is shared by all iterations, so each click handler needs its own
            // copy to pick the right option.
            int itemIndex = index;
            var item = new CheckMenuItem { Text = _labels[index], Checked = index == _selected };
            item.Click += SafeEvent.Wrap<EventArgs>((_, _) => Pick(itemIndex));
            menu.Items.Add(item);
        }
        // The menu opens at the control's bottom-left corner, just under the field.
        menu.Show(this, new PointF(0, Height));
    }

    private void OnPaint(object? sender, PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.AntiAlias = true;
        // The half-pixel inset centres the one-pixel outline on pixel boundaries inside the
        // control's bounds.
        using var path = GraphicsPath.GetRoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 4f);
        graphics.FillPath(PanelStyle.Field, path);
        if (Enabled && _hover) graphics.FillPath(PanelStyle.Faint(0.06f), path);
        graphics.DrawPath(HasFocus && Enabled ? PanelStyle.Accent : PanelStyle.Line, path);
        var ink = Enabled ? PanelStyle.Ink : PanelStyle.DisabledInk;
        int chevronSpace = 16;
        string label = _selected >= 0 ? _labels[_selected] : "";
        // The text gets the width minus 8 px of padding on each side and 16 px for the chevron. A
        // 48 px control leaves 16 px for the label.
        string shown = PanelStyle.Fit(graphics, _font, label, Width - 8 - 8 - chevronSpace);
        var size = graphics.MeasureString(_font, shown);
        graphics.DrawText(_font, ink, new PointF(8, (Height - size.Height) / 2), shown);
        // A two-stroke chevron at the right.
        float x = Width - 12;
        float y = Height / 2f;
        using var pen = new Pen(Enabled ? PanelStyle.Quiet : PanelStyle.DisabledInk, 1.5f);
        graphics.DrawLine(pen, x - 3.5f, y - 1.5f, x, y + 2);
        graphics.DrawLine(pen, x, y + 2, x + 3.5f, y - 1.5f);
    }
}
