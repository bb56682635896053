// Stands in for RhinoCommon: document objects, their attributes and layers (Rhino.DocObjects).
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects;

[Flags]
public enum ObjectType : uint
{
    None = 0,
    Point = 1,
    PointSet = 2,
    Curve = 4,
    Surface = 8,
    Brep = 0x10,
    Mesh = 0x20,
    Light = 0x100,
    Annotation = 0x200,
    InstanceDefinition = 0x800,
    InstanceReference = 0x1000,
    TextDot = 0x2000,
    Grip = 0x4000,
    Detail = 0x8000,
    Hatch = 0x10000,
    SubD = 0x40000,
    ClipPlane = 0x20000000,
    Extrusion = 0x40000000,
    AnyObject = 0xFFFFFFFF,
}

public enum ObjectColorSource
{
    ColorFromLayer = 0,
    ColorFromObject = 1,
    ColorFromMaterial = 2,
    ColorFromParent = 3,
}

public enum ObjectMode
{
    /// <summary>
    /// Rhino also has an InstanceDefinitionObject mode, which this stub leaves out.
    /// </summary>
    Normal = 0,
    Hidden = 1,
    Locked = 2,
}

public class ObjectAttributes
{
    public string? Name { get; set; }
    public int LayerIndex { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public ObjectMode Mode { get; set; }
    public bool Visible
    {
        get => Mode != ObjectMode.Hidden;
        set => Mode = value ? ObjectMode.Normal : ObjectMode.Hidden;
    }

    public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
}

public class Layer
{
    private HashSet<Guid> _hiddenIn = [];

    public string Name { get; set; } = "";
    public int Index { get; internal set; } = -1;
    public Guid Id { get; internal set; } = Guid.NewGuid();
    public Color Color { get; set; } = Color.Black;
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool IsDeleted { get; internal set; }
    public Guid ParentLayerId { get; set; }

    public bool PerViewportIsVisible(Guid viewportId) => !_hiddenIn.Contains(viewportId);

    public void SetPerViewportVisible(Guid viewportId, bool visible)
    {
        if (visible) _hiddenIn.Remove(viewportId);
        else _hiddenIn.Add(viewportId);
    }

    internal Layer Copy()
    {
        var copy = (Layer)MemberwiseClone();
        copy._hiddenIn = new HashSet<Guid>(_hiddenIn);
        return copy;
    }
}

public class RhinoObject
{
    private static uint _nextSerial = 1;
    private bool _selected;

    internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
    {
        Document = doc;
        Geometry = geometry;
        Attributes = attributes;
        Id = Guid.NewGuid();
        RuntimeSerialNumber = _nextSerial++;
    }

    /// <summary>The serial number the next object added to any document gets.</summary>
    public static uint NextRuntimeSerialNumber => _nextSerial;

    public RhinoDoc Document { get; }
    public Guid Id { get; internal set; }
    public uint RuntimeSerialNumber { get; }
    public GeometryBase Geometry { get; internal set; }
    public ObjectAttributes Attributes { get; internal set; }
    public ObjectType ObjectType => Geometry.ObjectType;
    public bool IsDeleted { get; internal set; }
    public string? Name => Attributes.Name;

    /// <summary>
    /// checkSubObjects is ignored here, and the answer is a bool. RhinoCommon returns an int state:
    /// 0 when not selected, 1 when selected, 2 when selected persistently, 3 when highlighted.
    /// </summary>
    public bool IsSelected(bool checkSubObjects) => _selected;

    /// <summary>Selects or deselects; hidden and locked objects cannot be selected. 1 when selected, else 0.</summary>
    public int Select(bool on)
    {
        if (on && !Document.Objects.IsSelectable(this)) return 0;
        _selected = on;
        return on ? 1 : 0;
    }

    /// <summary>The pieces picked inside the object; whole-object selections have none.</summary>
    public ComponentIndex[] GetSelectedSubObjects() => [.. SelectedSubObjects];

    /// <summary>Sub-object picks, set by the host's own selection commands.</summary>
    internal List<ComponentIndex> SelectedSubObjects { get; } = [];

    /// <summary>
    /// Only curves, breps and meshes get their own class here. Points, extrusions, SubDs and other
    /// geometry all become a plain RhinoObject, where Rhino gives each its own object type.
    /// </summary>
    internal static RhinoObject For(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) => geometry switch
    {
        Curve => new CurveObject(doc, geometry, attributes),
        Brep => new BrepObject(doc, geometry, attributes),
        Mesh => new MeshObject(doc, geometry, attributes),
        _ => new RhinoObject(doc, geometry, attributes),
    };
}

public class CurveObject : RhinoObject
{
    internal CurveObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
    public Curve CurveGeometry => (Curve)Geometry;
}

public class BrepObject : RhinoObject
{
    internal BrepObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
    public Brep BrepGeometry => (Brep)Geometry;
}

public class MeshObject : RhinoObject
{
    internal MeshObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
    public Mesh MeshGeometry => (Mesh)Geometry;
}

/// <summary>A picture frame: a flat face that shows an image file, embedded or linked.</summary>
public class PictureObject : BrepObject
{
    internal PictureObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes, string path, byte[]? embedded, bool selfIllumination)
        : base(doc, geometry, attributes)
    {
        FilePath = path;
        EmbeddedBitmap = embedded;
        SelfIllumination = selfIllumination;
    }

    public string FilePath { get; }
    public byte[]? EmbeddedBitmap { get; }
    public bool SelfIllumination { get; }
}

/// <summary>A block instance: its definition's objects placed by a transform.</summary>
public class InstanceObject : RhinoObject
{
    private readonly RhinoObject[] _parts;

    internal InstanceObject(RhinoDoc doc, RhinoObject[] parts, Transform xform, ObjectAttributes attributes)
        : base(doc, new InstanceReferenceGeometry(parts.Select(p => p.Geometry).ToArray(), xform), attributes)
    {
        _parts = parts;
        InstanceXform = xform;
    }

    public Transform InstanceXform { get; }

    /// <summary>The definition's objects with the transform that places each; nested blocks are opened too when asked.</summary>
    public void Explode(bool explodeNestedInstances, out RhinoObject[] pieces, out ObjectAttributes[] pieceAttributes, out Transform[] pieceTransforms)
    {
        var objects = new List<RhinoObject>();
        var attributes = new List<ObjectAttributes>();
        var transforms = new List<Transform>();
        foreach (var part in _parts)
        {
            if (explodeNestedInstances && part is InstanceObject nested)
            {
                nested.Explode(true, out var inner, out var innerAttributes, out var innerTransforms);
                objects.AddRange(inner);
                attributes.AddRange(innerAttributes);
                transforms.AddRange(innerTransforms.Select(t => InstanceXform * t));
                continue;
            }
            objects.Add(part);
            attributes.Add(part.Attributes.Duplicate());
            transforms.Add(InstanceXform);
        }
        pieces = [.. objects];
        pieceAttributes = [.. attributes];
        pieceTransforms = [.. transforms];
    }
}

/// <summary>The geometry of a block instance: its parts' geometry, placed.</summary>
public class InstanceReferenceGeometry : GeometryBase
{
    private readonly GeometryBase[] _parts;
    private Transform _xform;

    internal InstanceReferenceGeometry(GeometryBase[] parts, Transform xform)
    {
        _parts = parts;
        _xform = xform;
    }

    public Transform Xform => _xform;

    public override ObjectType ObjectType => ObjectType.InstanceReference;

    public override GeometryBase Duplicate() => new InstanceReferenceGeometry(_parts, _xform);

    public override bool Transform(Transform xform)
    {
        _xform = xform * _xform;
        return true;
    }

    internal override IEnumerable<Point3d[]> Wires() => _parts.SelectMany(p => p.Wires()).Select(w => Moved(w, _xform));

    internal override IEnumerable<Point3d[]> Facets() => _parts.SelectMany(p => p.Facets()).Select(f => Moved(f, _xform));
}

public class ObjectEnumeratorSettings
{
    public bool NormalObjects { get; set; } = true;
    public bool LockedObjects { get; set; } = true;
    public bool HiddenObjects { get; set; }
    public bool DeletedObjects { get; set; }
    public bool VisibleFilter { get; set; }
    public bool IncludeLights { get; set; }
    public bool IncludeGrips { get; set; }
    public bool IncludePhantoms { get; set; }
    public bool ReferenceObjects { get; set; } = true;
    public bool SelectedObjectsFilter { get; set; }
    public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
    public int LayerIndexFilter { get; set; } = -1;
    public string? NameFilter { get; set; }
}

public class RhinoObjectEventArgs : EventArgs
{
    internal RhinoObjectEventArgs(RhinoObject rhinoObject) => TheObject = rhinoObject;
    public RhinoObject TheObject { get; }
    public Guid ObjectId => TheObject.Id;
}

public class RhinoReplaceObjectEventArgs : EventArgs
{
    internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject)
    {
        OldRhinoObject = oldObject;
        NewRhinoObject = newObject;
    }

    public Guid ObjectId => OldRhinoObject.Id;
    public RhinoObject OldRhinoObject { get; }
    public RhinoObject NewRhinoObject { get; }
}

public class RhinoModifyObjectAttributesEventArgs : EventArgs
{
    internal RhinoModifyObjectAttributesEventArgs(RhinoObject rhinoObject, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
    {
        RhinoObject = rhinoObject;
        OldAttributes = oldAttributes;
        NewAttributes = newAttributes;
    }

    public RhinoObject RhinoObject { get; }
    public ObjectAttributes OldAttributes { get; }
    public ObjectAttributes NewAttributes { get; }
}
