// Stands in for RhinoCommon: points, vectors and intervals (Rhino.Geometry).
using System.Globalization;

namespace Rhino.Geometry;

public struct Point3d : IEquatable<Point3d>
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Point3d Origin => new(0, 0, 0);
    public static Point3d Unset => new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);

    public double DistanceTo(Point3d other) => (this - other).Length;

    /// <summary>Moves the point by a 4x4 transform, with the homogeneous divide.</summary>
    public void Transform(Transform xform)
    {
        var w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
        if (w == 0) w = 1;
        var x = (xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03) / w;
        var y = (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13) / w;
        var z = (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23) / w;
        X = x; Y = y; Z = z;
    }

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator -(Point3d p, Vector3d v) => new(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator *(Point3d p, double t) => new(p.X * t, p.Y * t, p.Z * t);
    public static Point3d operator *(double t, Point3d p) => p * t;
    public static Point3d operator /(Point3d p, double t) => new(p.X / t, p.Y / t, p.Z / t);
    public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
    public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
    public static implicit operator Point3d(Vector3d v) => new(v.X, v.Y, v.Z);

    public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Point3d p && Equals(p);
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);

    /// <summary>Reads "x,y,z" (or "x,y").</summary>
    public static bool TryParse(string? text, out Point3d point)
    {
        point = Origin;
        var parts = (text ?? "").Split(',');
        if (parts.Length is < 2 or > 3) return false;
        var values = new double[3];
        for (var i = 0; i < parts.Length; i++)
            if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
        point = new Point3d(values[0], values[1], values[2]);
        return true;
    }
}

public struct Point2d
{
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
}

public struct Vector3d : IEquatable<Vector3d>
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }

    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    public static Vector3d Zero => new(0, 0, 0);
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;

    public bool Unitize()
    {
        var length = Length;
        if (!(length > 0)) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static double Multiply(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double t) => new(a.X * t, a.Y * t, a.Z * t);
    public static Vector3d operator *(double t, Vector3d a) => a * t;
    public static double operator *(Vector3d a, Vector3d b) => Multiply(a, b);
    public static Vector3d operator /(Vector3d a, double t) => new(a.X / t, a.Y / t, a.Z / t);
    public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
    public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

    public bool Equals(Vector3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Vector3d v && Equals(v);
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
}

public struct Interval
{
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double T0 { get; set; }
    public double T1 { get; set; }
    public double Min => Math.Min(T0, T1);
    public double Max => Math.Max(T0, T1);
    public double Length => T1 - T0;
    /// <summary>The parameter at a normalised position: 0 is T0 and 1 is T1.</summary>
    public double ParameterAt(double normalizedParameter) => T0 + (T1 - T0) * normalizedParameter;
    public double NormalizedParameterAt(double t) => Length == 0 ? 0 : (t - T0) / Length;
}

/// <summary>A piece of an object (a face, an edge, ...), as selections name them.</summary>
public struct ComponentIndex
{
    public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
    public ComponentIndexType ComponentIndexType { get; }
    public int Index { get; }
}

public enum ComponentIndexType
{
    InvalidType = 0,
    BrepVertex = 1,
    BrepEdge = 2,
    BrepFace = 3,
    MeshVertex = 11,
    MeshFace = 13,
    PolycurveSegment = 31,
}
