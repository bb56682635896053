using Eto.Drawing;
using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>The page's drawings of things, so every place that draws a given thing draws the
/// same thing.</summary>
internal static class PanelGlyphs
{
    /// <summary>The video affordance: a round back-light with a triangle.</summary>
    public static void Play(Graphics g, PointF center, float radius, bool hover = false)
    {
        g.AntiAlias = true;
        var disc = new RectangleF(center.X - radius, center.Y - radius, radius * 2, radius * 2);
        // Hover only deepens the disc's alpha, from 140 to 185.
        g.FillEllipse(Color.FromArgb(0, 0, 0, hover ? 185 : 140), disc);
        using (var ring = new Pen(Color.FromArgb(255, 255, 255, 200), 2))
            g.DrawEllipse(ring, disc);

        float size = radius * 0.9f;
        // 0.87 ≈ √3/2, so the triangle is close to equilateral.
        float width = size * 0.87f;
        // The centroid lies a third of the way in from the flat side, so this puts the centroid on
        // the disc's centre.
        float left = center.X - width / 3;   // the optical centre of a triangle is not its bbox
        using var path = new GraphicsPath();
        path.AddLines(new[]
        {
            new PointF(left,         center.Y - size / 2),
            new PointF(left + width, center.Y),
            new PointF(left,         center.Y + size / 2),
        });
        path.CloseFigure();
        g.FillPath(Colors.White, path);
    }

    /// <summary>Draws the picture that names <paramref name="glyph"/> into <paramref name="box"/>.</summary>
    public static void Expert(Graphics g, ExpertGlyph glyph, RectangleF box, Color ink)
    {
        // Glyphs are laid out as fractions of the box, so they scale with any box size.
        float X(float f) => box.X + box.Width * f;
        float Y(float f) => box.Y + box.Height * f;

        // One pen serves every case and is disposed on return.
        using var pen = new Pen(ink, 1.4f);
        switch (glyph)
        {
            case ExpertGlyph.Building:  // two boxes on a base
                g.DrawRectangle(pen, X(.20f), Y(.30f), box.Width * .35f, box.Height * .60f);
                g.DrawRectangle(pen, X(.55f), Y(.50f), box.Width * .25f, box.Height * .40f);
                g.DrawLine(pen, X(.10f), Y(.90f), X(.90f), Y(.90f));
                break;
            case ExpertGlyph.Tree:      // two axes, a square and a stroke from the origin
                g.DrawLine(pen, X(.15f), Y(.15f), X(.15f), Y(.85f));
                g.DrawLine(pen, X(.15f), Y(.85f), X(.85f), Y(.85f));
                g.DrawRectangle(pen, X(.42f), Y(.25f), box.Width * .30f, box.Height * .30f);
                g.DrawLine(pen, X(.15f), Y(.85f), X(.35f), Y(.65f));
                break;
            case ExpertGlyph.Room:      // a lamp on its stand
                g.DrawEllipse(pen, X(.25f), Y(.12f), box.Width * .50f, box.Height * .50f);
                g.DrawLine(pen, X(.50f), Y(.62f), X(.50f), Y(.90f));
                g.DrawLine(pen, X(.15f), Y(.90f), X(.85f), Y(.90f));
                break;
            case ExpertGlyph.Site:      // a sheet with three viewports
                g.DrawRectangle(pen, X(.12f), Y(.12f), box.Width * .76f, box.Height * .76f);
                g.DrawRectangle(pen, X(.25f), Y(.25f), box.Width * .20f, box.Height * .20f);
                g.DrawRectangle(pen, X(.55f), Y(.25f), box.Width * .20f, box.Height * .35f);
                g.DrawRectangle(pen, X(.25f), Y(.58f), box.Width * .20f, box.Height * .17f);
                break;
            case ExpertGlyph.Plan:      // a sheet split by two rules
                g.DrawRectangle(pen, X(.12f), Y(.12f), box.Width * .76f, box.Height * .76f);
                g.DrawLine(pen, X(.50f), Y(.12f), X(.50f), Y(.55f));
                g.DrawLine(pen, X(.12f), Y(.55f), X(.70f), Y(.55f));
                break;
            case ExpertGlyph.Product:   // a box with its top drawn back
                g.DrawRectangle(pen, X(.22f), Y(.35f), box.Width * .56f, box.Height * .50f);
                g.DrawLine(pen, X(.22f), Y(.35f), X(.40f), Y(.15f));
                g.DrawLine(pen, X(.78f), Y(.35f), X(.95f), Y(.15f));
                g.DrawLine(pen, X(.40f), Y(.15f), X(.95f), Y(.15f));
                break;
            case ExpertGlyph.Sofa:      // a clip with its handle and legs
                g.DrawRectangle(pen, X(.15f), Y(.45f), box.Width * .7f, box.Height * .25f);
                g.DrawLine(pen, X(.22f), Y(.45f), X(.22f), Y(.25f));
                g.DrawLine(pen, X(.22f), Y(.25f), X(.78f), Y(.25f));
                g.DrawLine(pen, X(.78f), Y(.25f), X(.78f), Y(.45f));
                g.DrawLine(pen, X(.2f), Y(.70f), X(.2f), Y(.82f));
                g.DrawLine(pen, X(.8f), Y(.70f), X(.8f), Y(.82f));
                break;
            // Any glyph value not listed above falls back to this drawing.
            default:                    // the eyedropper, and what it found
                g.DrawLine(pen, X(.85f), Y(.15f), X(.45f), Y(.55f));
                g.FillEllipse(ink, new RectangleF(X(.20f), Y(.55f), box.Width * .25f, box.Height * .25f));
                g.DrawLine(pen, X(.10f), Y(.90f), X(.60f), Y(.90f));
                break;
        }
    }

    /// <summary>A picture with a plus: a frame holding a mountain and a sun, and the cross that
    /// says bring one in. The mark is drawn rather than lifted, so it stays sharp at any size.</summary>
    public static void ImagePlus(Graphics g, RectangleF box, Color ink, float stroke = 2)
    {
        using var pen = new Pen(ink, stroke);

        // The frame, with its hill laid out inside it in proportion.
        var frame = new RectangleF(box.X, box.Y + box.Height * 0.12f, box.Width * 0.78f, box.Height * 0.7f);
        // The corner radius is never below 2, so small boxes still read as rounded.
        using (var path = GraphicsPath.GetRoundRect(frame, Math.Max(2, box.Width * 0.08f)))
            g.DrawPath(pen, path);
        g.DrawLine(pen, frame.X + frame.Width * 0.10f, frame.Bottom - frame.Height * 0.15f,
                        frame.X + frame.Width * 0.42f, frame.Y + frame.Height * 0.50f);
        g.DrawLine(pen, frame.X + frame.Width * 0.42f, frame.Y + frame.Height * 0.50f,
                        frame.X + frame.Width * 0.62f, frame.Bottom - frame.Height * 0.30f);

        // The sun, and the plus it is hanging next to.
        float sun = box.Width * 0.12f;
        g.DrawEllipse(pen, frame.X + frame.Width * 0.62f, frame.Y + frame.Height * 0.18f, sun, sun);
        // The plus centres at 84% and 78% of the box, and its arm of 14% width reaches out to 98%,
        // which keeps it inside.
        float cx = box.X + box.Width * 0.84f, cy = box.Y + box.Height * 0.78f;
        float arm = box.Width * 0.14f;
        g.DrawLine(pen, cx - arm, cy, cx + arm, cy);
        g.DrawLine(pen, cx, cy - arm, cx, cy + arm);
    }

    /// <summary>Four tiles meeting in the middle: a library.</summary>
    public static void Grid(Graphics g, RectangleF box, Color ink, float stroke = 2)
    {
        using var pen = new Pen(ink, stroke);
        // Cells are sized from the width alone, so the grid is square and the box height is not
        // used. For a 40-wide box, gap is 4.8 and each tile 17.6.
        float gap = box.Width * 0.12f;
        float tile = (box.Width - gap) / 2;
        for (int r = 0; r < 2; r++)
            for (int c = 0; c < 2; c++)
            {
                var cell = new RectangleF(box.X + c * (tile + gap), box.Y + r * (tile + gap), tile, tile);
                using var path = GraphicsPath.GetRoundRect(cell, Math.Max(2, tile * 0.18f));
                g.DrawPath(pen, path);
            }
    }

    /// <summary>A triangle with its stroke and its dot: the warning.</summary>
    public static void Warning(Graphics g, RectangleF box, Color ink)
    {
        // The 1 px inset keeps the stroke within the box. The dot is a fixed 2 px whatever the box
        // size.
        using var pen = new Pen(ink, 1.5f);
        g.DrawPolygon(pen, new[]
        {
            new PointF(box.X + box.Width / 2, box.Y + 1),
            new PointF(box.Right - 1, box.Bottom - 1),
            new PointF(box.X + 1, box.Bottom - 1),
        });
        g.DrawLine(pen, box.X + box.Width / 2, box.Y + box.Height * 0.38f,
                       box.X + box.Width / 2, box.Y + box.Height * 0.68f);
        g.FillEllipse(ink, new RectangleF(box.X + box.Width / 2 - 1, box.Y + box.Height * 0.76f, 2, 2));
    }

    /// <summary>Two outward corners, each with its arrow.</summary>
    public static void Expand(Graphics g, RectangleF box, Pen pen)
    {
        // This method and the ones below draw with the caller's pen, which the caller keeps and
        // disposes.
        float arm = box.Width * 0.3f;
        g.DrawLine(pen, box.X, box.Y, box.X + arm, box.Y + arm);
        g.DrawLine(pen, box.X, box.Y, box.X + arm * 0.8f, box.Y);
        g.DrawLine(pen, box.X, box.Y, box.X, box.Y + arm * 0.8f);
        g.DrawLine(pen, box.Right, box.Bottom, box.Right - arm, box.Bottom - arm);
        g.DrawLine(pen, box.Right, box.Bottom, box.Right - arm * 0.8f, box.Bottom);
        g.DrawLine(pen, box.Right, box.Bottom, box.Right, box.Bottom - arm * 0.8f);
    }

    /// <summary>Down into a tray.</summary>
    public static void Save(Graphics g, RectangleF box, Pen pen)
    {
        float mid = box.X + box.Width / 2;
        // The arrow tip ends at 65% height, just above the tray walls that start at 70%.
        g.DrawLine(pen, mid, box.Y, mid, box.Y + box.Height * 0.65f);
        g.DrawLine(pen, mid - box.Width * 0.25f, box.Y + box.Height * 0.40f, mid, box.Y + box.Height * 0.65f);
        g.DrawLine(pen, mid + box.Width * 0.25f, box.Y + box.Height * 0.40f, mid, box.Y + box.Height * 0.65f);
        g.DrawLine(pen, box.X, box.Y + box.Height * 0.70f, box.X, box.Bottom);
        g.DrawLine(pen, box.X, box.Bottom, box.Right, box.Bottom);
        g.DrawLine(pen, box.Right, box.Bottom, box.Right, box.Y + box.Height * 0.70f);
    }

    /// <summary>A box above a plane: into a space.</summary>
    public static void Place(Graphics g, RectangleF box, Pen pen)
    {
        g.DrawPolygon(pen, new[]
        {
            new PointF(box.X + box.Width * 0.25f, box.Y + box.Height * 0.55f),
            new PointF(box.Right, box.Y + box.Height * 0.55f),
            new PointF(box.X + box.Width * 0.75f, box.Bottom),
            new PointF(box.X, box.Bottom),
        });
        g.DrawRectangle(pen, box.X + box.Width * 0.30f, box.Y, box.Width * 0.40f, box.Height * 0.4f);
    }

    /// <summary>Chevron left: out of a level, back to where you came from.</summary>
    public static void Back(Graphics g, RectangleF box, Pen pen)
    {
        float mid = box.X + box.Width * 0.6f;
        g.DrawLine(pen, mid, box.Y + box.Height * 0.2f, box.X + box.Width * 0.3f, box.Y + box.Height / 2);
        g.DrawLine(pen, box.X + box.Width * 0.3f, box.Y + box.Height / 2, mid, box.Y + box.Height * 0.8f);
    }
}
