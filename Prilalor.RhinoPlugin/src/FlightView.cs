using Eto.Drawing;
using Eto.Forms;
using System;
using System.Diagnostics;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The render in progress, drawn in its own shape: what it was, colour sweeping across it and a tick on
/// each slot that has come back.
/// </summary>
internal sealed class FlightView : Drawable
{
    /// <summary>
    /// Length of one sweep in seconds; the paint phase is elapsed time modulo this, so the band
    /// restarts every 1.8 s without the timer tracking state.
    /// </summary>
    const double Period = 1.8;

    readonly Stopwatch _clock = Stopwatch.StartNew();
    Image? _before;
    UITimer? _timer;
    int _slots = 1;
    int _landed;

    public int MaxHeight { get; set; } = 320;

    public FlightView(int height)
    {
        Height = height;
        Paint += SafePaint.Wrap(OnPaint);
        SizeChanged += (_, _) => FitHeight();
    }

    /// <summary>The picture as it was; null = not there yet; `landed` = slots finished, counted from the left.</summary>
    public void Show(Image? before, int slots, int landed)
    {
        _before = before;
        // A slot count of zero or less still draws one slot, so the grid math below never divides
        // by zero rows or columns.
        _slots = Math.Max(1, slots);
        // Clamped to 0.._slots, so a report of more finished slots than exist ticks them all and
        // never indexes past the grid.
        _landed = Math.Max(0, Math.Min(_slots, landed));
        FitHeight();
        Invalidate();
    }

    public bool Running
    {
        // Running is true exactly while a timer exists; Stop clears the field, so the getter and
        // the timer never disagree.
        get => _timer is not null;
        set
        {
            if (value == Running) return;
            if (value)
            {
                // About 24 repaints a second; each tick only invalidates, and the sweep position
                // comes from the stopwatch, so a late tick skips ahead rather than slowing the
                // sweep.
                _timer = new UITimer { Interval = 1.0 / 24 };
                _timer.Elapsed += (_, _) => Invalidate();
                _timer.Start();
            }
            else Stop();
            Invalidate();
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Stop();
            _before = null;
        }
        base.Dispose(disposing);
    }

    void Stop() { _timer?.Stop(); _timer?.Dispose(); _timer = null; }

    // The box is shaped like what it holds, up to MaxHeight, so a square render isn't shown letterboxed by
    // its own progress. Two slots sit side by side and share the height.
    void FitHeight()
    {
        // Before the first layout Width is 0, and fitting then would set a height from a zero-wide
        // cell; SizeChanged calls this again once there is a width.
        if (Width <= 0) return;
        // With no picture yet, a 0.62 height-to-width ratio stands in, so the box has a landscape
        // shape until the real one arrives.
        double ratio = _before is { Width: > 0, Height: > 0 } b ? (double)b.Height / b.Width : 0.62d;
        var columns = _slots > 1 ? 2 : 1;
        var rows = (_slots + columns - 1) / columns;
        double cell = (Width - 8d * (columns - 1)) / columns;
        // Example: 3 slots in a 408-wide box gives 2 columns, 2 rows, 200-wide cells; at ratio 0.5
        // that is 2*200*0.5+8 = 208.
        int want = (int)Math.Round(rows * cell * ratio + 8d * (rows - 1));
        want = Math.Max(48, Math.Min(MaxHeight, want));
        // Changes of 2 px or less are ignored so that rounding can't make SizeChanged and
        // FitHeight keep resizing each other.
        if (Math.Abs(want - Height) > 2) Height = want;
    }

    void OnPaint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.AntiAlias = true;
        var columns = _slots > 1 ? 2 : 1;
        var rows = (_slots + columns - 1) / columns;
        float pad = 8;
        float cellW = (Width - pad * (columns - 1)) / columns;
        float cellH = (Height - pad * (rows - 1)) / rows;
        float phase = (float)(_clock.Elapsed.TotalSeconds % Period / Period);
        for (var i = 0; i < _slots; i++)
            Slot(g, new RectangleF(i % columns * (cellW + pad), i / columns * (cellH + pad), cellW, cellH), i < _landed, phase);
    }

    void Slot(Graphics g, RectangleF cell, bool landed, float phase)
    {
        using var frame = GraphicsPath.GetRoundRect(new RectangleF(cell.X + 0.5f, cell.Y + 0.5f, cell.Width - 1, cell.Height - 1), 6f);
        g.FillPath(PanelStyle.Faint(0.07f), frame);

        // The picture as it was. The wipe is drawn over this, not instead of it.
        g.SaveTransform();
        g.SetClip(frame);
        if (_before is { Width: > 0, Height: > 0 } b)
        {
            // Cover scaling: the larger factor fills the whole cell and crops the overflow, and
            // the source rectangle below takes the centred crop.
            float z = Math.Max(cell.Width / b.Width, cell.Height / b.Height);
            float wz = cell.Width / z, hz = cell.Height / z;
            g.ImageInterpolation = ImageInterpolation.High;
            g.DrawImage(b, new RectangleF((b.Width - wz) / 2, (b.Height - hz) / 2, wz, hz), cell);
            // The darker veil on slots still pending is what sets them apart from finished ones.
            g.FillRectangle(Color.FromArgb(0, 0, 0, landed ? 30 : 90), cell);
        }
        if (!landed && Running)
        {
            // The sweep: a bright band running right, wider than the slot so it reads as travelling.
            // The band reads against both the picture behind it and a plain panel, so it is lifted rather
            // than darkened; on a dark theme it is a touch stronger, so it still stands off the dark panel.
            float band = cell.Width * 0.35f;
            // phase 0 puts the band entirely left of the cell and phase 1 entirely right, so it
            // enters and leaves cleanly; the clip keeps it inside the frame.
            float x = cell.X - band + phase * (cell.Width + band * 2);
            Color peak = Color.FromArgb(255, 255, 255, PanelStyle.Dark || _before is not null ? 70 : 140);
            Color clear = Color.FromArgb(255, 255, 255, 0);
            using (var front = new LinearGradientBrush(clear, peak, new PointF(x - band / 2, 0), new PointF(x, 0)))
                g.FillRectangle(front, new RectangleF(x - band / 2, cell.Y, band / 2, cell.Height));
            using (var back = new LinearGradientBrush(peak, clear, new PointF(x, 0), new PointF(x + band / 2, 0)))
                g.FillRectangle(back, new RectangleF(x, cell.Y, band / 2, cell.Height));
        }
        g.ResetClip();
        // Clip and transform are restored before the tick, so the tick is not clipped to the
        // rounded frame.
        g.RestoreTransform();

        if (!landed) return;

        // A slot that has landed gets a tick in the middle.
        float half = Math.Min(12, cell.Height / 4);
        var at = new PointF(cell.X + cell.Width / 2, cell.Y + cell.Height / 2);
        g.FillEllipse(PanelStyle.Accent, new RectangleF(at.X - half, at.Y - half, half * 2, half * 2));
        using (var tick = new Pen(Colors.White, 2f))
        {
            g.DrawLine(tick, at.X - half * 0.45f, at.Y, at.X - half * 0.1f, at.Y + half * 0.35f);
            g.DrawLine(tick, at.X - half * 0.1f, at.Y + half * 0.35f, at.X + half * 0.5f, at.Y - half * 0.35f);
        }
    }
}
