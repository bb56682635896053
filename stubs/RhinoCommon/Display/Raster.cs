// Stands in for RhinoCommon's display: not a renderer, a plain picture of the model through the view's camera -
// the background, optionally the grid and axes, faces filled flat in shaded modes, the objects' wires, and the
// display conduits on top.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

internal static class Raster
{
    /// <summary>The viewport's camera at another pixel size; for a picture, with its clipping planes round the model.</summary>
    internal static ViewportInfo Camera(RhinoViewport viewport, int width, int height, bool fit = true)
    {
        var camera = new ViewportInfo(viewport);
        camera.SetScreenPort(0, width, height, 0, 0, 1);
        camera.FrustumAspect = (double)width / height;
        if (fit) FitDepth(camera, viewport.ParentView.Document);
        return camera;
    }

    /// <summary>Near and far planes that hold the whole model, as Rhino sets them before it draws.</summary>
    internal static void FitDepth(ViewportInfo camera, RhinoDoc doc)
    {
        var box = BoundingBox.Empty;
        foreach (var o in doc.Objects) box.Union(o.Geometry.GetBoundingBox(false));
        FitDepth(camera, box);
    }

    internal static void FitDepth(ViewportInfo camera, BoundingBox box)
    {
        if (!box.IsValid) return;
        var toCamera = camera.GetXform(CoordinateSystem.World, CoordinateSystem.Camera);
        double nearest = double.MaxValue, farthest = double.MinValue;
        foreach (var corner in box.GetCorners())
        {
            var p = corner;
            p.Transform(toCamera);
            nearest = Math.Min(nearest, -p.Z);
            farthest = Math.Max(farthest, -p.Z);
        }
        var margin = Math.Max(1e-3, (farthest - nearest) * 0.05);
        if (camera.IsPerspectiveProjection)
        {
            if (farthest <= 0) return;
            var far = farthest + margin;
            camera.SetNearFar(Math.Max(nearest - margin, far / 10000), far);
        }
        else
        {
            camera.SetNearFar(nearest - margin, farthest + margin);
        }
    }

    /// <summary>The objects a viewport shows.</summary>
    internal static IEnumerable<RhinoObject> Shown(RhinoViewport viewport)
    {
        var doc = viewport.ParentView.Document;
        return doc.Objects.Where(o => doc.Objects.IsVisible(o, viewport.Id));
    }

    /// <summary>
    /// Faces are drawn in order of their average depth, with no per-pixel depth test, so faces that
    /// cross each other can overlap differently than in Rhino's own display, which tests depth for
    /// each pixel.
    /// </summary>
    internal static Bitmap Draw(RhinoViewport viewport, int width, int height, DisplayModeDescription mode, bool transparent, bool grid, bool axes, bool worldAxes, bool inCapture)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("A capture needs a size.");
        var camera = Camera(viewport, width, height);
        var toScreen = camera.GetXform(CoordinateSystem.World, CoordinateSystem.Screen);
        var toCamera = camera.GetXform(CoordinateSystem.World, CoordinateSystem.Camera);
        camera.GetFrustum(out _, out _, out _, out _, out var near, out _);
        var clipAt = camera.IsPerspectiveProjection ? -near : double.MaxValue;

        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(transparent ? Color.Transparent : mode.Background);

        void Polyline(IReadOnlyList<Point3d> points, Pen pen)
        {
            for (var i = 1; i < points.Count; i++)
                if (Segment(points[i - 1], points[i], toCamera, toScreen, clipAt) is var (a, b))
                    g.DrawLine(pen, a, b);
        }

        // The grid is fixed at 100 by 100 units with a line every unit. Unlike Rhino, it does not
        // read the viewport's construction-plane grid settings.
        if (grid)
        {
            var plane = viewport.ConstructionPlane();
            using var thin = new Pen(Color.FromArgb(140, 140, 140), 1);
            using var thick = new Pen(Color.FromArgb(120, 120, 120), 1);
            for (var i = -50; i <= 50; i++)
            {
                var pen = i % 10 == 0 ? thick : thin;
                Polyline([plane.PointAt(i, -50), plane.PointAt(i, 50)], pen);
                Polyline([plane.PointAt(-50, i), plane.PointAt(50, i)], pen);
            }
        }
        if (axes)
        {
            var plane = viewport.ConstructionPlane();
            using var x = new Pen(Color.FromArgb(150, 75, 75), 1.5f);
            using var y = new Pen(Color.FromArgb(75, 150, 75), 1.5f);
            Polyline([plane.Origin, plane.PointAt(50, 0)], x);
            Polyline([plane.Origin, plane.PointAt(0, 50)], y);
        }

        var shown = Shown(viewport).ToList();
        // Every face is filled grey by how squarely it faces the camera. Unlike Rhino's shaded
        // modes, object colours, materials and the mode's own lights play no part.
        if (mode.Shaded)
        {
            // Flat faces, far ones first, lit by how squarely they face the camera.
            var faces = new List<(double Depth, PointF[] Points, double Light, RhinoObject Owner)>();
            foreach (var o in shown)
                foreach (var facet in o.Geometry.Facets())
                {
                    var camera3 = facet.Select(p => { p.Transform(toCamera); return p; }).ToArray();
                    if (camera3.Any(p => p.Z >= clipAt)) continue;
                    var normal = Vector3d.CrossProduct(camera3[1] - camera3[0], camera3[camera3.Length - 1] - camera3[0]);
                    normal.Unitize();
                    var light = camera.IsPerspectiveProjection
                        ? Math.Abs(Vector3d.Multiply(normal, new Vector3d(camera3[0]) / Math.Max(1e-9, new Vector3d(camera3[0]).Length)))
                        : Math.Abs(normal.Z);
                    faces.Add((camera3.Average(p => p.Z), facet.Select(p => Screen(p, toScreen)).ToArray(), light, o));
                }
            foreach (var face in faces.OrderBy(f => f.Depth))
            {
                // The image is mapped onto only three of the frame's corners, which is an affine
                // fit. A frame seen in perspective therefore shows as a parallelogram rather than
                // the warped quad Rhino draws.
                if (face.Owner is PictureObject picture && face.Points.Length == 4 && DrawPicture(g, picture, face.Points)) continue;
                var shade = (int)(90 + 150 * face.Light);
                using var brush = new SolidBrush(Color.FromArgb(mode.Alpha, shade, shade, shade));
                g.FillPolygon(brush, face.Points);
            }
        }

        foreach (var o in shown)
        {
            using var pen = new Pen(o.IsSelected(false) ? Color.Yellow : ObjectColor(o), 1.2f);
            foreach (var wire in o.Geometry.Wires()) Polyline(wire, pen);
        }

        if (worldAxes)
        {
            // The small world axes icon in the lower left corner.
            var origin = new PointF(30, height - 30);
            foreach (var (axis, color) in new[] { (Vector3d.XAxis, Color.Red), (Vector3d.YAxis, Color.Green), (Vector3d.ZAxis, Color.Blue) })
            {
                var a = toCamera;
                var d = new Point3d(a.M00 * axis.X + a.M01 * axis.Y + a.M02 * axis.Z, a.M10 * axis.X + a.M11 * axis.Y + a.M12 * axis.Z, 0);
                using var pen = new Pen(color, 1.5f);
                g.DrawLine(pen, origin, new PointF(origin.X + (float)(d.X * 20), origin.Y - (float)(d.Y * 20)));
            }
        }

        DisplayConduit.DrawAll(g, viewport, width, height, inCapture);
        return bitmap;
    }

    private static Color ObjectColor(RhinoObject o)
        => o.Attributes.ColorSource == ObjectColorSource.ColorFromObject
            ? o.Attributes.ObjectColor
            : o.Document.Layers.FindIndex(o.Attributes.LayerIndex)?.Color ?? Color.Black;

    /// <summary>A picture frame's image, laid onto the frame's corners (lower-left, lower-right, upper-right, upper-left).</summary>
    private static bool DrawPicture(Graphics g, PictureObject picture, PointF[] corners)
    {
        try
        {
            using var stream = picture.EmbeddedBitmap is { } bytes ? new MemoryStream(bytes) : (Stream)File.OpenRead(picture.FilePath);
            using var image = Image.FromStream(stream);
            g.DrawImage(image, new[] { corners[3], corners[2], corners[0] });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static PointF Screen(Point3d world, Transform toScreen)
    {
        world.Transform(toScreen);
        return new PointF((float)world.X, (float)world.Y);
    }

    /// <summary>A segment in screen pixels, cut where it passes behind the near plane; null when all of it is behind.</summary>
    internal static (PointF, PointF)? Segment(Point3d a, Point3d b, Transform toCamera, Transform toScreen, double clipAt)
    {
        var ca = a; ca.Transform(toCamera);
        var cb = b; cb.Transform(toCamera);
        var limit = clipAt == double.MaxValue ? double.MaxValue : clipAt - 1e-9;
        if (ca.Z > limit && cb.Z > limit) return null;
        if (ca.Z > limit || cb.Z > limit)
        {
            var t = (limit - ca.Z) / (cb.Z - ca.Z);
            var cut = new Line(a, b).PointAt(t);
            if (ca.Z > limit) a = cut; else b = cut;
        }
        return (Screen(a, toScreen), Screen(b, toScreen));
    }
}

/// <summary>Depth per pixel: 0 at the near plane, 1 at the far plane and where nothing is drawn.</summary>
internal sealed class DepthBuffer
{
    private readonly Transform _toClip;
    private readonly Transform _toScreen;

    internal DepthBuffer(ViewportInfo camera)
    {
        camera.GetScreenPortLocation(out var left, out var right, out var bottom, out var top);
        Width = Math.Abs(right - left);
        Height = Math.Abs(bottom - top);
        Z = Enumerable.Repeat(1f, Width * Height).ToArray();
        _toClip = camera.GetXform(CoordinateSystem.World, CoordinateSystem.Clip);
        _toScreen = camera.GetXform(CoordinateSystem.Clip, CoordinateSystem.Screen);
    }

    internal int Width { get; }
    internal int Height { get; }
    internal float[] Z { get; }

    /// <summary>A point in pixels with its depth, or null when it is behind the camera.</summary>
    internal Point3d? Project(Point3d world)
    {
        var t = _toClip;
        var w = t.M30 * world.X + t.M31 * world.Y + t.M32 * world.Z + t.M33;
        if (!(w > 0)) return null;
        world.Transform(_toClip);
        world.Transform(_toScreen);
        return world;
    }

    internal void Polygon(IReadOnlyList<Point3d> world)
    {
        var points = world.Select(Project).ToArray();
        if (points.Length < 3 || points.Any(p => p is null)) return;
        for (var i = 1; i + 1 < points.Length; i++) Triangle(points[0]!.Value, points[i]!.Value, points[i + 1]!.Value);
    }

    private void Triangle(Point3d a, Point3d b, Point3d c)
    {
        var area = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
        if (Math.Abs(area) < 1e-12) return;
        var x0 = Math.Max(0, (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X))));
        var x1 = Math.Min(Width - 1, (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X))));
        var y0 = Math.Max(0, (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y))));
        var y1 = Math.Min(Height - 1, (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y))));
        for (var y = y0; y <= y1; y++)
            for (var x = x0; x <= x1; x++)
            {
                double px = x + 0.5, py = y + 0.5;
                var wa = ((b.X - px) * (c.Y - py) - (c.X - px) * (b.Y - py)) / area;
                var wb = ((c.X - px) * (a.Y - py) - (a.X - px) * (c.Y - py)) / area;
                var wc = 1 - wa - wb;
                if (wa < 0 || wb < 0 || wc < 0) continue;
                Put(x, y, wa * a.Z + wb * b.Z + wc * c.Z);
            }
    }

    internal void Line(Point3d worldA, Point3d worldB)
    {
        if (Project(worldA) is not { } a || Project(worldB) is not { } b) return;
        var steps = (int)Math.Ceiling(Math.Max(Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y)) * 2) + 1;
        for (var i = 0; i <= steps; i++)
        {
            var p = new Line(a, b).PointAt(i / (double)steps);
            Put((int)Math.Floor(p.X), (int)Math.Floor(p.Y), p.Z);
        }
    }

    private void Put(int x, int y, double depth)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height || depth < 0 || depth > 1) return;
        var at = y * Width + x;
        if (depth < Z[at]) Z[at] = (float)depth;
    }

    /// <summary>The farthest depth round a pixel, so an edge lying on a face is not hidden by that face.</summary>
    internal float FarthestNear(int x, int y)
    {
        var far = 0f;
        for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                int px = x + dx, py = y + dy;
                if (px < 0 || py < 0 || px >= Width || py >= Height) continue;
                far = Math.Max(far, Z[py * Width + px]);
            }
        return far;
    }
}
