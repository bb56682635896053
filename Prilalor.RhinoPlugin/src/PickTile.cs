/*
 * An owner-drawn base for selectable cards. A subclass supplies Draw, which is told the pointer is
 * hovering only while the control is enabled. A primary press arms _down, and the matching release
 * raises Click through SafeEvent. Space or Enter raises Click straight away. A right-click raises
 * MenuRequested instead. Selection and keyboard focus only change the border Outline draws, and
 * every state change repaints.
 */
using Eto.Drawing;
using Eto.Forms;
using System;

namespace Prilalor.RhinoPlugin;

/// <summary>A card you pick: a layout, a style, a move. Drawn, not a native control.</summary>
internal abstract class PickTile : Drawable
{
    bool _hover;
    bool _down;
    bool _selected;

    protected PickTile()
    {
        CanFocus = true;
        Cursor = Cursors.Pointer;
        Paint += SafePaint.Wrap((_, e) => Draw(e.Graphics, _hover && Enabled));
        MouseEnter += (_, _) => Hover(true);
        // Clearing _down when the pointer leaves means a press dragged out and back in does not
        // click on release.
        MouseLeave += (_, _) => { _down = false; Hover(false); };
        MouseDown += (_, e) =>
        {
            // A right-click is swallowed only when MenuRequested has a listener; otherwise it goes
            // on unhandled like any non-primary button.
            if (e.Buttons == MouseButtons.Alternate && MenuRequested is { } menu)
            {
                e.Handled = true;
                menu(this, EventArgs.Empty);
                return;
            }
            if (e.Buttons != MouseButtons.Primary) return;
            _down = true;
            Invalidate();
            e.Handled = true;
        };
        MouseUp += (_, e) =>
        {
            e.Handled = true;
            // A click needs all three: the press started on this card, the card is enabled, and
            // the release point is inside its own bounds.
            var select = _down && Enabled && new RectangleF(PointF.Empty, Size).Contains(e.Location);
            _down = false;
            Invalidate();
            if (select) SafeEvent.Raise(this, Click);
        };
        KeyDown += (_, e) =>
        {
            // Keyboard activation skips the pressed state entirely and raises Click at once.
            if (e.Key is not (Keys.Space or Keys.Enter) || !Enabled) return;
            e.Handled = true;
            SafeEvent.Raise(this, Click);
        };
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();
    }

    /// <summary>Chose this one. Raised by this control itself, not by its children.</summary>
    public event EventHandler? Click;

    /// <summary>Raised on a right-click, not a context-menu request: those arrive from the keyboard as well.</summary>
    public event EventHandler? MenuRequested;

    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value) return;
            _selected = value;
            Invalidate();
        }
    }

    protected bool Pressed => _down;

    protected abstract void Draw(Graphics g, bool hover);

    protected void Outline(Graphics g, RectangleF box)
    {
        using var path = GraphicsPath.GetRoundRect(box, 6f);
        // Selected draws a 2px accent border, focus alone a 1px one, and neither draws the faint
        // outline.
        if (_selected || HasFocus)
        {
            using var pen = new Pen(PanelStyle.Accent, _selected ? 2f : 1f);
            g.DrawPath(pen, path);
        }
        else g.DrawPath(PanelStyle.Faint(0.15f), path);
    }

    void Hover(bool hover)
    {
        if (_hover == hover) return;
        _hover = hover;
        Invalidate();
    }
}
