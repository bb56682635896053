// Stands in for RhinoCommon: views, viewports and display modes (Rhino.Display).
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Display;

public enum DefinedViewportProjection
{
    None = 0,
    Top = 1,
    Bottom = 2,
    Left = 3,
    Right = 4,
    Front = 5,
    Back = 6,
    Perspective = 7,
}

[Flags]
public enum ViewTypeFilter
{
    None = 0,
    Model = 1,
    Page = 2,
    UVEditor = 4,
    BlockEditor = 8,
    ModelStyleViews = Model | UVEditor | BlockEditor,
    All = Model | Page | UVEditor | BlockEditor,
}

public class ViewEventArgs : EventArgs
{
    internal ViewEventArgs(RhinoView view) => View = view;
    public RhinoView View { get; }
}

public class RhinoView
{
    /// <summary>The size a new view has on the stand-in's screen.</summary>
    internal static Size DefaultSize = new(1200, 800);

    internal RhinoView(RhinoDoc doc, string title, DefinedViewportProjection projection)
    {
        Document = doc;
        ActiveViewport = new RhinoViewport(this, title, projection, DefaultSize);
    }

    public static event EventHandler<ViewEventArgs>? Create;
    public static event EventHandler<ViewEventArgs>? Destroy;
    public static event EventHandler<ViewEventArgs>? Rename;
    public static event EventHandler<ViewEventArgs>? SetActive;

    internal static void OnCreate(RhinoView view) => Create?.Invoke(view.Document, new ViewEventArgs(view));
    internal static void OnDestroy(RhinoView view) => Destroy?.Invoke(view.Document, new ViewEventArgs(view));
    internal static void OnRename(RhinoView view) => Rename?.Invoke(view.Document, new ViewEventArgs(view));
    internal static void OnSetActive(RhinoView view) => SetActive?.Invoke(view.Document, new ViewEventArgs(view));

    public RhinoDoc Document { get; }
    public RhinoViewport ActiveViewport { get; }
    /// <summary>
    /// Each view here has exactly one viewport, so this is always the active one. In Rhino, a page
    /// view whose detail is active returns the detail's viewport as active and the page as main.
    /// </summary>
    public RhinoViewport MainViewport => ActiveViewport;
    public Guid ActiveViewportID => ActiveViewport.Id;
    public Size Size => ActiveViewport.Size;

    /// <summary>How many times the view was asked to redraw.</summary>
    public int RedrawCount { get; private set; }

    /// <summary>The last short message shown over the view.</summary>
    public string? LastToast { get; private set; }

    /// <summary>
    /// Only the count changes and nothing is drawn, unlike Rhino, which repaints the view.
    /// </summary>
    public void Redraw() => RedrawCount++;

    public void ShowToast(string message)
    {
        LastToast = message;
        RhinoApp.WriteLine($"[{ActiveViewport.Name}] {message}");
    }

    public bool Close() => Document.Views.Close(this);

    /// <summary>The view as it is on screen, at its own size.</summary>
    public Bitmap CaptureToBitmap() => CaptureToBitmap(Size);

    public Bitmap CaptureToBitmap(Size size) => CaptureToBitmap(size, ActiveViewport.DisplayMode);

    /// <summary>The view drawn at a size in a display mode, with the viewport's own grid and axes settings.</summary>
    public Bitmap CaptureToBitmap(Size size, DisplayModeDescription mode)
    {
        var vp = ActiveViewport;
        return Raster.Draw(vp, size.Width, size.Height, mode ?? vp.DisplayMode, transparent: false,
            grid: vp.ConstructionGridVisible, axes: vp.ConstructionAxesVisible, worldAxes: vp.WorldAxesVisible, inCapture: true);
    }
}

public class RhinoViewport
{
    private string _name;
    private Size _size;
    private Plane _cplane;

    internal RhinoViewport(RhinoView parent, string name, DefinedViewportProjection projection, Size size)
    {
        ParentView = parent;
        _name = name;
        Camera = new ViewportInfo();
        _cplane = Plane.WorldXY;
        switch (projection)
        {
            case DefinedViewportProjection.Perspective:
                Camera.ChangeToPerspectiveProjection(true, 50);
                Camera.LookAt(new Point3d(-40, -60, 40), Point3d.Origin);
                Camera.SetCameraUp(Vector3d.ZAxis);
                Camera.SetNearFar(1, 1000);
                break;
            case DefinedViewportProjection.Front:
                Camera.LookAt(new Point3d(0, -100, 0), Point3d.Origin);
                Camera.SetCameraUp(Vector3d.ZAxis);
                _cplane = new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.ZAxis);
                break;
            case DefinedViewportProjection.Right:
                Camera.LookAt(new Point3d(100, 0, 0), Point3d.Origin);
                Camera.SetCameraUp(Vector3d.ZAxis);
                _cplane = new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis);
                break;
            default:
                Camera.LookAt(new Point3d(0, 0, 100), Point3d.Origin);
                Camera.SetCameraUp(Vector3d.YAxis);
                break;
        }
        if (!Camera.IsPerspectiveProjection) Camera.SetNearFar(1, 200);
        DisplayMode = projection == DefinedViewportProjection.Perspective ? DisplayModeDescription.Named("Shaded")! : DisplayModeDescription.Named("Wireframe")!;
        Size = size;
    }

    /// <summary>The camera itself; copies are handed out as ViewportInfo.</summary>
    internal ViewportInfo Camera { get; }

    public RhinoView ParentView { get; }
    public Guid Id { get; } = Guid.NewGuid();

    public string Name
    {
        get => _name;
        set
        {
            if (value == _name || string.IsNullOrWhiteSpace(value)) return;
            _name = value;
            RhinoView.OnRename(ParentView);
        }
    }

    /// <summary>The viewport's size in pixels; the frustum follows its shape.</summary>
    public Size Size
    {
        get => _size;
        set
        {
            if (value.Width <= 0 || value.Height <= 0) { _size = value; return; }
            _size = value;
            Camera.SetScreenPort(0, value.Width, value.Height, 0, 0, 1);
            Camera.FrustumAspect = (double)value.Width / value.Height;
        }
    }

    public DisplayModeDescription DisplayMode { get; set; }

    public bool ConstructionGridVisible { get; set; } = true;
    public bool ConstructionAxesVisible { get; set; } = true;
    public bool WorldAxesVisible { get; set; } = true;

    public Plane ConstructionPlane() => _cplane;
    public void SetConstructionPlane(Plane plane) => _cplane = plane;

    public bool IsPerspectiveProjection => Camera.IsPerspectiveProjection;
    public bool IsParallelProjection => Camera.IsParallelProjection;
    public Point3d CameraLocation => Camera.CameraLocation;
    public Vector3d CameraDirection => Camera.CameraDirection;
    public Vector3d CameraUp => Camera.CameraUp;
    public Point3d CameraTarget => Camera.TargetPoint;

    public double Camera35mmLensLength
    {
        get => Camera.Camera35mmLensLength;
        set => Camera.Camera35mmLensLength = value;
    }

    public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        => Camera.GetFrustum(out left, out right, out bottom, out top, out nearDistance, out farDistance);

    public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        => Camera.GetXform(sourceSystem, destinationSystem);

    /// <summary>Takes a camera and projection from a ViewportInfo; the frustum is fitted to this viewport's shape.</summary>
    public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
    {
        // updateTargetLocation is ignored here, and the target is always copied from the
        // projection.
        if (projection is null) return false;
        projection.GetFrustum(out var l, out var r, out var b, out var t, out var n, out var f);
        var copy = new ViewportInfo(projection);
        if (projection.IsPerspectiveProjection != Camera.IsPerspectiveProjection)
        {
            if (projection.IsPerspectiveProjection) Camera.ChangeToPerspectiveProjection(true, 50);
            else Camera.ChangeToParallelProjection(true);
        }
        Camera.SetCameraLocation(copy.CameraLocation);
        Camera.SetCameraDirection(copy.CameraDirection);
        Camera.SetCameraUp(copy.CameraUp);
        Camera.TargetPoint = copy.TargetPoint;
        if (!Camera.SetFrustum(l, r, b, t, n, f)) return false;
        Size = _size;
        return true;
    }

    public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation) => Camera.LookAt(cameraLocation, targetLocation);

    public bool ChangeToParallelProjection(bool symmetricFrustum) => Camera.ChangeToParallelProjection(symmetricFrustum);

    public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength) => Camera.ChangeToPerspectiveProjection(symmetricFrustum, lensLength);

    public bool ZoomBoundingBox(BoundingBox box)
    {
        if (!box.IsValid) return false;
        Camera.ZoomTo(box);
        return true;
    }

    public bool ZoomExtents()
    {
        var box = BoundingBox.Empty;
        foreach (var o in ParentView.Document.Objects.Where(o => ParentView.Document.Objects.IsVisible(o, Id)))
            box.Union(o.Geometry.GetBoundingBox(true));
        return ZoomBoundingBox(box);
    }
}

public class DisplayModeDescription
{
    /// <summary>
    /// The list is fixed at these nine built-in modes. Rhino also lists modes the user has added or
    /// imported.
    /// </summary>
    private static readonly DisplayModeDescription[] Modes =
    [
        new("Wireframe", Color.FromArgb(160, 160, 160), shaded: false),
        new("Shaded", Color.FromArgb(160, 160, 160), shaded: true),
        new("Rendered", Color.FromArgb(255, 255, 255), shaded: true),
        new("Ghosted", Color.FromArgb(160, 160, 160), shaded: true, alpha: 128),
        new("X-Ray", Color.FromArgb(160, 160, 160), shaded: true, alpha: 64),
        new("Technical", Color.FromArgb(255, 255, 255), shaded: true),
        new("Artistic", Color.FromArgb(238, 232, 220), shaded: true),
        new("Pen", Color.FromArgb(255, 255, 255), shaded: false),
        new("Arctic", Color.FromArgb(255, 255, 255), shaded: true),
    ];

    private DisplayModeDescription(string name, Color background, bool shaded, int alpha = 255)
    {
        EnglishName = name;
        // The local name is always the English name here. Rhino gives the name in the user's
        // language.
        LocalName = name;
        Background = background;
        Shaded = shaded;
        Alpha = alpha;
        using var md5 = System.Security.Cryptography.MD5.Create();
        // The id is a hash of the name, not Rhino's built-in mode id. An id taken from real Rhino
        // therefore finds no mode through GetDisplayMode.
        Id = new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes("display mode " + name)));
    }

    public string EnglishName { get; }
    public string LocalName { get; }
    public Guid Id { get; }

    internal Color Background { get; }
    internal bool Shaded { get; }
    internal int Alpha { get; }

    public static DisplayModeDescription[] GetDisplayModes() => [.. Modes];

    public static DisplayModeDescription? GetDisplayMode(Guid id) => Modes.FirstOrDefault(m => m.Id == id);

    public static DisplayModeDescription? FindByName(string englishName) => Named(englishName);

    internal static DisplayModeDescription? Named(string name)
        => Modes.FirstOrDefault(m => string.Equals(m.EnglishName, name, StringComparison.OrdinalIgnoreCase));
}
