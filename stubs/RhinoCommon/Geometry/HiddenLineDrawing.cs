// Stands in for RhinoCommon: the hidden-line drawing (Make2D). Each piece's edges and curves are split where faces
// in front of them cover them, found from a depth buffer at the viewport's pixel size.
using Rhino.Display;
using Rhino.DocObjects;

namespace Rhino.Geometry;

public enum SilhouetteType
{
    None = 0,
    Projecting = 1,
    TangentProjects = 2,
    Tangent = 4,
    Crease = 8,
    Boundary = 16,
    SectionCut = 32,
}

public class HiddenLineDrawingParameters
{
    internal readonly List<HiddenLineDrawingObject> Objects = [];
    internal ViewportInfo? Viewport;

    public double AbsoluteTolerance { get; set; } = 0.001;
    public bool Flatten { get; set; }
    public bool IncludeHiddenCurves { get; set; } = true;
    /// <summary>
    /// Neither IncludeTangentEdges nor IncludeTangentSeams is read by Compute in this stub, so
    /// setting them changes nothing. In RhinoCommon they decide whether tangent edges and tangent
    /// seams appear in the drawing.
    /// </summary>
    public bool IncludeTangentEdges { get; set; } = true;
    public bool IncludeTangentSeams { get; set; } = true;

    public bool SetViewport(ViewportInfo viewport)
    {
        if (viewport is null) return false;
        Viewport = new ViewportInfo(viewport);
        return true;
    }

    public bool SetViewport(RhinoViewport viewport) => SetViewport(new ViewportInfo(viewport));

    public bool AddGeometry(GeometryBase geometry, object tag) => AddGeometry(geometry, Transform.Identity, tag);

    /// <summary>Curves, breps, meshes and block instances are drawn; anything not valid is refused.</summary>
    public bool AddGeometry(GeometryBase geometry, Transform xform, object tag)
    {
        if (geometry is null || !geometry.IsValid) return false;
        if (geometry is not (Curve or Brep or Mesh or InstanceReferenceGeometry)) return false;
        Objects.Add(new HiddenLineDrawingObject(geometry, xform, tag));
        return true;
    }
}

public class HiddenLineDrawingObject
{
    internal HiddenLineDrawingObject(GeometryBase geometry, Transform xform, object tag)
    {
        Geometry = geometry;
        Transform = xform;
        Tag = tag;
    }

    public GeometryBase Geometry { get; }
    public Transform Transform { get; }
    public object Tag { get; }
}

public class HiddenLineDrawingObjectCurve
{
    internal HiddenLineDrawingObjectCurve(HiddenLineDrawingObject source, SilhouetteType type)
    {
        SourceObject = source;
        SilhouetteType = type;
    }

    public HiddenLineDrawingObject SourceObject { get; }
    public SilhouetteType SilhouetteType { get; }
}

public class HiddenLineDrawingSegment
{
    public enum Visibility
    {
        Unset = 0,
        Visible = 1,
        Hidden = 2,
        Duplicate = 3,
        Projecting = 4,
        Clipped = 5,
    }

    internal HiddenLineDrawingSegment(Curve curve, HiddenLineDrawingObjectCurve parent, Visibility visibility)
    {
        CurveGeometry = curve;
        ParentCurve = parent;
        SegmentVisibility = visibility;
    }

    public Curve CurveGeometry { get; }
    public HiddenLineDrawingObjectCurve ParentCurve { get; }
    public Visibility SegmentVisibility { get; }
}

public sealed class HiddenLineDrawing : IDisposable
{
    private readonly List<HiddenLineDrawingSegment> _segments;

    private HiddenLineDrawing(Transform worldToHiddenLine, List<HiddenLineDrawingSegment> segments)
    {
        WorldToHiddenLine = worldToHiddenLine;
        _segments = segments;
    }

    /// <summary>From world coordinates to the drawing's own: the view's clip space, flattened to z = 0 when asked.</summary>
    public Transform WorldToHiddenLine { get; }

    public IEnumerable<HiddenLineDrawingSegment> Segments => _segments;

    public static HiddenLineDrawing? Compute(HiddenLineDrawingParameters parameters, bool multipleThreads)
        => Compute(parameters, multipleThreads, null, CancellationToken.None);

    /// <summary>The drawing, or null without a viewport or when cancelled.</summary>
    public static HiddenLineDrawing? Compute(HiddenLineDrawingParameters parameters, bool multipleThreads, IProgress<double>? progress, CancellationToken cancelToken)
    {
        // multipleThreads is ignored, and the work always runs on the calling thread here.
        // RhinoCommon uses the flag to spread the computation over several threads.
        if (parameters?.Viewport is null) return null;
        var camera = new ViewportInfo(parameters.Viewport);
        var size = camera.ScreenPortSize;
        if (size.Width < 16 || size.Height < 16)
            camera.SetScreenPort(0, 1000, (int)Math.Max(16, Math.Round(1000 / camera.FrustumAspect)), 0, 0, 1);

        // Placed copies of every piece, and clipping planes round them all.
        var placed = parameters.Objects.Select(o =>
        {
            var copy = o.Geometry.Duplicate();
            copy.Transform(o.Transform);
            return (Source: o, Geometry: copy);
        }).ToList();
        var box = BoundingBox.Empty;
        foreach (var p in placed) box.Union(p.Geometry.GetBoundingBox(false));
        Raster.FitDepth(camera, box);

        var depth = new DepthBuffer(camera);
        foreach (var p in placed)
            foreach (var facet in p.Geometry.Facets()) depth.Polygon(facet);

        var toHidden = camera.GetXform(CoordinateSystem.World, CoordinateSystem.Clip);
        camera.GetFrustum(out _, out _, out _, out _, out var near, out var far);
        var perspective = camera.IsPerspectiveProjection;
        double Distance(double screenZ) => perspective
            ? 2 * far * near / (far + near - (2 * screenZ - 1) * (far - near))
            : near + screenZ * (far - near);

        var segments = new List<HiddenLineDrawingSegment>();
        for (var i = 0; i < placed.Count; i++)
        {
            if (cancelToken.IsCancellationRequested) return null;
            foreach (var (points, type) in placed[i].Geometry.DrawnEdges())
            {
                var parent = new HiddenLineDrawingObjectCurve(placed[i].Source, type);
                foreach (var (run, visible) in Runs(points, depth, Distance, parameters.AbsoluteTolerance))
                {
                    if (!visible && !parameters.IncludeHiddenCurves) continue;
                    var mapped = run.Select(p =>
                    {
                        p.Transform(toHidden);
                        return parameters.Flatten ? new Point3d(p.X, p.Y, 0) : p;
                    });
                    // Segments are only ever marked Visible or Hidden in this stub. RhinoCommon
                    // can also mark them Duplicate, Projecting or Clipped.
                    segments.Add(new HiddenLineDrawingSegment(new PolylineCurve(mapped), parent,
                        visible ? HiddenLineDrawingSegment.Visibility.Visible : HiddenLineDrawingSegment.Visibility.Hidden));
                }
            }
            progress?.Report((i + 1.0) / placed.Count);
        }
        return new HiddenLineDrawing(toHidden, segments);
    }

    /// <summary>A polyline cut into runs that are all seen or all covered; pieces behind the camera are left out.</summary>
    private static IEnumerable<(List<Point3d> Run, bool Visible)> Runs(Point3d[] points, DepthBuffer depth, Func<double, double> distance, double tolerance)
    {
        List<Point3d>? run = null;
        var runVisible = false;
        for (var i = 1; i < points.Length; i++)
        {
            var a = depth.Project(points[i - 1]);
            var b = depth.Project(points[i]);
            var pixels = a is { } pa && b is { } pb ? Math.Max(Math.Abs(pb.X - pa.X), Math.Abs(pb.Y - pa.Y)) : 0;
            var steps = Math.Max(1, Math.Min(4096, (int)Math.Ceiling(pixels / 2)));
            for (var s = 0; s < steps; s++)
            {
                var from = new Line(points[i - 1], points[i]).PointAt(s / (double)steps);
                var to = new Line(points[i - 1], points[i]).PointAt((s + 1) / (double)steps);
                bool? visible = null;
                if (depth.Project(new Line(from, to).PointAt(0.5)) is { } mid)
                {
                    int x = (int)Math.Floor(mid.X), y = (int)Math.Floor(mid.Y);
                    if (x < 0 || y < 0 || x >= depth.Width || y >= depth.Height) visible = true;
                    else
                    {
                        var own = distance(mid.Z);
                        var cover = distance(depth.FarthestNear(x, y));
                        visible = own - cover <= Math.Max(tolerance, own * 0.002);
                    }
                }
                if (visible is null || run is null || visible != runVisible)
                {
                    if (run is { Count: >= 2 }) yield return (run, runVisible);
                    run = null;
                    if (visible is null) continue;
                    run = [from];
                    runVisible = visible.Value;
                }
                run.Add(to);
            }
        }
        if (run is { Count: >= 2 }) yield return (run, runVisible);
    }

    public void Dispose() => _segments.Clear();
}
