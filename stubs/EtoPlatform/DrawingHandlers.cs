// Stands in for the Eto platform that Rhino supplies to plug-ins: drawing, through System.Drawing (libgdiplus under Mono).
using Eto.Drawing;
using SD = System.Drawing;
using D2 = System.Drawing.Drawing2D;

namespace Eto.StandIn;

/// <summary>Conversions between Eto's drawing values and System.Drawing's.</summary>
static class Sd
{
    public static SD.Color Color(Color c) => SD.Color.FromArgb(c.ToArgb());

    public static Color Eto(SD.Color c) => Drawing.Color.FromArgb(c.ToArgb());

    public static SD.RectangleF Rect(RectangleF r) => new(r.X, r.Y, r.Width, r.Height);

    public static SD.PointF[] Points(IEnumerable<PointF> points) => points.Select(p => new SD.PointF(p.X, p.Y)).ToArray();

    public static SD.Brush Brush(Brush brush) => brush.ControlObject switch
    {
        BrushState { Gradient: { } g } s when g.Start != g.End => new D2.LinearGradientBrush(new SD.PointF(g.Start.X, g.Start.Y), new SD.PointF(g.End.X, g.End.Y), Color(s.Color), Color(g.EndColor)),
        BrushState s => new SD.SolidBrush(Color(s.Color)),
        _ => new SD.SolidBrush(SD.Color.Black),
    };

    public static SD.Pen Pen(Pen pen)
    {
        var s = (PenState)pen.ControlObject;
        using var brush = Brush(s.Brush);
        var sd = new SD.Pen(brush, s.Thickness)
        {
            LineJoin = s.Join switch { PenLineJoin.Bevel => D2.LineJoin.Bevel, PenLineJoin.Round => D2.LineJoin.Round, _ => D2.LineJoin.Miter },
            MiterLimit = s.MiterLimit,
        };
        var cap = s.Cap switch { PenLineCap.Round => D2.LineCap.Round, PenLineCap.Square => D2.LineCap.Square, _ => D2.LineCap.Flat };
        sd.SetLineCap(cap, cap, D2.DashCap.Flat);
        if (s.Dash is { IsSolid: false } dash && dash.Dashes.All(d => d > 0))
        {
            sd.DashPattern = dash.Dashes;
            sd.DashOffset = dash.Offset;
        }
        return sd;
    }

    // One scratch surface to measure text on, outside any paint.
    static readonly SD.Graphics Measurer = SD.Graphics.FromImage(new SD.Bitmap(1, 1));

    public static SizeF Measure(Font font, string text, float width = 0, SD.StringFormat? format = null)
    {
        if (string.IsNullOrEmpty(text)) return new SizeF(0, font.LineHeight);
        // If System.Drawing throws while measuring, the size is estimated as 0.75 × the font size
        // per character, with one line of height, so widths from such a run are only approximate;
        // Eto's own platforms measure with the font.
        try
        {
            lock (Measurer)
            {
                var size = width > 0
                    ? Measurer.MeasureString(text, (SD.Font)font.ControlObject, (int)Math.Ceiling(width), format ?? SD.StringFormat.GenericTypographic)
                    : Measurer.MeasureString(text, (SD.Font)font.ControlObject, SD.PointF.Empty, SD.StringFormat.GenericTypographic);
                return new SizeF(size.Width, Math.Max(size.Height, font.LineHeight));
            }
        }
        catch (Exception) { return new SizeF(text.Length * font.Size * 0.75f, font.LineHeight); }
    }
}

/// <summary>What a brush or pen made here holds (Eto keeps it as the brush's ControlObject).</summary>
sealed class BrushState
{
    public Color Color;
    public (PointF Start, PointF End, Color EndColor)? Gradient;
}

sealed class PenState
{
    public Brush Brush;
    public float Thickness = 1, MiterLimit = 10;
    public PenLineCap Cap;
    public PenLineJoin Join;
    public DashStyle? Dash;
}

public class SolidBrushHandler : Handler
{
    public object Create(Color color) => new BrushState { Color = color };

    public Color GetColor(SolidBrush widget) => ((BrushState)widget.ControlObject).Color;

    public void SetColor(SolidBrush widget, Color color) => ((BrushState)widget.ControlObject).Color = color;
}

public class LinearGradientHandler : Handler
{
    public object Create(Color startColor, Color endColor, PointF startPoint, PointF endPoint)
        => new BrushState { Color = startColor, Gradient = (startPoint, endPoint, endColor) };

    /// <summary>An angled gradient across a rectangle: from its start edge to the opposite one.</summary>
    public object Create(RectangleF rectangle, Color startColor, Color endColor, float angle)
    {
        var a = angle * Math.PI / 180;
        var half = new PointF((float)Math.Cos(a) * rectangle.Width / 2, (float)Math.Sin(a) * rectangle.Height / 2);
        var c = rectangle.Center;
        return Create(startColor, endColor, new PointF(c.X - half.X, c.Y - half.Y), new PointF(c.X + half.X, c.Y + half.Y));
    }
}

public class PenHandler : Handler
{
    static PenState S(Pen pen) => (PenState)pen.ControlObject;

    public object Create(Brush brush, float thickness) => new PenState { Brush = brush, Thickness = thickness };

    public Brush GetBrush(Pen widget) => S(widget).Brush;

    public float GetThickness(Pen widget) => S(widget).Thickness;

    public void SetThickness(Pen widget, float thickness) => S(widget).Thickness = thickness;

    public PenLineCap GetLineCap(Pen widget) => S(widget).Cap;

    public void SetLineCap(Pen widget, PenLineCap lineCap) => S(widget).Cap = lineCap;

    public PenLineJoin GetLineJoin(Pen widget) => S(widget).Join;

    public void SetLineJoin(Pen widget, PenLineJoin lineJoin) => S(widget).Join = lineJoin;

    public float GetMiterLimit(Pen widget) => S(widget).MiterLimit;

    public void SetMiterLimit(Pen widget, float miterLimit) => S(widget).MiterLimit = miterLimit;

    public void SetDashStyle(Pen widget, DashStyle dashStyle) => S(widget).Dash = dashStyle;
}

/// <summary>A font: family, size (points) and style, drawn and measured with System.Drawing at 96 dpi.</summary>
public class FontHandler : Handler
{
    SD.Font? _font;

    public float Size { get; private set; } = 9;

    public FontStyle FontStyle { get; private set; }

    public FontDecoration FontDecoration { get; private set; }

    public string FamilyName { get; private set; } = SD.FontFamily.GenericSansSerif.Name;

    /// <summary>
    /// Every system font is the generic sans-serif family, at 9 points unless a size is given, and
    /// is bold only for Bold and TitleBar. Eto's platforms use the operating system's own font for
    /// each kind.
    /// </summary>
    public void Create(SystemFont systemFont, float? size, FontDecoration decoration)
    {
        Size = size ?? 9;
        FontStyle = systemFont is SystemFont.Bold or SystemFont.TitleBar ? FontStyle.Bold : FontStyle.None;
        FontDecoration = decoration;
    }

    public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration)
    {
        FamilyName = family?.Name ?? FamilyName;
        Size = size;
        FontStyle = style;
        FontDecoration = decoration;
    }

    /// <summary>
    /// The typeface's own weight and slant are dropped and the font is made regular, whereas an Eto
    /// typeface carries its bold or italic into the font.
    /// </summary>
    public void Create(FontTypeface typeface, float size, FontDecoration decoration) => Create(typeface.Family, size, FontStyle.None, decoration);

    public override object ControlObject => _font ??= new SD.Font(FamilyName, Size,
        (FontStyle.HasFlag(FontStyle.Bold) ? SD.FontStyle.Bold : 0) | (FontStyle.HasFlag(FontStyle.Italic) ? SD.FontStyle.Italic : 0)
        | (FontDecoration.HasFlag(FontDecoration.Underline) ? SD.FontStyle.Underline : 0), SD.GraphicsUnit.Point);

    /// <summary>
    /// These metrics are fixed fractions of the size at 96 dpi, not values read from the font. A
    /// 9-point font is 12 px, which gives a LineHeight of 14.04, an Ascent of 11.16 and a Descent
    /// of 2.88. Eto's platforms read these metrics from the actual font.
    /// </summary>
    float Pixels => Size * 96 / 72;

    public float LineHeight => Pixels * 1.17f;

    public float Ascent => Pixels * 0.93f;

    public float Descent => Pixels * 0.24f;

    public float Baseline => Ascent;

    public float XHeight => Pixels * 0.53f;

    public float Leading => 0;

    public float UnderlinePosition => Pixels * 0.1f;

    public float UnderlineThickness => Math.Max(1, Pixels / 14);

    public SizeF MeasureString(string text) => Sd.Measure((Font)Widget, text);

    protected override void Dispose(bool disposing) => _font?.Dispose();
}

/// <summary>Text laid out in a box: measured and drawn with the box's wrap, alignment and trimming.</summary>
public class FormattedTextHandler : Handler
{
    FormattedText Text => (FormattedText)Widget;

    public SD.StringFormat Format()
    {
        var t = Text;
        var format = new SD.StringFormat(SD.StringFormat.GenericTypographic)
        {
            Alignment = t.Alignment switch { FormattedTextAlignment.Center => SD.StringAlignment.Center, FormattedTextAlignment.Right => SD.StringAlignment.Far, _ => SD.StringAlignment.Near },
            Trimming = t.Trimming switch { FormattedTextTrimming.CharacterEllipsis => SD.StringTrimming.EllipsisCharacter, FormattedTextTrimming.WordEllipsis => SD.StringTrimming.EllipsisWord, _ => SD.StringTrimming.None },
        };
        if (t.Wrap == FormattedTextWrapMode.None) format.FormatFlags |= SD.StringFormatFlags.NoWrap;
        return format;
    }

    public SizeF Box => Text.MaximumSize is { Width: > 0 and < float.MaxValue } m ? m : new SizeF(0, float.MaxValue);

    public SizeF Measure()
    {
        using var format = Format();
        var size = Sd.Measure(Text.Font, Text.Text, Text.Wrap == FormattedTextWrapMode.None ? 0 : Box.Width, format);
        return new SizeF(Math.Min(size.Width, Box.Width > 0 ? Box.Width : size.Width), Math.Min(size.Height, Box.Height));
    }
}

/// <summary>
/// Eto Graphics onto a System.Drawing bitmap. Each piece of text drawn is also kept with where
/// it landed (in the bitmap's pixels), so the inspector can tell what a drawn control shows.
/// </summary>
public class GraphicsHandler : Handler
{
    public SD.Graphics G;
    public readonly List<(string Text, RectangleF Bounds)> Texts = new();
    readonly Stack<D2.GraphicsState> _saved = new();

    public override object ControlObject => G;

    public void CreateFromImage(Bitmap image)
    {
        G = SD.Graphics.FromImage((SD.Image)image.ControlObject);
        G.TextRenderingHint = SD.Text.TextRenderingHint.AntiAlias;
    }

    public bool AntiAlias
    {
        get => G.SmoothingMode == D2.SmoothingMode.AntiAlias;
        set => G.SmoothingMode = value ? D2.SmoothingMode.AntiAlias : D2.SmoothingMode.None;
    }

    public ImageInterpolation ImageInterpolation
    {
        get => Get("ImageInterpolation", ImageInterpolation.Default);
        set
        {
            Set("ImageInterpolation", value);
            G.InterpolationMode = value switch { ImageInterpolation.None => D2.InterpolationMode.NearestNeighbor, ImageInterpolation.Low => D2.InterpolationMode.Low, ImageInterpolation.High => D2.InterpolationMode.HighQualityBicubic, _ => D2.InterpolationMode.Bilinear };
        }
    }

    /// <summary>
    /// This value is fixed at 96 dpi whatever the bitmap or screen is, whereas Eto's platforms take
    /// it from the device being drawn on.
    /// </summary>
    public float PointsPerPixel => 72f / 96f;

    public bool IsRetained => false;

    public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) { using var p = Sd.Pen(pen); G.DrawLine(p, startx, starty, endx, endy); }

    public void DrawLines(Pen pen, IEnumerable<PointF> points) { using var p = Sd.Pen(pen); var pts = Sd.Points(points); if (pts.Length > 1) G.DrawLines(p, pts); }

    public void DrawPolygon(Pen pen, IEnumerable<PointF> points) { using var p = Sd.Pen(pen); var pts = Sd.Points(points); if (pts.Length > 1) G.DrawPolygon(p, pts); }

    public void DrawRectangle(Pen pen, float x, float y, float width, float height) { using var p = Sd.Pen(pen); G.DrawRectangle(p, x, y, width, height); }

    public void FillRectangle(Brush brush, float x, float y, float width, float height) { using var b = Sd.Brush(brush); G.FillRectangle(b, x, y, width, height); }

    public void DrawEllipse(Pen pen, float x, float y, float width, float height) { using var p = Sd.Pen(pen); G.DrawEllipse(p, x, y, width, height); }

    public void FillEllipse(Brush brush, float x, float y, float width, float height) { using var b = Sd.Brush(brush); G.FillEllipse(b, x, y, width, height); }

    public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) { using var p = Sd.Pen(pen); G.DrawArc(p, x, y, width, height, startAngle, sweepAngle); }

    public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) { using var b = Sd.Brush(brush); G.FillPie(b, x, y, width, height, startAngle, sweepAngle); }

    public void DrawPath(Pen pen, IGraphicsPath path) { using var p = Sd.Pen(pen); G.DrawPath(p, PathHandler.Of(path)); }

    public void FillPath(Brush brush, IGraphicsPath path) { using var b = Sd.Brush(brush); G.FillPath(b, PathHandler.Of(path)); }

    public void DrawImage(Image image, float x, float y) => DrawImage(image, x, y, image.Width, image.Height);

    public void DrawImage(Image image, float x, float y, float width, float height) => G.DrawImage((SD.Image)image.ControlObject, x, y, width, height);

    public void DrawImage(Image image, RectangleF source, RectangleF destination)
        => G.DrawImage((SD.Image)image.ControlObject, Sd.Rect(destination), Sd.Rect(source), SD.GraphicsUnit.Pixel);

    public void DrawText(Font font, Brush brush, float x, float y, string text)
    {
        using var b = Sd.Brush(brush);
        G.DrawString(text, (SD.Font)font.ControlObject, b, x, y, SD.StringFormat.GenericTypographic);
        Kept(text, new RectangleF(new PointF(x, y), Sd.Measure(font, text)));
    }

    public void DrawText(FormattedText formattedText, PointF location)
    {
        var handler = (FormattedTextHandler)Of(formattedText)!;
        var box = handler.Box;
        var size = formattedText.Measure();
        var area = new RectangleF(location, new SizeF(box.Width > 0 ? box.Width : size.Width, Math.Min(box.Height, size.Height)));
        using var format = handler.Format();
        using var b = Sd.Brush(formattedText.ForegroundBrush ?? new SolidBrush(Colors.Black));
        G.DrawString(formattedText.Text, (SD.Font)formattedText.Font.ControlObject, b, Sd.Rect(area), format);
        Kept(formattedText.Text, area);
    }

    /// <summary>
    /// Eto's Graphics keeps no record of text, but this stub does. Blank text is skipped. Only the
    /// top-left and bottom-right corners are mapped through the current transform, so under a
    /// rotation the kept box is the one spanned by those two mapped corners, not the true rotated
    /// outline.
    /// </summary>
    void Kept(string text, RectangleF bounds)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var corners = new[] { new SD.PointF(bounds.Left, bounds.Top), new SD.PointF(bounds.Right, bounds.Bottom) };
        G.Transform.TransformPoints(corners);
        Texts.Add((text, RectangleF.FromSides(corners[0].X, corners[0].Y, corners[1].X, corners[1].Y)));
    }

    public SizeF MeasureString(Font font, string text) => Sd.Measure(font, text);

    public void Clear(SolidBrush brush) => G.Clear(brush == null ? SD.Color.Transparent : Sd.Color(brush.Color));

    public void TranslateTransform(float offsetX, float offsetY) => G.TranslateTransform(offsetX, offsetY);

    public void RotateTransform(float angle) => G.RotateTransform(angle);

    public void ScaleTransform(float scaleX, float scaleY) => G.ScaleTransform(scaleX, scaleY);

    public void MultiplyTransform(IMatrix matrix) => G.MultiplyTransform((D2.Matrix)matrix.ControlObject);

    // As on Eto's own platforms, the clip is saved and restored with the transform.
    public void SaveTransform() => _saved.Push(G.Save());

    public void RestoreTransform() => G.Restore(_saved.Pop());

    public IMatrix CurrentTransform => MatrixHandler.Wrap(G.Transform);

    public RectangleF ClipBounds { get { var r = G.ClipBounds; return new RectangleF(r.X, r.Y, r.Width, r.Height); } }

    public void SetClip(RectangleF rectangle) => G.SetClip(Sd.Rect(rectangle));

    public void SetClip(IGraphicsPath path) => G.SetClip(PathHandler.Of(path));

    public void ResetClip() => G.ResetClip();

    public void Flush() => G.Flush();

    protected override void Dispose(bool disposing) => G?.Dispose();
}

/// <summary>An Eto Bitmap held as a System.Drawing bitmap: made, loaded (PNG and the rest GDI+ reads), scaled, saved.</summary>
public class BitmapHandler : Handler
{
    public SD.Bitmap Pixels;

    public override object ControlObject => Pixels;

    public Size Size => new(Pixels.Width, Pixels.Height);

    public void Create(int width, int height, PixelFormat pixelFormat)
        => Pixels = new SD.Bitmap(width, height, pixelFormat == PixelFormat.Format24bppRgb ? SD.Imaging.PixelFormat.Format24bppRgb : SD.Imaging.PixelFormat.Format32bppArgb);

    public void Create(int width, int height, Graphics graphics) => Create(width, height, PixelFormat.Format32bppRgba);

    // GDI+ reads a stream lazily; a copy frees the stream (and the file) at once.
    public void Create(Stream stream) { using var read = new SD.Bitmap(stream); Pixels = new SD.Bitmap(read); }

    public void Create(string fileName) { using var stream = File.OpenRead(fileName); Create(stream); }

    public void Create(Image image, int width, int height, ImageInterpolation interpolation)
    {
        Pixels = new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb);
        using var g = SD.Graphics.FromImage(Pixels);
        g.InterpolationMode = interpolation == ImageInterpolation.None ? D2.InterpolationMode.NearestNeighbor : D2.InterpolationMode.HighQualityBicubic;
        g.DrawImage((SD.Image)image.ControlObject, 0, 0, width, height);
    }

    public Bitmap Clone(Rectangle? rectangle)
    {
        var copy = Create<Bitmap.IHandler>();
        var r = rectangle ?? new Rectangle(Size);
        ((BitmapHandler)Of(copy)!).Pixels = Pixels.Clone(new SD.Rectangle(r.X, r.Y, r.Width, r.Height), Pixels.PixelFormat);
        return new Bitmap(copy);
    }

    public Color GetPixel(int x, int y) => Sd.Eto(Pixels.GetPixel(x, y));

    public void Save(Stream stream, ImageFormat format) => Pixels.Save(stream, format switch
    {
        ImageFormat.Jpeg => SD.Imaging.ImageFormat.Jpeg,
        ImageFormat.Bitmap => SD.Imaging.ImageFormat.Bmp,
        ImageFormat.Gif => SD.Imaging.ImageFormat.Gif,
        ImageFormat.Tiff => SD.Imaging.ImageFormat.Tiff,
        _ => SD.Imaging.ImageFormat.Png,
    });

    public void Save(string fileName, ImageFormat format) { using var stream = File.Create(fileName); Save(stream, format); }

    protected override void Dispose(bool disposing) => Pixels?.Dispose();
}

/// <summary>A path as a System.Drawing path (Eto's GetRoundRect and the code's own paths).</summary>
public class PathHandler : Handler
{
    public D2.GraphicsPath Shape = new();

    public static D2.GraphicsPath Of(IGraphicsPath path) => (D2.GraphicsPath)path.ControlObject;

    public override object ControlObject => Shape;

    public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle) => Shape.AddArc(x, y, width, height, startAngle, sweepAngle);

    public void AddBezier(PointF start, PointF control1, PointF control2, PointF end) => Shape.AddBezier(start.X, start.Y, control1.X, control1.Y, control2.X, control2.Y, end.X, end.Y);

    public void AddCurve(IEnumerable<PointF> points, float tension) => Shape.AddCurve(Sd.Points(points), tension);

    public void AddEllipse(float x, float y, float width, float height) => Shape.AddEllipse(x, y, width, height);

    public void AddLine(float startX, float startY, float endX, float endY) => Shape.AddLine(startX, startY, endX, endY);

    public void AddLines(IEnumerable<PointF> points) { var pts = Sd.Points(points); if (pts.Length > 0) Shape.AddLines(pts); }

    public void AddPath(IGraphicsPath path, bool connect) => Shape.AddPath(Of(path), connect);

    public void AddRectangle(float x, float y, float width, float height) => Shape.AddRectangle(new SD.RectangleF(x, y, width, height));

    public void MoveTo(float x, float y) { Shape.StartFigure(); Values["Current"] = new PointF(x, y); }

    public void LineTo(float x, float y) { var from = CurrentPoint; Shape.AddLine(from.X, from.Y, x, y); Values["Current"] = new PointF(x, y); }

    public PointF CurrentPoint => Values.TryGetValue("Current", out var p) ? (PointF)p! : Shape.PointCount > 0 ? new PointF(Shape.GetLastPoint().X, Shape.GetLastPoint().Y) : PointF.Empty;

    public void CloseFigure() => Shape.CloseFigure();

    public void StartFigure() => Shape.StartFigure();

    public void Transform(IMatrix matrix) => Shape.Transform((D2.Matrix)matrix.ControlObject);

    public bool FillContains(PointF point) => Shape.IsVisible(point.X, point.Y);

    public bool StrokeContains(Pen pen, PointF point) { using var p = Sd.Pen(pen); return Shape.IsOutlineVisible(point.X, point.Y, p); }

    public RectangleF Bounds { get { var b = Shape.GetBounds(); return new RectangleF(b.X, b.Y, b.Width, b.Height); } }

    public bool IsEmpty => Shape.PointCount == 0;

    public FillMode FillMode
    {
        get => Shape.FillMode == D2.FillMode.Winding ? FillMode.Winding : FillMode.Alternate;
        set => Shape.FillMode = value == FillMode.Winding ? D2.FillMode.Winding : D2.FillMode.Alternate;
    }

    public IGraphicsPath Clone()
    {
        var copy = Create<GraphicsPath.IHandler>();
        ((PathHandler)Handler.Of(copy)!).Shape = (D2.GraphicsPath)Shape.Clone();
        return copy;
    }

    protected override void Dispose(bool disposing) => Shape.Dispose();
}

/// <summary>A 2-D transform as a System.Drawing matrix.</summary>
public class MatrixHandler : Handler
{
    public D2.Matrix M = new();

    public static IMatrix Wrap(D2.Matrix matrix)
    {
        var wrapped = Create<Matrix.IHandler>();
        ((MatrixHandler)Handler.Of(wrapped)!).M = matrix;
        return wrapped;
    }

    static D2.Matrix Of(IMatrix m) => (D2.Matrix)m.ControlObject;

    public override object ControlObject => M;

    public void Create() => M = new D2.Matrix();

    public void Create(float xx, float yx, float xy, float yy, float x0, float y0) => M = new D2.Matrix(xx, yx, xy, yy, x0, y0);

    public float[] Elements => M.Elements;

    public float Xx => M.Elements[0];

    public float Yx => M.Elements[1];

    public float Xy => M.Elements[2];

    public float Yy => M.Elements[3];

    public float X0 => M.Elements[4];

    public float Y0 => M.Elements[5];

    public void Translate(float offsetX, float offsetY) => M.Translate(offsetX, offsetY);

    public void Scale(float scaleX, float scaleY) => M.Scale(scaleX, scaleY);

    public void Rotate(float angle) => M.Rotate(angle);

    public void Append(IMatrix matrix) => M.Multiply(Of(matrix), D2.MatrixOrder.Append);

    public void Prepend(IMatrix matrix) => M.Multiply(Of(matrix), D2.MatrixOrder.Prepend);

    public void Invert() => M.Invert();

    public PointF TransformPoint(PointF point)
    {
        var pts = new[] { new SD.PointF(point.X, point.Y) };
        M.TransformPoints(pts);
        return new PointF(pts[0].X, pts[0].Y);
    }

    public IMatrix Clone() => Wrap(M.Clone());

    protected override void Dispose(bool disposing) => M.Dispose();
}

/// <summary>Light-theme system colours, so drawn text and fills are visible.</summary>
public class SystemColorsHandler : Handler
{
    public Color Control => Color.FromArgb(240, 240, 240);

    public Color ControlBackground => Colors.White;

    public Color ControlText => Colors.Black;

    public Color DisabledText => Color.FromArgb(109, 109, 109);

    public Color Highlight => Color.FromArgb(0, 120, 215);

    public Color HighlightText => Colors.White;

    public Color LinkText => Color.FromArgb(0, 102, 204);

    public Color Selection => Color.FromArgb(0, 120, 215);

    public Color SelectionText => Colors.White;

    public Color WindowBackground => Colors.White;
}
