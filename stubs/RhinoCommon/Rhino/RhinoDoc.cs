// Stands in for RhinoCommon: the document (Rhino.RhinoDoc), a plain in-memory model with its views.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino;

public class DocumentEventArgs : EventArgs
{
    internal DocumentEventArgs(RhinoDoc document) => Document = document;
    public RhinoDoc Document { get; }
    public uint DocumentSerialNumber => Document.RuntimeSerialNumber;
}

public class DocumentOpenEventArgs : DocumentEventArgs
{
    internal DocumentOpenEventArgs(RhinoDoc document, string fileName, bool merge) : base(document)
    {
        FileName = fileName;
        Merge = merge;
    }

    public string FileName { get; }
    public bool Merge { get; }
    /// <summary>
    /// Always false in this stub, unlike Rhino, which gives true when the document is opened as a
    /// reference.
    /// </summary>
    public bool Reference => false;
}

public sealed class RhinoDoc : IDisposable
{
    private static readonly List<RhinoDoc> Documents = [];
    private static uint _nextSerial = 1;
    private static RhinoDoc? _active;
    private uint _nextUndo = 1;

    private RhinoDoc(bool headless)
    {
        RuntimeSerialNumber = _nextSerial++;
        IsHeadless = headless;
        Objects = new ObjectTable(this);
        Layers = new LayerTable(this);
        Views = new ViewTable(this);
        NamedViews = new NamedViewTable(this);
        Strings = new StringTable();
    }

    /// <summary>A new model with the four standard views; it becomes the active document when there is none.</summary>
    public static RhinoDoc Create(string? modelTemplateFileName)
    {
        var doc = new RhinoDoc(false);
        doc.Views.AddStandardViews();
        lock (Documents) Documents.Add(doc);
        if (_active is null) ActiveDoc = doc;
        return doc;
    }

    /// <summary>A document with no views that is never active, for reading files out of sight.</summary>
    public static RhinoDoc CreateHeadless(string? file3dmTemplatePath)
    {
        var doc = new RhinoDoc(true);
        lock (Documents) Documents.Add(doc);
        return doc;
    }

    /// <summary>A file opened as a new model with the standard views, made active; DXF is what the stand-in reads.</summary>
    public static RhinoDoc? Open(string filePath, out bool wasAlreadyOpen)
    {
        var full = System.IO.Path.GetFullPath(filePath);
        lock (Documents) wasAlreadyOpen = Documents.Any(d => d.Path == full);
        if (wasAlreadyOpen) return OpenDocuments().First(d => d.Path == full);
        var doc = new RhinoDoc(false) { Path = full };
        if (!doc.Import(full)) return null;
        doc.Modified = false;
        doc.Views.AddStandardViews();
        lock (Documents) Documents.Add(doc);
        ActiveDoc = doc;
        EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, full, false));
        return doc;
    }

    public static RhinoDoc? ActiveDoc
    {
        get => _active;
        set
        {
            if (ReferenceEquals(_active, value)) return;
            _active = value;
            if (value is not null) ActiveDocumentChanged?.Invoke(null, new DocumentEventArgs(value));
        }
    }

    public static RhinoDoc? FromRuntimeSerialNumber(uint serialNumber)
    {
        lock (Documents) return Documents.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
    }

    public static RhinoDoc[] OpenDocuments() => OpenDocuments(false);

    public static RhinoDoc[] OpenDocuments(bool includeHeadless)
    {
        lock (Documents) return Documents.Where(d => includeHeadless || !d.IsHeadless).ToArray();
    }

    public static event EventHandler<DocumentOpenEventArgs>? EndOpenDocument;
    public static event EventHandler<DocumentEventArgs>? ActiveDocumentChanged;
    public static event EventHandler<RhinoObjectEventArgs>? AddRhinoObject;
    public static event EventHandler<RhinoObjectEventArgs>? DeleteRhinoObject;
    public static event EventHandler<RhinoReplaceObjectEventArgs>? ReplaceRhinoObject;
    public static event EventHandler<RhinoModifyObjectAttributesEventArgs>? ModifyObjectAttributes;

    internal static void OnAdd(RhinoObject o) => AddRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
    internal static void OnDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(o.Document, new RhinoObjectEventArgs(o));
    internal static void OnReplace(RhinoObject old, RhinoObject now) => ReplaceRhinoObject?.Invoke(now.Document, new RhinoReplaceObjectEventArgs(old, now));
    internal static void OnModify(RhinoObject o, ObjectAttributes old, ObjectAttributes now)
        => ModifyObjectAttributes?.Invoke(o.Document, new RhinoModifyObjectAttributesEventArgs(o, old, now));

    public uint RuntimeSerialNumber { get; }
    public bool IsHeadless { get; }
    public string? Path { get; internal set; }
    public string Name => Path is null ? "Untitled" : System.IO.Path.GetFileName(Path);
    public bool Modified { get; set; }

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; }
    public ViewTable Views { get; }
    public NamedViewTable NamedViews { get; }
    public StringTable Strings { get; }

    public double ModelAbsoluteTolerance { get; set; } = 0.001;
    public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

    /// <summary>The undo records begun and not yet ended, by serial number.</summary>
    internal HashSet<uint> OpenUndoRecords { get; } = [];

    public uint BeginUndoRecord(string description)
    {
        // This stub only keeps the serial, so nothing done between Begin and End can be undone,
        // unlike Rhino, where the record turns those changes into one undo step.
        var serial = _nextUndo++;
        OpenUndoRecords.Add(serial);
        return serial;
    }

    public bool EndUndoRecord(uint undoRecordSerialNumber) => OpenUndoRecords.Remove(undoRecordSerialNumber);

    /// <summary>Reads a file into this document; DXF linework (LINE and LWPOLYLINE) is what this one can read.</summary>
    public bool Import(string filePath)
    {
        if (!File.Exists(filePath) || !filePath.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) return false;
        var added = StandIn.Dxf.Read(this, File.ReadAllLines(filePath));
        if (added > 0) Views.Redraw();
        return added > 0;
    }

    public void Dispose()
    {
        lock (Documents)
            if (!Documents.Remove(this)) return;
        if (ReferenceEquals(_active, this))
        {
            lock (Documents) ActiveDoc = Documents.FirstOrDefault(d => !d.IsHeadless);
        }
    }
}
