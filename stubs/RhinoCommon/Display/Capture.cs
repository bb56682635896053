// Stands in for RhinoCommon: view capture, the depth buffer, and display conduits with the 2D drawing they use
// (Rhino.Display).
using System.Drawing;
using System.Drawing.Drawing2D;
using Rhino.Geometry;

namespace Rhino.Display;

/// <summary>Draws a view at a size of its own, with its own grid and axes settings.</summary>
public class ViewCapture
{
    public int Width { get; set; }
    public int Height { get; set; }
    public bool ScaleScreenItems { get; set; }
    public bool DrawAxes { get; set; }
    public bool DrawGrid { get; set; }
    public bool DrawGridAxes { get; set; }
    public bool TransparentBackground { get; set; }

    public Bitmap? CaptureToBitmap(RhinoView sourceView)
    {
        if (sourceView is null || Width <= 0 || Height <= 0) return null;
        var vp = sourceView.ActiveViewport;
        return Raster.Draw(vp, Width, Height, vp.DisplayMode, TransparentBackground, DrawGrid, DrawGridAxes, DrawAxes, inCapture: true);
    }
}

/// <summary>The depth of every pixel of a viewport, at the viewport's own size.</summary>
public class ZBufferCapture : IDisposable
{
    private readonly RhinoViewport _viewport;
    private bool _isocurves = true, _meshWires = true, _curves = true;
    private DepthBuffer? _buffer;

    public ZBufferCapture(RhinoViewport viewport) => _viewport = viewport;

    public void ShowIsocurves(bool on) { _isocurves = on; _buffer = null; }
    public void ShowMeshWires(bool on) { _meshWires = on; _buffer = null; }
    public void ShowCurves(bool on) { _curves = on; _buffer = null; }
    public void ShowPoints(bool on) { }
    public void ShowText(bool on) { }
    public void ShowAnnotations(bool on) { }
    public void ShowLights(bool on) { }

    /// <summary>How many pixels something was drawn in.</summary>
    public int HitCount() => Buffer().Z.Count(z => z < 1f);

    /// <summary>The depth at a pixel: 0 at the near plane, 1 at the far plane and on the background.</summary>
    public float ZValueAt(int x, int y)
    {
        var buffer = Buffer();
        return x < 0 || y < 0 || x >= buffer.Width || y >= buffer.Height ? 1f : buffer.Z[y * buffer.Width + x];
    }

    private DepthBuffer Buffer()
    {
        if (_buffer is not null) return _buffer;
        var size = _viewport.Size;
        // The viewport's own clipping planes, so depths read back match its frustum.
        var buffer = new DepthBuffer(Raster.Camera(_viewport, Math.Max(1, size.Width), Math.Max(1, size.Height), fit: false));
        foreach (var o in Raster.Shown(_viewport))
        {
            var geometry = o.Geometry;
            foreach (var facet in geometry.Facets()) buffer.Polygon(facet);
            var wires = geometry is Curve ? _curves : geometry is Mesh ? _meshWires : _isocurves;
            if (wires)
                foreach (var wire in geometry.Wires())
                    for (var i = 1; i < wire.Length; i++) buffer.Line(wire[i - 1], wire[i]);
        }
        return _buffer = buffer;
    }

    public void Dispose() => _buffer = null;
}

public class DrawEventArgs : EventArgs
{
    internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport)
    {
        Display = display;
        Viewport = viewport;
    }

    public DisplayPipeline Display { get; }
    public RhinoViewport Viewport { get; }
    public RhinoDoc RhinoDoc => Viewport.ParentView.Document;
}

/// <summary>Code that draws over the model; enabled conduits draw in every picture of every view.</summary>
public class DisplayConduit
{
    private static readonly List<DisplayConduit> Enabled_ = [];
    private bool _enabled;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            if (value == _enabled) return;
            _enabled = value;
            lock (Enabled_)
            {
                if (value) Enabled_.Add(this);
                else Enabled_.Remove(this);
            }
        }
    }

    protected virtual void DrawForeground(DrawEventArgs e) { }

    protected virtual void DrawOverlay(DrawEventArgs e) { }

    /// <summary>Every enabled conduit, drawing in viewport pixels scaled onto the picture.</summary>
    internal static void DrawAll(Graphics g, RhinoViewport viewport, int width, int height, bool inCapture)
    {
        DisplayConduit[] conduits;
        lock (Enabled_) conduits = [.. Enabled_];
        if (conduits.Length == 0 || viewport.Size.Width <= 0 || viewport.Size.Height <= 0) return;
        var state = g.Save();
        g.ScaleTransform((float)width / viewport.Size.Width, (float)height / viewport.Size.Height);
        var args = new DrawEventArgs(new DisplayPipeline(g, inCapture), viewport);
        foreach (var conduit in conduits)
        {
            conduit.DrawForeground(args);
            conduit.DrawOverlay(args);
        }
        g.Restore(state);
    }
}

/// <summary>The 2D drawing a conduit asks of the display, done with System.Drawing.</summary>
public class DisplayPipeline
{
    private readonly Graphics _graphics;

    internal DisplayPipeline(Graphics graphics, bool inCapture)
    {
        _graphics = graphics;
        IsInViewCapture = inCapture;
    }

    public bool IsInViewCapture { get; }
    public bool IsPrinting => false;
    public float DpiScale => 1f;

    public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor)
    {
        if (fillColor.A > 0)
        {
            using var brush = new SolidBrush(fillColor);
            _graphics.FillRectangle(brush, rectangle);
        }
        if (thickness > 0 && strokeColor.A > 0)
        {
            using var pen = new Pen(strokeColor, thickness);
            _graphics.DrawRectangle(pen, rectangle);
        }
    }

    public void Draw2dLine(PointF from, PointF to, Color color, float thickness)
    {
        using var pen = new Pen(color, thickness) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        _graphics.DrawLine(pen, from, to);
    }

    /// <summary>The box a text takes; the point is the lower left of the text, or its middle.</summary>
    public Rectangle Measure2dText(string text, Point2d definitionPoint, bool middleJustified, double rotationRadians, int height, string fontFace)
    {
        var size = Measure(text, height, fontFace);
        var left = middleJustified ? definitionPoint.X - size.Width / 2 : definitionPoint.X;
        var top = middleJustified ? definitionPoint.Y - size.Height / 2 : definitionPoint.Y - size.Height;
        return new Rectangle((int)Math.Round(left), (int)Math.Round(top), (int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
    }

    public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height, string fontface)
    {
        var box = Measure2dText(text, screenCoordinate, middleJustified, 0, height, fontface);
        try
        {
            using var font = new Font(fontface, height, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color);
            _graphics.DrawString(text, font, brush, box.X, box.Y);
        }
        catch (Exception)
        {
            // No fonts on this machine: the text's box stands for it.
            using var pen = new Pen(color);
            _graphics.DrawRectangle(pen, box);
        }
    }

    private SizeF Measure(string text, int height, string fontFace)
    {
        try
        {
            using var font = new Font(fontFace, height, GraphicsUnit.Pixel);
            return _graphics.MeasureString(text, font);
        }
        catch (Exception)
        {
            return new SizeF(text.Length * height * 0.6f, height * 1.2f);
        }
    }
}
