/*
 * Owner-drawn tab strip that splits its width evenly among a fixed list of tabs. Mouse and
 * keyboard input both go through Pick, which moves _selected and raises SelectedChanged only when
 * the index actually changes. Setting Selected from code repaints but raises nothing. Each tab can
 * carry a badge, set with SetBadge, that adds a dot, a ring or a count pill after its label and
 * extends its tooltip. Painting measures each label and drops the icon when label, icon and badge
 * don't fit the cell.
 */
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// What Prilalor Image Studio is for, drawn as segmented buttons rather than chrome: the order the window reads
/// in, and the button-bar convention this repository already uses for open-in-Prilalor-Web and for styles.
/// Owner-drawn, so nothing inside it renders as a native box, and its gestures are its own: a click does one
/// thing to the state it shows, and a right-click does not.
/// </summary>
internal sealed class TabBar : Drawable
{
    /// <summary>
    /// IconSide is both the drawn icon's box and the 0–14 coordinate grid DrawIcon plots on;
    /// IconGap plus IconSide make the 20 units the layout reserves for an icon.
    /// </summary>
    const float IconSide = 14, IconGap = 6;

    /// <summary>
    /// _badges and _counts are parallel to _tabs by index. The list is copied once in the
    /// constructor, so their lengths always match.
    /// </summary>
    readonly IReadOnlyList<PanelTab> _tabs;
    readonly TabBadge[] _badges;
    readonly string[] _counts;
    readonly Font _font = PanelStyle.OwnFont(0, bold: false);
    readonly Font _small = PanelStyle.OwnFont(-2, bold: false);
    /// <summary>
    /// _hover and _down use -1 for "no tab".
    /// </summary>
    int _selected;
    int _hover = -1;
    int _down = -1;

    public TabBar(IEnumerable<PanelTab> tabs)
    {
        _tabs = tabs.ToList();
        _badges = new TabBadge[_tabs.Count];
        _counts = new string[_tabs.Count];
        Height = 40;
        CanFocus = true;
        Cursor = Cursors.Pointer;

        Paint += SafePaint.Wrap(OnPaint);
        MouseMove += (_, e) => Hover(IndexAt(e.Location.X));
        MouseLeave += (_, _) => { _down = -1; Hover(-1); };
        MouseDown += (_, e) =>
        {
            if (e.Buttons != MouseButtons.Primary || !Enabled) return;
            e.Handled = true;
            // _down is armed only by a primary press while enabled, so a release without a
            // matching press never picks.
            _down = IndexAt(e.Location.X);
            Invalidate();
        };
        MouseUp += (_, e) =>
        {
            e.Handled = true;
            var index = IndexAt(e.Location.X);
            // IndexAt clamps positions outside the control to the first or last tab, so the
            // Contains check is what stops a release beyond the edge from counting. Pressing on
            // one tab and releasing on another picks nothing.
            var armed = _down >= 0 && _down == index && new RectangleF(PointF.Empty, Size).Contains(e.Location);
            _down = -1;
            Invalidate();
            if (armed) Pick(index);
        };
        KeyDown += (_, e) =>
        {
            if (!Enabled) return;
            // Left and Right clamp at the ends rather than wrapping. Keys outside this set map to
            // -1 and are left unhandled for other controls.
            var next = e.Key switch
            {
                Keys.Left => Math.Max(0, _selected - 1),
                Keys.Right => Math.Min(_tabs.Count - 1, _selected + 1),
                Keys.Home => 0,
                Keys.End => _tabs.Count - 1,
                _ => -1,
            };
            if (next < 0) return;
            e.Handled = true;
            Pick(next);
        };
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();
    }

    public event EventHandler? SelectedChanged;

    public PanelTab Selected
    {
        get => _tabs[_selected];
        set
        {
            // A tab not in the list gives IndexOf -1, which is clamped to the first tab.
            var index = Math.Max(0, _tabs.ToList().IndexOf(value));
            if (index == _selected) return;
            _selected = index;
            Invalidate();
        }
    }

    public void SetBadge(PanelTab tab, TabBadge badge, string count = "")
    {
        var index = _tabs.ToList().IndexOf(tab);
        // A tab not in the list is ignored. An unchanged badge and count return early and skip the
        // repaint.
        if (index < 0 || _badges[index] == badge && _counts[index] == count) return;
        _badges[index] = badge;
        _counts[index] = count;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _font.Dispose();
            _small.Dispose();
        }
        base.Dispose(disposing);
    }

    int IndexAt(float x)
    {
        if (_tabs.Count == 0 || Width <= 0) return -1;
        // With width 300 and 3 tabs each cell is 100: x=250 gives 2, x=350 gives 3 clamped to 2,
        // and x=-5 truncates to 0.
        return Math.Max(0, Math.Min(_tabs.Count - 1, (int)(x / (Width / (float)_tabs.Count))));
    }

    void Hover(int index)
    {
        if (index == _hover) return;
        _hover = index;
        // The tooltip text is built from the tab's badge at the moment the pointer enters it.
        ToolTip = index < 0 ? null : Tip(_tabs[index], _badges[index]);
        Invalidate();
    }

    static string Tip(PanelTab tab, TabBadge badge)
    {
        var text = tab switch
        {
            PanelTab.Result => "The render in progress, and the one shown with what you can do with it",
            PanelTab.History => "Every render on your account: click one to show it",
            _ => "Set up the view, the style and the prompt, then render",
        };
        return badge switch
        {
            TabBadge.Busy => text + ". Rendering now.",
            TabBadge.New => text + ". Something new is here.",
            TabBadge.Count => text + ". New renders are here.",
            _ => text + ".",
        };
    }

    void Pick(int index)
    {
        if (index < 0 || index >= _tabs.Count) return;
        // The tab always repaints, but SelectedChanged fires only on a real change, so re-picking
        // the current tab is silent.
        var changed = index != _selected;
        _selected = index;
        Invalidate();
        if (changed) SafeEvent.Raise(this, SelectedChanged);
    }

    void OnPaint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.AntiAlias = true;
        // Clamping to 1 keeps the cell width finite when there are no tabs.
        var slot = Math.Max(1, _tabs.Count);
        var cell = Width / (float)slot;
        var top = Height - 1;
        for (var i = 0; i < _tabs.Count; i++)
            DrawTab(g, i, new RectangleF(i * cell, 0, cell, top));
        g.FillRectangle(PanelStyle.Faint(0.12f), new RectangleF(0, top, Width, 1));
        // The underline is inset by the smaller of 12 and a sixth of the cell. A 120-wide cell
        // gives an inset of 12 and a 96-wide bar; a 48-wide cell gives 8 and a 32-wide bar.
        var under = Math.Min(12f, cell / 6);
        g.FillRectangle(Enabled ? PanelStyle.Accent : PanelStyle.Faint(0.3f),
            new RectangleF(_selected * cell + under, top - 1, cell - under * 2, 2));
    }

    void DrawTab(Graphics g, int i, RectangleF cell)
    {
        var selected = i == _selected;
        if (Enabled)
        {
            // Only unselected tabs get the hover wash, and it is drawn only while enabled. A
            // pressed tab is a darker 0.10 against 0.05 for hover.
            if (i == _hover || i == _down)
                if (!selected)
                {
                    using var fill = GraphicsPath.GetRoundRect(new RectangleF(cell.X + 4, cell.Y + 4,
                        cell.Width - 8, cell.Height - 8), 6f);
                    g.FillPath(PanelStyle.Faint(i == _down ? 0.10f : 0.05f), fill);
                }
        }
        // The focus ring goes on the selected tab only, since the keys move the selection rather
        // than a separate focus cursor.
        if (selected && HasFocus)
        {
            using var ring = GraphicsPath.GetRoundRect(new RectangleF(cell.X + 3, cell.Y + 3, cell.Width - 6, cell.Height - 6), 6f);
            g.DrawPath(PanelStyle.Accent, ring);
        }

        var ink = !Enabled ? PanelStyle.DisabledInk : selected || i == _hover ? PanelStyle.Ink : PanelStyle.Quiet;
        var text = PanelTabs.Name(_tabs[i]);

        var badge = BadgeWidth(g, i);
        var room = cell.Width - 12;
        var natural = g.MeasureString(_font, text).Width;
        // The icon is kept only if icon, label and badge fit in the cell less 12. With a 120-wide
        // cell the room is 108, so a 70-wide label with a New badge of 10 needs 100 and keeps its
        // icon. Otherwise the icon is dropped and the label is shortened by PanelStyle.Fit to the
        // room left beside the badge.
        var icon = 20 + natural + badge <= room;
        if (!icon) text = PanelStyle.Fit(g, _font, text, room - badge);
        var size = g.MeasureString(_font, text);
        var width = (icon ? 20 : 0) + size.Width + badge;
        var x = cell.X + (cell.Width - width) / 2;
        var mid = cell.Y + cell.Height / 2;
        if (icon)
        {
            DrawIcon(g, _tabs[i], new RectangleF(x, mid - IconSide / 2, IconSide, IconSide), ink);
            x += IconSide + IconGap;
        }
        g.DrawText(_font, ink, new PointF(x, mid - size.Height / 2), text);
        if (badge > 0) DrawBadge(g, i, x + size.Width + 4, mid - size.Height / 2);
    }

    /// <summary>
    /// Each width includes the 4-unit gap DrawBadge leaves after the label. The count pill is at
    /// least IconSide wide, or the text width plus 8 padding.
    /// </summary>
    float BadgeWidth(Graphics g, int i) => _badges[i] switch
    {
        TabBadge.New => 10,
        TabBadge.Busy => 11,
        TabBadge.Count => 4 + Math.Max(IconSide, g.MeasureString(_small, _counts[i]).Width + 8),
        _ => 0,
    };

    void DrawBadge(Graphics g, int i, float x, float top)
    {
        switch (_badges[i])
        {
            case TabBadge.New:
                g.FillEllipse(PanelStyle.Accent, new RectangleF(x, top + 1, 6, 6));
                break;
            case TabBadge.Busy:
                using (var ring = new Pen(PanelStyle.Accent, 1.5f)) g.DrawEllipse(ring, new RectangleF(x, top + 1, 7, 7));
                break;
            case TabBadge.Count:
                var countSize = g.MeasureString(_small, _counts[i]);
                // The pill width is measured the same way as in BadgeWidth, so the centred label
                // and the reserved space agree.
                var plate = new RectangleF(x, top - 1, Math.Max(IconSide, countSize.Width + 8), IconSide);
                using (var round = GraphicsPath.GetRoundRect(plate, 7f)) g.FillPath(PanelStyle.Accent, round);
                g.DrawText(_small, PanelStyle.OnAccent, new PointF(
                    plate.X + (plate.Width - countSize.Width) / 2, plate.Y + (plate.Height - countSize.Height) / 2), _counts[i]);
                break;
        }
    }

    static void DrawIcon(Graphics g, PanelTab tab, RectangleF r, Color ink)
    {
        // One glyph per place, on the same 14pt grid as the styles, so none reads as decoration.
        float X(float v) => r.X + v * r.Width / IconSide;
        // X and Y map the 0–14 grid into r, so the glyphs scale with whatever box they are given.
        float Y(float v) => r.Y + v * r.Height / IconSide;
        using var pen = new Pen(ink, 1.5f);
        switch (tab)
        {
            case PanelTab.Result:   // a frame, with something rising in it
                using (var frame = GraphicsPath.GetRoundRect(new RectangleF(X(1), Y(2), r.Width * 12 / IconSide, r.Height * 10 / IconSide), 2f))
                    g.DrawPath(pen, frame);
                g.DrawLines(pen, new[] { new PointF(X(1.5f), Y(11)), new PointF(X(5.5f), Y(7)), new PointF(X(8.5f), Y(10)), new PointF(X(10), Y(8.5f)), new PointF(X(12.5f), Y(11)) });
                g.FillEllipse(ink, new RectangleF(X(8.6f), Y(4), r.Width * 2 / IconSide, r.Height * 2 / IconSide));
                break;
            case PanelTab.History:   // a clock
                g.DrawEllipse(pen, new RectangleF(X(1), Y(1), r.Width * 12 / IconSide, r.Height * 12 / IconSide));
                g.DrawLines(pen, new[] { new PointF(X(7), Y(3.8f)), new PointF(X(7), Y(7)), new PointF(X(9.4f), Y(8.4f)) });
                break;
            default:                 // what this does: a spark for the AI render
                g.DrawPolygon(pen, new[] { new PointF(X(7), Y(0.8f)), new PointF(X(8.6f), Y(5.4f)), new PointF(X(13.2f), Y(7)), new PointF(X(8.6f), Y(8.6f)), new PointF(X(7), Y(13.2f)), new PointF(X(5.4f), Y(8.6f)), new PointF(X(0.8f), Y(7)), new PointF(X(5.4f), Y(5.4f)) });
                break;
        }
    }
}
