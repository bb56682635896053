// Stands in for RhinoCommon: the 4x4 transform (Rhino.Geometry.Transform), row-major, applied to column vectors.
namespace Rhino.Geometry;

public struct Transform : IEquatable<Transform>
{
    public double M00, M01, M02, M03;
    public double M10, M11, M12, M13;
    public double M20, M21, M22, M23;
    public double M30, M31, M32, M33;

    public Transform(double diagonal)
    {
        this = default;
        M00 = M11 = M22 = M33 = diagonal;
    }

    public static Transform Identity => new(1);
    public static Transform ZeroTransformation => new(0);

    public bool IsIdentity => Equals(Identity);

    public double this[int row, int column]
    {
        get => row switch
        {
            0 => column switch { 0 => M00, 1 => M01, 2 => M02, _ => M03 },
            1 => column switch { 0 => M10, 1 => M11, 2 => M12, _ => M13 },
            2 => column switch { 0 => M20, 1 => M21, 2 => M22, _ => M23 },
            _ => column switch { 0 => M30, 1 => M31, 2 => M32, _ => M33 },
        };
        set
        {
            switch (row * 4 + column)
            {
                case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; default: M33 = value; break;
            }
        }
    }

    public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

    public static Transform Translation(double dx, double dy, double dz)
    {
        var t = Identity;
        t.M03 = dx; t.M13 = dy; t.M23 = dz;
        return t;
    }

    /// <summary>A uniform scale about a point.</summary>
    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
        var t = Identity;
        t.M00 = t.M11 = t.M22 = scaleFactor;
        t.M03 = anchor.X * (1 - scaleFactor);
        t.M13 = anchor.Y * (1 - scaleFactor);
        t.M23 = anchor.Z * (1 - scaleFactor);
        return t;
    }

    /// <summary>Maps points of one plane's frame onto another's.</summary>
    public static Transform PlaneToPlane(Plane plane0, Plane plane1)
    {
        var from = Frame(plane0);
        var to = Frame(plane1);
        from.TryGetInverse(out var back);
        return to * back;
    }

    private static Transform Frame(Plane p)
    {
        var t = Identity;
        t.M00 = p.XAxis.X; t.M01 = p.YAxis.X; t.M02 = p.ZAxis.X; t.M03 = p.Origin.X;
        t.M10 = p.XAxis.Y; t.M11 = p.YAxis.Y; t.M12 = p.ZAxis.Y; t.M13 = p.Origin.Y;
        t.M20 = p.XAxis.Z; t.M21 = p.YAxis.Z; t.M22 = p.ZAxis.Z; t.M23 = p.Origin.Z;
        return t;
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var r = new Transform(0);
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
            {
                double sum = 0;
                for (var k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                r[i, j] = sum;
            }
        return r;
    }

    public static Point3d operator *(Transform t, Point3d p)
    {
        p.Transform(t);
        return p;
    }

    /// <summary>The inverse by Gauss-Jordan elimination with partial pivoting.</summary>
    public bool TryGetInverse(out Transform inverseTransform)
    {
        var m = new double[4, 8];
        for (var i = 0; i < 4; i++)
        {
            for (var j = 0; j < 4; j++) m[i, j] = this[i, j];
            m[i, 4 + i] = 1;
        }
        for (var c = 0; c < 4; c++)
        {
            var pivot = c;
            for (var r = c + 1; r < 4; r++)
                if (Math.Abs(m[r, c]) > Math.Abs(m[pivot, c])) pivot = r;
            if (Math.Abs(m[pivot, c]) < 1e-300)
            {
                inverseTransform = ZeroTransformation;
                return false;
            }
            if (pivot != c)
                for (var j = 0; j < 8; j++) (m[c, j], m[pivot, j]) = (m[pivot, j], m[c, j]);
            var d = m[c, c];
            for (var j = 0; j < 8; j++) m[c, j] /= d;
            for (var r = 0; r < 4; r++)
            {
                if (r == c || m[r, c] == 0) continue;
                var f = m[r, c];
                for (var j = 0; j < 8; j++) m[r, j] -= f * m[c, j];
            }
        }
        inverseTransform = new Transform(0);
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++) inverseTransform[i, j] = m[i, 4 + j];
        return true;
    }

    public bool Equals(Transform other)
    {
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
                if (this[i, j] != other[i, j]) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is Transform t && Equals(t);
    public override int GetHashCode() => (M00, M11, M22, M33, M03, M13, M23).GetHashCode();
}
