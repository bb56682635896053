using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// Options that show themselves: labelled bubbles in the app's line→solid drawing,
/// in place of a value named only in a list. Owner-drawn, not the platform's
/// buttons — the theme's colors need a host that will accept them, and Rhino's
/// Windows look is a fixed Aero theme that ignores controls of its own. The
/// layout is the pure `RenderExperts.Rows`, so it answers to the tests.
/// </summary>
internal sealed record Chip(string Label, string Value, ExpertGlyph? Glyph = null, string? Tip = null);

/// <summary>
/// A grid of `Chip`s: at least `MinColumns` columns, more as the panel grows wide
/// enough for them, and a keyboard that works the bubbles.
/// </summary>
internal sealed class ChipGrid : Drawable
{
    bool _down;
    readonly Font _font = PanelStyle.OwnFont();
    List<Chip> _chips = [];
    /// <summary>
    /// -1 means no chip selected or hovered.
    /// </summary>
    int _selected = -1, _hover = -1;

    public ChipGrid(int minChipWidth = 80, int minColumns = 2, int chipHeight = 32)
    {
        MinChipWidth = minChipWidth;
        MinColumns = minColumns;
        ChipHeight = chipHeight;
        CanFocus = true;
        Cursor = Cursors.Pointer;
        Height = chipHeight;
        Paint += SafePaint.Wrap(OnPaint);
        SizeChanged += (_, _) => FitHeight();
        MouseMove += (_, e) => Hover(IndexAt(e.Location));
        // Leaving the grid cancels a press, so releasing outside never picks a chip.
        MouseLeave += (_, _) => { _down = false; Hover(-1); };
        MouseDown += (_, e) =>
        {
            if (e.Buttons != MouseButtons.Primary || !Enabled) return;
            e.Handled = true; // the click is ours; leave the host's focus proxy out of it
            _down = true;
            Invalidate();
        };
        MouseUp += (_, e) =>
        {
            e.Handled = true;
            var i = IndexAt(e.Location);
            // A pick needs a press and a release inside the grid; pressing one chip and releasing
            // on another picks the second.
            var pressed = _down && Enabled && i >= 0;
            _down = false;
            Invalidate();
            if (pressed) Pick(i);
        };
        KeyDown += (_, e) =>
        {
            // With no chips the clamp below would get an upper bound of -1, so keys are ignored.
            if (!Enabled || _chips.Count == 0) return;
            var step = 0;
            switch (e.Key)
            {
                case Keys.Left or Keys.Up: step = -1; break;
                case Keys.Right or Keys.Down: step = 1; break;
                default: return;
            }
            // one chip at a time, either axis: with two columns the vertical pair is a real pair, not a wrap
            Pick(Math.Clamp(_selected + step, 0, _chips.Count - 1));
            e.Handled = true;
        };
        GotFocus += (_, _) => Invalidate();
        LostFocus += (_, _) => Invalidate();
    }

    public int MinChipWidth { get; }
    public int MinColumns { get; }
    public int ChipHeight { get; }
    public event EventHandler? ValueChanged;

    /// <summary>
    /// Empty string when nothing is selected or the selection is out of range.
    /// </summary>
    public string Value => _selected < 0 || _selected >= _chips.Count ? "" : _chips[_selected].Value;
    public IReadOnlyList<Chip> Chips => _chips;

    public void Fill(IEnumerable<Chip> chips, string? selected)
    {
        _chips = [.. chips];
        // A selected value not among the chips leaves nothing selected (-1).
        _selected = _chips.FindIndex(c => c.Value == selected);
        FitHeight();
        Invalidate();
    }

    /// <summary>
    /// Selecting in code raises no ValueChanged, unlike a user pick.
    /// </summary>
    public void Select(string value)
    {
        var i = _chips.FindIndex(c => c.Value == value);
        if (i == _selected) return;
        _selected = i;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void Dispose(bool disposing) { if (disposing) _font.Dispose(); base.Dispose(disposing); }

    /// <summary>
    /// Columns that fit the width, never fewer than MinColumns; e.g. width 264, gap 8, min width
    /// 80: (264+8)/88 = 3 columns.
    /// </summary>
    int Columns => Math.Max(MinColumns, Width <= 0 ? MinColumns : (Width + Gap) / (MinChipWidth + Gap));
    static int Gap => PanelStyle.Unit;

    void FitHeight()
    {
        // At least one row, so an empty grid keeps one chip's height.
        var rows = Math.Max(1, RenderExperts.Rows(_chips.Count, Columns));
        // E.g. 3 rows of 32 with gap 8: 3*32 + 2*8 = 112.
        var wanted = rows * ChipHeight + (rows - 1) * Gap;
        if (Height != wanted) Height = wanted;
    }

    RectangleF Cell(int i)
    {
        var columns = Columns;
        // E.g. width 264, 3 columns, gap 8: (264-16)/3 ≈ 82.7 per cell.
        var w = (float)(Width - Gap * (columns - 1)) / columns; // the row splits itself evenly
        return new RectangleF(i % columns * (w + Gap), i / columns * (ChipHeight + Gap), w, ChipHeight);
    }
    /// <summary>
    /// -1 when the point is over no chip, including gaps between cells.
    /// </summary>
    int IndexAt(PointF p) { for (var i = 0; i < _chips.Count; i++) if (Cell(i).Contains(p)) return i; return -1; }

    void Hover(int index)
    {
        if (index == _hover) return;
        _hover = index;
        ToolTip = index >= 0 ? _chips[index].Tip : null;
        Invalidate();
    }

    void Pick(int index)
    {
        // Re-picking the current chip raises nothing, so listeners see only real changes.
        if (index < 0 || index == _selected) return;
        _selected = index;
        Invalidate();
        SafeEvent.Raise(this, ValueChanged);
    }

    void OnPaint(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.AntiAlias = true;
        for (var i = 0; i < _chips.Count; i++)
        {
            var chip = _chips[i];
            var cell = Cell(i);
            // Inset by half a pixel so 1-pixel outlines fall on whole pixels rather than blurring
            // across two.
            var r = new RectangleF(cell.X + 0.5f, cell.Y + 0.5f, cell.Width - 1, cell.Height - 1);
            using var round = GraphicsPath.GetRoundRect(r, PanelStyle.Radius);
            var selected = i == _selected;
            var hover = i == _hover && Enabled;
            if (selected) g.FillPath(Enabled ? PanelStyle.Eto(PanelStyle.Palette.Picked) : new Color(PanelStyle.Accent, 0.06f), round);
            else if (hover) g.FillPath(PanelStyle.Faint(_down ? 0.12f : 0.06f), round);
            if (selected) using (var ring = new Pen(PanelStyle.Accent, 1.5f)) g.DrawPath(ring, round);
            else g.DrawPath(HasFocus && hover ? PanelStyle.Accent : PanelStyle.Faint(Enabled ? 0.2f : 0.1f), round);
            var ink = !Enabled ? PanelStyle.DisabledInk : selected ? PanelStyle.AccentText : PanelStyle.Ink;
            var x = r.X + PanelStyle.Unit;
            // the drawing and the words say it twice on purpose — the look survives hosts that strip either cue
            if (chip.Glyph is { } glyph)
            {
                // Glyph is at most 16 and keeps 4 pixels clear above and below in shorter chips.
                var size = Math.Min(16, r.Height - 8);
                PanelGlyphs.Expert(g, glyph, new RectangleF(x, r.Y + (r.Height - size) / 2, size, size), ink);
                x += size + 6;
            }
            var maxW = r.Right - x - 4; // the bubble's own padding holds its words off the rim
            var text = PanelStyle.Fit(g, _font, chip.Label, maxW);
            var ts = g.MeasureString(_font, text);
            // With a glyph the text follows it at the left, since the glyph already takes the
            // start.
            var tx = chip.Glyph is null ? r.X + (r.Width - ts.Width) / 2 : x; // centered when there is no glyph
            g.DrawText(_font, ink, new PointF(tx, r.Y + (r.Height - ts.Height) / 2), text);
        }
    }
}
