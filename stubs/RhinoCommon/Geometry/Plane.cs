// Stands in for RhinoCommon: planes, boxes and lines (Rhino.Geometry).
namespace Rhino.Geometry;

public struct Plane
{
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        xDirection.Unitize();
        var z = Vector3d.CrossProduct(xDirection, yDirection);
        z.Unitize();
        var y = Vector3d.CrossProduct(z, xDirection);
        Origin = origin; XAxis = xDirection; YAxis = y; ZAxis = z;
    }

    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }

    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public static Plane WorldZX => new(Point3d.Origin, Vector3d.ZAxis, Vector3d.XAxis);
    public static Plane WorldYZ => new(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
    public static Plane Unset => new() { Origin = Point3d.Unset };

    public bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-9 && Math.Abs(YAxis.Length - 1) < 1e-9
        && Math.Abs(Vector3d.Multiply(XAxis, YAxis)) < 1e-9;

    public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }

    public BoundingBox(IEnumerable<Point3d> points)
    {
        this = Empty;
        foreach (var p in points) Union(p);
    }

    public Point3d Min { get; set; }
    public Point3d Max { get; set; }

    public static BoundingBox Empty => new(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public static BoundingBox Unset => new(Point3d.Unset, Point3d.Unset);

    /// <summary>Valid when Min is nowhere above Max; a single point is a valid box.</summary>
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

    public Point3d Center => (Min + Max) / 2;
    public Vector3d Diagonal => Max - Min;

    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Min = new Point3d(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z));
        Max = new Point3d(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z));
    }

    public void Union(Point3d point) => Union(new BoundingBox(point, point));

    public static BoundingBox Union(BoundingBox a, BoundingBox b)
    {
        a.Union(b);
        return a;
    }

    public Point3d[] GetCorners() =>
    [
        new(Min.X, Min.Y, Min.Z), new(Max.X, Min.Y, Min.Z), new(Max.X, Max.Y, Min.Z), new(Min.X, Max.Y, Min.Z),
        new(Min.X, Min.Y, Max.Z), new(Max.X, Min.Y, Max.Z), new(Max.X, Max.Y, Max.Z), new(Min.X, Max.Y, Max.Z),
    ];
}

public struct Line
{
    public Line(Point3d from, Point3d to) { From = from; To = to; }
    public Point3d From { get; set; }
    public Point3d To { get; set; }
    public double Length => From.DistanceTo(To);
    public Vector3d Direction => To - From;
    public Point3d PointAt(double t) => From + (To - From) * t;
}
