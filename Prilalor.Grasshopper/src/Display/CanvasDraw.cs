using System.ComponentModel;
using System.Drawing;
using Grasshopper.Kernel;
using Prilalor.Core;
using Prilalor.Core.Display;

namespace Prilalor.Grasshopper.Display;

/// <summary>
/// The pieces every picture on the canvas is drawn with: the dark backdrop, the picture itself from
/// the thumbnail cache, the dimming, tags, placeholder words, captions and the frame.
/// </summary>
internal static class CanvasDraw
{
    private static readonly Font Small = new(FontFamily.GenericSansSerif, 7f);
    private static readonly Color Dark = Color.FromArgb(255, 46, 46, 46);
    private static readonly Color Accent = Color.FromArgb(230, 29, 78, 216);

    public static void Backdrop(Graphics g, RectangleF area)
    {
        using var brush = new SolidBrush(Dark);
        g.FillRectangle(brush, area);
    }

    /// <summary>
    /// The picture at <paramref name="path"/>, fitted whole inside <paramref name="area"/>. While it
    /// decodes this gives Loading, and <paramref name="owner"/> is redrawn once it has; a file that
    /// is gone or will not decode gives Unavailable.
    /// </summary>
    public static Shown Image(Graphics g, string path, RectangleF area, IGH_DocumentObject owner, ImageInfo info)
    {
        if (!info.Exists) return Shown.Unavailable;
        Bitmap? bitmap = ThumbnailCache.Get(path, DisplayLayout.DecodeWidth(info.Width, area.Width),
            () => owner.OnDisplayExpired(true), out bool failed);
        if (bitmap is null) return failed ? Shown.Unavailable : Shown.Loading;
        g.DrawImage(bitmap, ToRect(DisplayLayout.FitInside(bitmap.Width, bitmap.Height, ToBox(area))));
        return Shown.Drawn;
    }

    /// <summary>Washes the picture out, for one that is out of date or being redone.</summary>
    public static void Dim(Graphics g, RectangleF area)
    {
        using var brush = new SolidBrush(Color.FromArgb(150, 255, 255, 255));
        g.FillRectangle(brush, area);
    }

    /// <summary>A short label on the picture: top left, or top right in the accent colour when <paramref name="running"/>.</summary>
    public static void Tag(Graphics g, RectangleF area, string text, bool running)
    {
        SizeF size = g.MeasureString(text, Small);
        var box = new RectangleF(running ? area.Right - size.Width - 10 : area.X + 4, area.Y + 4, size.Width + 6, size.Height + 2);
        using var brush = new SolidBrush(running ? Accent : Color.FromArgb(190, 0, 0, 0));
        g.FillRectangle(brush, box);
        g.DrawString(text, Small, Brushes.White, box.X + 3, box.Y + 1);
    }

    /// <summary>Words in the middle of an empty picture.</summary>
    public static void Placeholder(Graphics g, RectangleF area, string text)
    {
        using var brush = new SolidBrush(Color.FromArgb(220, 220, 220));
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(text, Small, brush, RectangleF.Inflate(area, -4, -4), format);
    }

    public static void Outline(Graphics g, RectangleF area)
    {
        using var pen = new Pen(Color.FromArgb(120, 0, 0, 0));
        g.DrawRectangle(pen, area.X, area.Y, area.Width, area.Height);
    }

    /// <summary>A line of small words in a strip, such as how many pictures are not shown.</summary>
    public static void Caption(Graphics g, RectangleF strip, string text)
    {
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.DrawString(text, Small, Brushes.Black, strip, format);
    }

    /// <summary>Opens a picture, a video or an https link in its own app; one that cannot open does nothing.</summary>
    public static void Open(string target)
    {
        try { Desktop.Open(target); }
        catch (Exception e) when (e is ArgumentException or Win32Exception or InvalidOperationException) { }
    }

    public static Box ToBox(RectangleF r) => new(r.X, r.Y, r.Width, r.Height);

    public static RectangleF ToRect(Box b) => new((float)b.X, (float)b.Y, (float)b.W, (float)b.H);
}
