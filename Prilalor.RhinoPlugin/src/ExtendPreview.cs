using Eto.Drawing;
using Eto.Forms;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// A crop-frame preview: the picture's shape against the chosen canvas, so the renewed sizes
/// read as a decision rather than a number. Small, quiet, and never showing a photograph.
/// </summary>
internal sealed class ExtendPreview : Drawable
{
    private (int Width, int Height) _image = (16, 9);
    private string _target = "16:9";

    public ExtendPreview()
    {
        Height = 96;
        Paint += SafePaint.Wrap(OnPaint);
    }

    public (int Width, int Height) Image
    {
        set
        {
            // A zero or negative side would divide by zero in the aspect below, so such a size
            // falls back to 16 by 9 rather than being kept.
            _image = value.Width > 0 && value.Height > 0 ? value : (16, 9);
            Invalidate();
        }
    }

    public string Target
    {
        set
        {
            // Setting the same ratio again skips the repaint.
            if (_target == value) return;
            _target = value;
            Invalidate();
        }
    }

    private void OnPaint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.AntiAlias = true;

        // Anything that is not two numbers around one colon, such as "auto" or "4:3:1", falls back
        // to 16 by 9 for that side.
        var parts = _target.Split(':');
        float rw = parts.Length == 2 && float.TryParse(parts[0], out float a) ? a : 16f;
        float rh = parts.Length == 2 && float.TryParse(parts[1], out float b) ? b : 9f;

        // the canvas, fitted to what is drawn here
        var host = new SizeF(Width - 4, Height - 4);
        // The canvas fills whichever side runs out first, leaving two pixels each side; a 100 by
        // 96 control at 16:9 gives a scale of min(96/16, 92/9) = 6, so a 96 by 54 canvas.
        float scale = Math.Min(host.Width / rw, host.Height / rh);
        var canvas = new RectangleF((Width - (rw * scale)) / 2f, (Height - (rh * scale)) / 2f,
            rw * scale, rh * scale);

        // the picture's own shape, centred on the canvas
        float imgAspect = (float)_image.Width / _image.Height;
        // The picture fits inside the canvas by the same rule: a 4:3 image on that 96 by 54 canvas
        // becomes 72 by 54, with bars left and right.
        float fit = Math.Min(canvas.Width, canvas.Height * imgAspect);
        float pw = fit, ph = fit / imgAspect;
        var picture = new RectangleF(
            canvas.X + ((canvas.Width - pw) / 2f), canvas.Y + ((canvas.Height - ph) / 2f), pw, ph);

        g.FillRectangle(new Color(PanelStyle.Accent, 0.08f), canvas);
        g.FillRectangle(PanelStyle.Faint(0.22f), picture);

        using Pen edge = new(PanelStyle.Accent, 1.5f)
        {
            DashStyle = new DashStyle(0f, [3f, 3f]),
        };
        // Only the canvas gets the dashed edge, so the picture reads as sitting inside the frame.
        g.DrawRectangle(edge, canvas);
    }
}
