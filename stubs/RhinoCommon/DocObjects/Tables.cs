// Stands in for RhinoCommon: the document's tables of objects, layers, views, named views and strings
// (Rhino.DocObjects.Tables).
using System.Collections;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = [];

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    public int Count => _objects.Count;

    public Guid Add(GeometryBase geometry) => Add(geometry, null);

    /// <summary>A copy of the geometry joins the document, on the current layer when the attributes name none.</summary>
    public Guid Add(GeometryBase geometry, ObjectAttributes? attributes)
    {
        if (geometry is null || !geometry.IsValid) return Guid.Empty;
        var o = RhinoObject.For(_doc, geometry.Duplicate(), Attributes(attributes));
        return Added(o);
    }

    public Guid AddCurve(Curve curve) => Add(curve, null);
    public Guid AddCurve(Curve curve, ObjectAttributes? attributes) => Add(curve, attributes);
    public Guid AddLine(Point3d from, Point3d to) => Add(new LineCurve(from, to), null);
    public Guid AddBrep(Brep brep) => Add(brep, null);
    public Guid AddMesh(Mesh mesh) => Add(mesh, null);

    /// <summary>
    /// A flat frame showing an image: its lower-left corner on the plane's origin, its width along the plane's x. A height
    /// of zero follows the image's own proportions. Empty when the image cannot be read.
    /// </summary>
    public Guid AddPictureFrame(Plane plane, string texturePath, bool asMesh, double width, double height, bool selfIllumination, bool embedBitmap)
    {
        if (!plane.IsValid || !(width > 0) || !File.Exists(texturePath)) return Guid.Empty;
        byte[] bytes;
        int pixelsW, pixelsH;
        try
        {
            bytes = File.ReadAllBytes(texturePath);
            using var stream = new MemoryStream(bytes);
            using var image = Image.FromStream(stream);
            pixelsW = image.Width;
            pixelsH = image.Height;
        }
        catch (Exception)
        {
            return Guid.Empty;
        }
        if (!(height > 0)) height = width * pixelsH / pixelsW;
        // asMesh is never read, so the frame is always a brep in this stub, whereas RhinoCommon
        // builds the frame from a mesh when asMesh is true.
        var brep = Brep.CreateFromCornerPoints(plane.PointAt(0, 0), plane.PointAt(width, 0), plane.PointAt(width, height), plane.PointAt(0, height), 0)!;
        var o = new PictureObject(_doc, brep, Attributes(null), texturePath, embedBitmap ? bytes : null, selfIllumination);
        return Added(o);
    }

    private ObjectAttributes Attributes(ObjectAttributes? attributes)
        => attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex };

    private Guid Added(RhinoObject o)
    {
        if (_doc.Layers.Live(o.Attributes.LayerIndex) is null) o.Attributes.LayerIndex = _doc.Layers.CurrentLayerIndex;
        _objects.Add(o);
        _doc.Modified = true;
        RhinoDoc.OnAdd(o);
        return o.Id;
    }

    public RhinoObject? FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

    public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter)
        => GetObjectList(new ObjectEnumeratorSettings { ObjectTypeFilter = typeFilter });

    public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
    {
        foreach (var o in _objects.ToArray())
        {
            if ((o.ObjectType & settings.ObjectTypeFilter) == 0) continue;
            var hidden = o.Attributes.Mode == ObjectMode.Hidden;
            var locked = o.Attributes.Mode == ObjectMode.Locked || _doc.Layers.Live(o.Attributes.LayerIndex)?.IsLocked == true;
            if (hidden ? !settings.HiddenObjects : locked ? !settings.LockedObjects : !settings.NormalObjects) continue;
            if (settings.VisibleFilter && !IsVisible(o, Guid.Empty)) continue;
            if (settings.SelectedObjectsFilter && !o.IsSelected(false)) continue;
            if (settings.LayerIndexFilter >= 0 && o.Attributes.LayerIndex != settings.LayerIndexFilter) continue;
            if (settings.NameFilter is { } name && !string.Equals(o.Attributes.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            yield return o;
        }
    }

    /// <summary>
    /// Both flags are ignored in this stub, so every selected object is returned, lights and grips
    /// included or not. RhinoCommon uses includeLights and includeGrips to decide whether selected
    /// lights and grips are part of the result.
    /// </summary>
    public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        => _objects.Where(o => o.IsSelected(false)).ToArray();

    public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        => FindId(objectId) is { } o && ModifyAttributes(o, newAttributes, quiet);

    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
        if (obj is null || newAttributes is null || !_objects.Contains(obj)) return false;
        var old = obj.Attributes;
        obj.Attributes = newAttributes.Duplicate();
        if (_doc.Layers.Live(obj.Attributes.LayerIndex) is null) obj.Attributes.LayerIndex = old.LayerIndex;
        if (!IsSelectable(obj)) obj.Select(false);
        _doc.Modified = true;
        RhinoDoc.OnModify(obj, old, obj.Attributes);
        return true;
    }

    public bool Select(Guid objectId) => Select(objectId, true);

    public bool Select(Guid objectId, bool select) => FindId(objectId) is { } o && (o.Select(select) == 1) == select;

    public int UnselectAll()
    {
        var count = 0;
        foreach (var o in _objects.Where(o => o.IsSelected(false)))
        {
            o.Select(false);
            count++;
        }
        return count;
    }

    /// <summary>
    /// The object moved by a transform. With the original deleted it is replaced by the moved one, which keeps its id;
    /// otherwise a moved copy with a new id is added. Empty when there is no such object.
    /// </summary>
    public Guid Transform(Guid objectId, Transform xform, bool deleteOriginal)
    {
        if (FindId(objectId) is not { } old) return Guid.Empty;
        var geometry = old.Geometry.Duplicate();
        if (!geometry.Transform(xform)) return Guid.Empty;
        var moved = RhinoObject.For(_doc, geometry, old.Attributes.Duplicate());
        if (!deleteOriginal) return Added(moved);
        moved.Id = old.Id;
        _objects[_objects.IndexOf(old)] = moved;
        old.IsDeleted = true;
        _doc.Modified = true;
        RhinoDoc.OnReplace(old, moved);
        return moved.Id;
    }

    public bool Delete(Guid objectId, bool quiet) => FindId(objectId) is { } o && Delete(o, quiet);

    public bool Delete(RhinoObject obj, bool quiet)
    {
        if (!_objects.Remove(obj)) return false;
        obj.IsDeleted = true;
        _doc.Modified = true;
        RhinoDoc.OnDelete(obj);
        return true;
    }

    public bool Hide(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Hidden);

    public bool Show(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Normal);

    public bool Lock(Guid objectId, bool ignoreLayerMode) => SetMode(objectId, ObjectMode.Locked);

    private bool SetMode(Guid objectId, ObjectMode mode)
    {
        if (FindId(objectId) is not { } o) return false;
        var attributes = o.Attributes.Duplicate();
        attributes.Mode = mode;
        return ModifyAttributes(o, attributes, true);
    }

    /// <summary>Shown when the object is not hidden and its layer and every parent layer are on, here and in the viewport.</summary>
    internal bool IsVisible(RhinoObject o, Guid viewportId)
    {
        if (o.Attributes.Mode == ObjectMode.Hidden) return false;
        for (var layer = _doc.Layers.Live(o.Attributes.LayerIndex); layer is not null; layer = _doc.Layers.LiveId(layer.ParentLayerId))
            if (!layer.IsVisible || (viewportId != Guid.Empty && !layer.PerViewportIsVisible(viewportId))) return false;
        return true;
    }

    internal bool IsSelectable(RhinoObject o)
        => IsVisible(o, Guid.Empty) && o.Attributes.Mode != ObjectMode.Locked && _doc.Layers.Live(o.Attributes.LayerIndex)?.IsLocked != true;

    public IEnumerator<RhinoObject> GetEnumerator() => ((IEnumerable<RhinoObject>)_objects.ToArray()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTable : IEnumerable<Layer>
{
    private readonly RhinoDoc _doc;
    private readonly List<Layer> _layers = [];

    internal LayerTable(RhinoDoc doc)
    {
        _doc = doc;
        Add("Default", Color.Black);
    }

    public int Count => _layers.Count;

    public int CurrentLayerIndex { get; set; }

    public Layer this[int index] => _layers[index].Copy();

    /// <summary>A new layer; -1 when a layer by that name is already there.</summary>
    public int Add(string layerName, Color layerColor)
        => Add(new Layer { Name = layerName, Color = layerColor });

    public int Add(Layer layer)
    {
        if (string.IsNullOrWhiteSpace(layer.Name) || Live(layer.Name) is not null) return -1;
        var entry = layer.Copy();
        entry.Index = _layers.Count;
        entry.IsDeleted = false;
        _layers.Add(entry);
        return entry.Index;
    }

    public Layer? FindName(string layerName) => Live(layerName)?.Copy();

    public Layer? FindId(Guid layerId) => LiveId(layerId)?.Copy();

    public Layer? FindIndex(int index) => Live(index)?.Copy();

    /// <summary>Takes the settings of <paramref name="newSettings"/> into the layer at the index.</summary>
    public bool Modify(Layer newSettings, int layerIndex, bool quiet)
    {
        if (newSettings is null || layerIndex < 0 || layerIndex >= _layers.Count || _layers[layerIndex].IsDeleted) return false;
        var entry = newSettings.Copy();
        entry.Index = layerIndex;
        entry.Id = _layers[layerIndex].Id;
        entry.IsDeleted = false;
        _layers[layerIndex] = entry;
        _doc.Views.Redraw();
        return true;
    }

    public bool Delete(int layerIndex, bool quiet)
    {
        if (Live(layerIndex) is not { } layer || layerIndex == CurrentLayerIndex) return false;
        if (_doc.Objects.Any(o => o.Attributes.LayerIndex == layerIndex)) return false;
        layer.IsDeleted = true;
        return true;
    }

    internal Layer? Live(int index) => index >= 0 && index < _layers.Count && !_layers[index].IsDeleted ? _layers[index] : null;

    internal Layer? Live(string name) => _layers.FirstOrDefault(l => !l.IsDeleted && string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    internal Layer? LiveId(Guid id) => id == Guid.Empty ? null : _layers.FirstOrDefault(l => !l.IsDeleted && l.Id == id);

    public IEnumerator<Layer> GetEnumerator() => _layers.Select(l => l.Copy()).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ViewTable : IEnumerable<RhinoView>
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoView> _views = [];
    private RhinoView? _active;

    internal ViewTable(RhinoDoc doc) => _doc = doc;

    public RhinoDoc Document => _doc;

    public RhinoView? ActiveView
    {
        get => _active;
        set
        {
            if (value is null || ReferenceEquals(value, _active) || !_views.Contains(value)) return;
            _active = value;
            RhinoView.OnSetActive(value);
        }
    }

    /// <summary>Perspective (active), Top, Front and Right, as a new model has.</summary>
    internal void AddStandardViews()
    {
        Add("Top", DefinedViewportProjection.Top);
        Add("Front", DefinedViewportProjection.Front);
        Add("Right", DefinedViewportProjection.Right);
        ActiveView = Add("Perspective", DefinedViewportProjection.Perspective);
    }

    public RhinoView Add(string title, DefinedViewportProjection projection)
    {
        var view = new RhinoView(_doc, title, projection);
        _views.Add(view);
        _active ??= view;
        RhinoView.OnCreate(view);
        return view;
    }

    public RhinoView? Find(string mainViewportName, bool compareCase)
        => _views.FirstOrDefault(v => string.Equals(v.ActiveViewport.Name, mainViewportName, compareCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));

    public RhinoView? Find(Guid mainViewportId) => _views.FirstOrDefault(v => v.ActiveViewport.Id == mainViewportId);

    public RhinoView[] GetViewList(ViewTypeFilter filter)
        => (filter & ViewTypeFilter.Model) != 0 ? [.. _views] : [];

    public RhinoView[] GetStandardRhinoViews() => [.. _views];

    /// <summary>Counts a redraw on each view; the stand-in draws only when a picture is asked for.</summary>
    public void Redraw()
    {
        foreach (var view in _views) view.Redraw();
    }

    internal bool Close(RhinoView view)
    {
        if (!_views.Remove(view)) return false;
        RhinoView.OnDestroy(view);
        if (ReferenceEquals(_active, view)) { _active = null; ActiveView = _views.FirstOrDefault(); }
        return true;
    }

    public IEnumerator<RhinoView> GetEnumerator() => ((IEnumerable<RhinoView>)_views.ToArray()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class NamedViewTable : IEnumerable<ViewInfo>
{
    private readonly RhinoDoc _doc;
    private readonly List<ViewInfo> _views = [];

    internal NamedViewTable(RhinoDoc doc) => _doc = doc;

    public int Count => _views.Count;

    public ViewInfo? this[int index] => index >= 0 && index < _views.Count
        ? new ViewInfo(_views[index].Name, new ViewportInfo(_views[index].Viewport)) : null;

    public int FindByName(string name) => _views.FindIndex(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Saves the camera of the viewport with this id under a name; a view already by that name is replaced.</summary>
    public int Add(string name, Guid viewportId)
    {
        var view = _doc.Views.Find(viewportId);
        return view is null ? -1 : Add(new ViewInfo(name, new ViewportInfo(view.ActiveViewport)));
    }

    public int Add(ViewInfo view)
    {
        if (string.IsNullOrWhiteSpace(view?.Name)) return -1;
        var copy = new ViewInfo(view!.Name.Trim(), new ViewportInfo(view.Viewport));
        var at = FindByName(copy.Name);
        if (at >= 0) { _views[at] = copy; return at; }
        _views.Add(copy);
        return _views.Count - 1;
    }

    public bool Delete(int index)
    {
        if (index < 0 || index >= _views.Count) return false;
        _views.RemoveAt(index);
        return true;
    }

    public bool Delete(string name) => Delete(FindByName(name));

    /// <summary>Puts a named view's camera onto a viewport.</summary>
    public bool Restore(int index, RhinoViewport viewport, bool backgroundBitmap)
        => this[index] is { } view && viewport.SetViewProjection(view.Viewport, true);

    public IEnumerator<ViewInfo> GetEnumerator() => Enumerable.Range(0, _views.Count).Select(i => this[i]!).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class StringTable
{
    private readonly Dictionary<(string, string), string> _values = [];

    public int Count => _values.Count;

    public string? GetValue(string section, string entry) => _values.TryGetValue((section, entry), out var value) ? value : null;

    public string? GetValue(string key) => GetValue("", key);

    /// <summary>Stores a value; returns the one it replaced.</summary>
    public string? SetString(string section, string entry, string value)
    {
        var old = GetValue(section, entry);
        _values[(section, entry)] = value;
        return old;
    }

    public string? SetString(string key, string value) => SetString("", key, value);

    public void Delete(string section, string entry) => _values.Remove((section, entry));
}
