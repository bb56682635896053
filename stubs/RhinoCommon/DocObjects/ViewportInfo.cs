// Stands in for RhinoCommon: a camera with its frustum and screen port, and the transforms between
// world, camera, clip and screen coordinates (Rhino.DocObjects.ViewportInfo).
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects;

public enum CoordinateSystem
{
    World = 0,
    Camera = 1,
    Clip = 2,
    Screen = 3,
}

public class ViewportInfo
{
    private Point3d _location = new(0, 0, 100);
    private Vector3d _direction = new(0, 0, -1);
    private Vector3d _up = new(0, 1, 0);
    private bool _perspective;
    private double _left = -20, _right = 20, _bottom = -20, _top = 20, _near = 0.1, _far = 1000;
    private int _portLeft, _portRight = 1000, _portBottom = 1000, _portTop, _portNear, _portFar = 1;

    public ViewportInfo() { }

    public ViewportInfo(ViewportInfo other)
    {
        _location = other._location; _direction = other._direction; _up = other._up; _perspective = other._perspective;
        _left = other._left; _right = other._right; _bottom = other._bottom; _top = other._top; _near = other._near; _far = other._far;
        _portLeft = other._portLeft; _portRight = other._portRight; _portBottom = other._portBottom; _portTop = other._portTop;
        _portNear = other._portNear; _portFar = other._portFar;
        TargetPoint = other.TargetPoint;
    }

    /// <summary>The viewport's camera, with the screen port of its size.</summary>
    public ViewportInfo(RhinoViewport rhinoViewport) : this(rhinoViewport.Camera)
    {
        SetScreenPort(0, rhinoViewport.Size.Width, rhinoViewport.Size.Height, 0, 0, 1);
    }

    public Point3d CameraLocation => _location;
    public Vector3d CameraDirection => _direction;
    public Vector3d CameraUp => _up;
    public Point3d TargetPoint { get; set; } = Point3d.Origin;

    public bool IsPerspectiveProjection => _perspective;
    public bool IsParallelProjection => !_perspective;

    public bool SetCameraLocation(Point3d location)
    {
        if (!location.IsValid) return false;
        _location = location;
        return true;
    }

    public bool SetCameraDirection(Vector3d direction)
    {
        if (!direction.Unitize()) return false;
        _direction = direction;
        return true;
    }

    public bool SetCameraUp(Vector3d up)
    {
        if (!up.Unitize()) return false;
        _up = up;
        return true;
    }

    /// <summary>The lens of a 35 mm camera with the same view angle across the frustum's smaller side (24 mm of film).</summary>
    public double Camera35mmLensLength
    {
        get
        {
            var half = Math.Min(_right - _left, _top - _bottom) / 2;
            return _perspective && half > 0 ? 12 * _near / half : 50;
        }
        set
        {
            if (!_perspective || !(value > 0)) return;
            var half = Math.Min(_right - _left, _top - _bottom) / 2;
            var scale = 12 * _near / value / half;
            _left *= scale; _right *= scale; _bottom *= scale; _top *= scale;
        }
    }

    public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
    {
        left = _left; right = _right; bottom = _bottom; top = _top; nearDistance = _near; farDistance = _far;
        return true;
    }

    public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
    {
        if (!(left < right) || !(bottom < top) || !(nearDistance < farDistance) || (_perspective && !(nearDistance > 0))) return false;
        _left = left; _right = right; _bottom = bottom; _top = top; _near = nearDistance; _far = farDistance;
        return true;
    }

    /// <summary>Moves the clipping planes; a perspective frustum keeps its angles.</summary>
    internal void SetNearFar(double nearDistance, double farDistance)
    {
        if (!(nearDistance < farDistance)) return;
        if (_perspective)
        {
            if (!(nearDistance > 0)) return;
            var scale = nearDistance / _near;
            _left *= scale; _right *= scale; _bottom *= scale; _top *= scale;
        }
        _near = nearDistance; _far = farDistance;
    }

    /// <summary>Width over height of the frustum. Setting it keeps the height and centre and changes the width.</summary>
    public double FrustumAspect
    {
        get => (_right - _left) / (_top - _bottom);
        set
        {
            if (!(value > 0)) return;
            var centre = (_left + _right) / 2;
            var half = (_top - _bottom) * value / 2;
            _left = centre - half;
            _right = centre + half;
        }
    }

    public bool SetScreenPort(int left, int right, int bottom, int top, int near, int far)
    {
        if (left == right || bottom == top) return false;
        _portLeft = left; _portRight = right; _portBottom = bottom; _portTop = top; _portNear = near; _portFar = far;
        return true;
    }

    public bool GetScreenPort(out int left, out int right, out int bottom, out int top, out int near, out int far)
    {
        left = _portLeft; right = _portRight; bottom = _portBottom; top = _portTop; near = _portNear; far = _portFar;
        return true;
    }

    public bool GetScreenPortLocation(out int left, out int right, out int bottom, out int top)
    {
        left = _portLeft; right = _portRight; bottom = _portBottom; top = _portTop;
        return true;
    }

    public System.Drawing.Size ScreenPortSize => new(Math.Abs(_portRight - _portLeft), Math.Abs(_portBottom - _portTop));

    public bool ChangeToParallelProjection(bool symmetricFrustum)
    {
        // symmetricFrustum is not used here, so any off-centre frustum stays off-centre, only
        // scaled. RhinoCommon makes the resulting frustum symmetric when the flag is true.
        if (!_perspective) return true;
        // The frustum at the target's distance becomes the parallel extent.
        var distance = Math.Max(_near, (TargetPoint - _location).Length);
        var scale = distance / _near;
        _left *= scale; _right *= scale; _bottom *= scale; _top *= scale;
        _perspective = false;
        return true;
    }

    public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength)
    {
        // As in ChangeToParallelProjection, symmetricFrustum is ignored in this stub. RhinoCommon
        // uses it to make the new frustum symmetric.
        if (!_perspective)
        {
            var distance = Math.Max(1e-6, (TargetPoint - _location).Length);
            var scale = _near / distance;
            _left *= scale; _right *= scale; _bottom *= scale; _top *= scale;
            _perspective = true;
        }
        Camera35mmLensLength = lensLength;
        return true;
    }

    /// <summary>The transform from one coordinate system to another; clip space is the -1..1 cube, screen space the port.</summary>
    public Transform GetXform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
    {
        var from = (int)sourceSystem;
        var to = (int)destinationSystem;
        var xform = Transform.Identity;
        if (from == to) return xform;
        var low = Math.Min(from, to);
        var high = Math.Max(from, to);
        for (var step = low; step < high; step++) xform = Step(step) * xform;
        if (from < to) return xform;
        return xform.TryGetInverse(out var back) ? back : Transform.ZeroTransformation;
    }

    private Transform Step(int from) => from switch
    {
        0 => WorldToCamera(),
        1 => CameraToClip(),
        _ => ClipToScreen(),
    };

    private Transform WorldToCamera()
    {
        var d = _direction;
        d.Unitize();
        var y = _up - d * Vector3d.Multiply(_up, d);
        if (!y.Unitize()) y = Math.Abs(d.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis;
        var x = Vector3d.CrossProduct(d, y);
        x.Unitize();
        var z = -d;
        var t = Transform.Identity;
        t.M00 = x.X; t.M01 = x.Y; t.M02 = x.Z;
        t.M10 = y.X; t.M11 = y.Y; t.M12 = y.Z;
        t.M20 = z.X; t.M21 = z.Y; t.M22 = z.Z;
        var o = new Vector3d(_location);
        t.M03 = -Vector3d.Multiply(x, o);
        t.M13 = -Vector3d.Multiply(y, o);
        t.M23 = -Vector3d.Multiply(z, o);
        return t;
    }

    private Transform CameraToClip()
    {
        double l = _left, r = _right, b = _bottom, t = _top, n = _near, f = _far;
        var m = new Transform(0);
        if (_perspective)
        {
            m.M00 = 2 * n / (r - l); m.M02 = (r + l) / (r - l);
            m.M11 = 2 * n / (t - b); m.M12 = (t + b) / (t - b);
            m.M22 = -(f + n) / (f - n); m.M23 = -2 * f * n / (f - n);
            m.M32 = -1;
        }
        else
        {
            m.M00 = 2 / (r - l); m.M03 = -(r + l) / (r - l);
            m.M11 = 2 / (t - b); m.M13 = -(t + b) / (t - b);
            m.M22 = -2 / (f - n); m.M23 = -(f + n) / (f - n);
            m.M33 = 1;
        }
        return m;
    }

    private Transform ClipToScreen()
    {
        var m = Transform.Identity;
        m.M00 = (_portRight - _portLeft) / 2.0; m.M03 = (_portRight + _portLeft) / 2.0;
        m.M11 = (_portTop - _portBottom) / 2.0; m.M13 = (_portTop + _portBottom) / 2.0;
        m.M22 = (_portFar - _portNear) / 2.0; m.M23 = (_portFar + _portNear) / 2.0;
        return m;
    }

    /// <summary>Aims the camera at a target from a location, keeping the up direction as near to what it was as it can.</summary>
    internal void LookAt(Point3d location, Point3d target)
    {
        var direction = target - location;
        if (!direction.Unitize()) return;
        _location = location;
        _direction = direction;
        TargetPoint = target;
    }

    /// <summary>Brings a box into view, keeping the direction the camera looks in.</summary>
    internal void ZoomTo(BoundingBox box)
    {
        if (!box.IsValid) return;
        var centre = box.Center;
        var radius = Math.Max(box.Diagonal.Length / 2, 1e-3);
        var halfW = (_right - _left) / 2;
        var halfH = (_top - _bottom) / 2;
        var aspect = halfW / halfH;
        if (_perspective)
        {
            // The distance at which a sphere round the box fits the smaller angle of the frustum.
            var tan = Math.Min(halfW, halfH) / _near;
            var distance = radius * 1.1 / Math.Sin(Math.Atan(tan));
            _location = centre - _direction * distance;
            SetNearFar(Math.Max(distance - radius * 2, distance / 1000), distance + radius * 2);
        }
        else
        {
            var half = radius * 1.1;
            if (aspect >= 1) { _bottom = -half; _top = half; _left = -half * aspect; _right = half * aspect; }
            else { _left = -half; _right = half; _bottom = -half / aspect; _top = half / aspect; }
            _location = centre - _direction * (radius * 10 + 100);
            _near = 1;
            _far = radius * 20 + 200;
        }
        TargetPoint = centre;
    }
}

/// <summary>A named view: a name and the camera it keeps.</summary>
public class ViewInfo
{
    public ViewInfo(string name, ViewportInfo viewport)
    {
        Name = name;
        Viewport = viewport;
    }

    public string Name { get; set; }
    public ViewportInfo Viewport { get; }
}
