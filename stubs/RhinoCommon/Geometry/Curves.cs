// Stands in for RhinoCommon: geometry base, curves and polylines (Rhino.Geometry), piecewise linear underneath.
using Rhino.DocObjects;

namespace Rhino.Geometry;

public abstract class GeometryBase
{
    public abstract GeometryBase Duplicate();

    /// <summary>Moves every point of the geometry; false when the transform cannot be applied.</summary>
    public abstract bool Transform(Transform xform);

    public virtual bool IsValid => true;

    public abstract ObjectType ObjectType { get; }

    public BoundingBox GetBoundingBox(bool accurate)
    {
        var box = BoundingBox.Empty;
        foreach (var wire in Wires())
            foreach (var p in wire) box.Union(p);
        foreach (var facet in Facets())
            foreach (var p in facet) box.Union(p);
        return box;
    }

    public bool Translate(Vector3d translationVector) => Transform(Geometry.Transform.Translation(translationVector));

    /// <summary>The polylines drawn for it in a wireframe view.</summary>
    internal abstract IEnumerable<Point3d[]> Wires();

    /// <summary>The flat polygons that hide what is behind them (none for a curve).</summary>
    internal virtual IEnumerable<Point3d[]> Facets() => [];

    /// <summary>The edges a line drawing shows, with the kind of edge each one is.</summary>
    internal virtual IEnumerable<(Point3d[] Points, SilhouetteType Type)> DrawnEdges()
        => Wires().Select(w => (w, SilhouetteType.Boundary));

    internal static Point3d[] Moved(IEnumerable<Point3d> points, Transform xform)
        => points.Select(p => { p.Transform(xform); return p; }).ToArray();
}

public abstract class Curve : GeometryBase
{
    public override ObjectType ObjectType => ObjectType.Curve;

    public abstract Interval Domain { get; }

    public abstract Point3d PointAt(double t);

    public Point3d PointAtStart => PointAt(Domain.T0);
    public Point3d PointAtEnd => PointAt(Domain.T1);

    /// <summary>The polyline the curve is followed by when drawn or measured.</summary>
    internal abstract Point3d[] Vertices();

    internal override IEnumerable<Point3d[]> Wires() => [Vertices()];

    public override bool IsValid
    {
        get
        {
            var v = Vertices();
            return v.Length >= 2 && v.All(p => p.IsValid) && GetLength() > 0;
        }
    }

    public bool IsClosed
    {
        get
        {
            var v = Vertices();
            return v.Length >= 3 && v[0].DistanceTo(v[v.Length - 1]) <= RhinoMath.ZeroTolerance && GetLength() > 0;
        }
    }

    /// <summary>True when moving the end onto the start by no more than the tolerance would close a curve with some length to it.</summary>
    public bool IsClosable(double tolerance)
    {
        if (IsClosed) return true;
        var v = Vertices();
        var gap = PointAtStart.DistanceTo(PointAtEnd);
        return v.Length >= 3 && gap <= tolerance && GetLength() > 4 * gap;
    }

    public bool IsLinear() => IsLinear(RhinoMath.ZeroTolerance);

    public bool IsLinear(double tolerance)
    {
        var v = Vertices();
        var a = v[0];
        var b = v[v.Length - 1];
        var axis = b - a;
        if (!axis.Unitize()) return false;
        foreach (var p in v)
        {
            var d = p - a;
            var along = Vector3d.Multiply(d, axis);
            if ((d - axis * along).Length > tolerance || along < -tolerance) return false;
        }
        return true;
    }

    public virtual bool TryGetPolyline(out Polyline polyline)
    {
        polyline = new Polyline(Vertices());
        return true;
    }

    public double GetLength()
    {
        var v = Vertices();
        double length = 0;
        for (var i = 1; i < v.Length; i++) length += v[i - 1].DistanceTo(v[i]);
        return length;
    }

    /// <summary>Each straight span as its own curve.</summary>
    public virtual Curve[] DuplicateSegments()
    {
        var v = Vertices();
        var segments = new List<Curve>();
        for (var i = 1; i < v.Length; i++) segments.Add(new LineCurve(v[i - 1], v[i]));
        return [.. segments];
    }

    public Curve DuplicateCurve() => (Curve)Duplicate();

    /// <summary>Parameters that split the curve into pieces of equal length.</summary>
    public double[]? DivideByCount(int segmentCount, bool includeEndPoints)
    {
        if (segmentCount < 1) return null;
        var length = GetLength();
        if (!(length > 0)) return null;
        var result = new List<double>();
        for (var i = includeEndPoints ? 0 : 1; i <= (includeEndPoints ? segmentCount : segmentCount - 1); i++)
            result.Add(ParameterAtLength(length * i / segmentCount));
        return [.. result];
    }

    /// <summary>The parameter at an arc length from the start; the domain is shared out evenly over the spans.</summary>
    private double ParameterAtLength(double s)
    {
        var v = Vertices();
        var spans = v.Length - 1;
        for (var i = 1; i < v.Length; i++)
        {
            var span = v[i - 1].DistanceTo(v[i]);
            if (s <= span || i == v.Length - 1)
            {
                var local = span > 0 ? Math.Min(1, s / span) : 0;
                return Domain.ParameterAt((i - 1 + local) / spans);
            }
            s -= span;
        }
        return Domain.T1;
    }

    /// <summary>The point at a parameter on a polyline whose domain is shared evenly over its spans.</summary>
    internal static Point3d OnSpans(Point3d[] v, Interval domain, double t)
    {
        if (v.Length == 1) return v[0];
        var spans = v.Length - 1;
        var u = Math.Max(0, Math.Min(spans, domain.NormalizedParameterAt(t) * spans));
        var i = Math.Min(spans - 1, (int)Math.Floor(u));
        return new Line(v[i], v[i + 1]).PointAt(u - i);
    }
}

public class LineCurve : Curve
{
    public LineCurve(Line line) : this(line.From, line.To) { }

    public LineCurve(Point3d from, Point3d to)
    {
        Line = new Line(from, to);
        _domain = new Interval(0, Line.Length);
    }

    private Interval _domain;

    public Line Line { get; private set; }

    public override Interval Domain => _domain;

    public override Point3d PointAt(double t) => Line.PointAt(_domain.Length == 0 ? 0 : _domain.NormalizedParameterAt(t));

    internal override Point3d[] Vertices() => [Line.From, Line.To];

    public override GeometryBase Duplicate() => new LineCurve(Line.From, Line.To) { _domain = _domain };

    public override Curve[] DuplicateSegments() => [(Curve)Duplicate()];

    public override bool Transform(Transform xform)
    {
        var moved = Moved(Vertices(), xform);
        Line = new Line(moved[0], moved[1]);
        return true;
    }
}

public class PolylineCurve : Curve
{
    private Point3d[] _points;

    public PolylineCurve(IEnumerable<Point3d> points) => _points = points.ToArray();

    public int PointCount => _points.Length;

    public Point3d Point(int index) => _points[index];

    public override Interval Domain => new(0, Math.Max(1, _points.Length - 1));

    public override Point3d PointAt(double t) => OnSpans(_points, Domain, t);

    internal override Point3d[] Vertices() => _points;

    public override GeometryBase Duplicate() => new PolylineCurve(_points);

    public override bool Transform(Transform xform)
    {
        _points = Moved(_points, xform);
        return true;
    }
}

public class Polyline : List<Point3d>
{
    public Polyline() { }

    public Polyline(IEnumerable<Point3d> collection) : base(collection) { }

    public bool IsClosed => Count >= 3 && this[0].DistanceTo(this[Count - 1]) <= RhinoMath.ZeroTolerance;

    public double Length
    {
        get
        {
            double length = 0;
            for (var i = 1; i < Count; i++) length += this[i - 1].DistanceTo(this[i]);
            return length;
        }
    }

    public PolylineCurve ToPolylineCurve() => new(this);
}
