// Stands in for Grasshopper: the document, which holds objects, solves them upstream first, runs
// scheduled solutions when they fall due, keeps undo records, and is written to and read from an
// archive; and the server that keeps the open documents.
using GH_IO.Serialization;
using Grasshopper.Kernel.Undo;

namespace Grasshopper.Kernel;

public sealed class GH_Document : IGH_DocumentOwner
{
    private readonly List<IGH_DocumentObject> _objects = new();
    private readonly List<(DateTime Due, GH_ScheduleDelegate? Callback)> _schedule = new();
    private bool _solving;
    private bool _again;

    public GH_Document()
    {
        UndoServer = new GH_UndoServer(this);
        UndoUtil = new GH_UndoUtil(this);
    }

    public Guid DocumentID { get; } = Guid.NewGuid();
    public string? FilePath { get; set; }
    public string DisplayName => FilePath is null ? "unnamed" : Path.GetFileNameWithoutExtension(FilePath);
    public IGH_DocumentOwner? Owner { get; set; }
    public bool Enabled { get; set; } = true;
    public GH_UndoServer UndoServer { get; }
    public GH_UndoUtil UndoUtil { get; }
    public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();
    public int ObjectCount => _objects.Count;
    public GH_DocumentContext Context { get; private set; } = GH_DocumentContext.None;

    public event ObjectsAddedEventHandler? ObjectsAdded;
    public event ObjectsDeletedEventHandler? ObjectsDeleted;
    /// <summary>
    /// SolutionEnd is a plain EventHandler raised with empty args in this stub, unlike Grasshopper,
    /// whose SolutionEnd has its own delegate and passes solution event args; this stub also has no
    /// SolutionStart event.
    /// </summary>
    public event EventHandler? SolutionEnd;

    public delegate void ObjectsAddedEventHandler(object sender, GH_DocObjectEventArgs e);
    public delegate void ObjectsDeletedEventHandler(object sender, GH_DocObjectEventArgs e);

    GH_Document? IGH_DocumentOwner.OwnerDocument() => this;

    public bool AddObject(IGH_DocumentObject obj, bool update) => AddObject(obj, update, -1);

    /// <summary>Adds an object at <paramref name="index"/> in the draw order (-1 or past the end: last).</summary>
    public bool AddObject(IGH_DocumentObject obj, bool update, int index)
    {
        if (_objects.Contains(obj)) return false;
        if (obj.Attributes == null) obj.CreateAttributes();
        if (FindObject(obj.InstanceGuid, false) != null) obj.NewInstanceGuid();
        _objects.Insert(index < 0 || index > _objects.Count ? _objects.Count : index, obj);
        if (obj is GH_DocumentObject own) own.Document = this;
        obj.AddedToDocument(this);
        if (obj is IGH_ActiveObject active) active.ClearData();
        ObjectsAdded?.Invoke(this, new GH_DocObjectEventArgs(this, [obj]));
        if (update) NewSolution(false);
        return true;
    }

    /// <summary>Takes an object off, with every wire into and out of it.</summary>
    public bool RemoveObject(IGH_DocumentObject obj, bool update)
    {
        if (!_objects.Remove(obj)) return false;
        foreach (var param in ParamsOf(obj))
        {
            param.RemoveAllSources();
            foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
        }
        foreach (var group in _objects.OfType<Special.GH_Group>()) group.ObjectIDs.Remove(obj.InstanceGuid);
        obj.RemovedFromDocument(this);
        if (obj is GH_DocumentObject own) own.Document = null;
        ObjectsDeleted?.Invoke(this, new GH_DocObjectEventArgs(this, [obj]));
        if (update) NewSolution(false);
        return true;
    }

    internal static IEnumerable<IGH_Param> ParamsOf(IGH_DocumentObject obj) => obj switch
    {
        IGH_Component c => c.Params.Input.Concat(c.Params.Output),
        IGH_Param p => [p],
        _ => [],
    };

    /// <summary>The object with this id; unless <paramref name="topLevelOnly"/>, params on components too.</summary>
    public IGH_DocumentObject? FindObject(Guid id, bool topLevelOnly)
    {
        foreach (var obj in _objects)
        {
            if (obj.InstanceGuid == id) return obj;
            if (!topLevelOnly && ParamsOf(obj).FirstOrDefault(p => p.InstanceGuid == id) is { } param) return param;
        }
        return null;
    }

    /// <summary>Solves every expired object, upstream first; with <paramref name="expireAllObjects"/> everything.</summary>
    public void NewSolution(bool expireAllObjects)
    {
        if (expireAllObjects)
            foreach (var active in _objects.OfType<IGH_ActiveObject>()) active.ClearData();
        if (!Enabled) return;
        if (_solving)
        {
            _again = true;
            return;
        }
        _solving = true;
        try
        {
            for (var round = 0; round < 10; round++)
            {
                _again = false;
                var visiting = new HashSet<IGH_ActiveObject>();
                foreach (var active in _objects.OfType<IGH_ActiveObject>().ToList()) Solve(active, visiting);
                if (!_again) break;
            }
        }
        finally
        {
            _solving = false;
        }
        SolutionEnd?.Invoke(this, EventArgs.Empty);
    }

    private void Solve(IGH_ActiveObject obj, HashSet<IGH_ActiveObject> visiting)
    {
        if (obj.Phase == GH_SolutionPhase.Computed || !visiting.Add(obj) || !_objects.Contains(obj)) return;
        var inputs = obj switch { IGH_Component c => c.Params.Input, IGH_Param p => [p], _ => new List<IGH_Param>() };
        foreach (var source in inputs.SelectMany(p => p.Sources)) Solve(GH_ActiveObject.TopLevel(source), visiting);
        if (obj is IGH_Param floating) floating.CollectData();
        obj.ComputeData();
    }

    /// <summary>
    /// Calls <paramref name="callback"/> (when given) and solves again, once
    /// <paramref name="milliseconds"/> have passed; the stand-in host runs what falls due.
    /// </summary>
    public void ScheduleSolution(int milliseconds, GH_ScheduleDelegate? callback = null)
    {
        lock (_schedule) _schedule.Add((DateTime.UtcNow.AddMilliseconds(Math.Max(0, milliseconds)), callback));
    }

    /// <summary>When the next scheduled solution falls due, or null when none is waiting.</summary>
    public DateTime? NextScheduled
    {
        get { lock (_schedule) return _schedule.Count == 0 ? null : _schedule.Min(s => s.Due); }
    }

    /// <summary>Runs the callbacks that have fallen due, then solves; false when none had.</summary>
    public bool RunScheduled()
    {
        List<GH_ScheduleDelegate?> due;
        lock (_schedule)
        {
            var now = DateTime.UtcNow;
            due = _schedule.Where(s => s.Due <= now).Select(s => s.Callback).ToList();
            _schedule.RemoveAll(s => s.Due <= now);
        }
        if (due.Count == 0) return false;
        foreach (var callback in due) callback?.Invoke(this);
        NewSolution(false);
        return true;
    }

    /// <summary>Tells every object the document was opened, closed, loaded or unloaded.</summary>
    public void ChangeContext(GH_DocumentContext context)
    {
        Context = context;
        foreach (var obj in _objects.ToList()) obj.DocumentContextChanged(this, context);
    }

    /// <summary>Writes every object: its type, then what it keeps.</summary>
    public bool Write(GH_IWriter writer)
    {
        // Only the objects are written in this stub, in a chunk made straight under the writer; a
        // Grasshopper archive also keeps a definition header and the document's properties around
        // them.
        var definition = writer.CreateChunk("DefinitionObjects");
        definition.SetInt32("ObjectCount", _objects.Count);
        for (var i = 0; i < _objects.Count; i++)
        {
            var chunk = definition.CreateChunk("Object", i);
            chunk.SetGuid("GUID", _objects[i].ComponentGuid);
            chunk.SetString("Name", _objects[i].Name);
            _objects[i].Write(chunk.CreateChunk("Container"));
        }
        return true;
    }

    /// <summary>Reads objects back through the component server, then wires them by their saved ids.</summary>
    public bool Read(GH_IReader reader)
    {
        if (reader.FindChunk("DefinitionObjects") is not { } definition) return false;
        var read = new List<IGH_DocumentObject>();
        for (var i = 0; i < definition.GetInt32("ObjectCount"); i++)
        {
            var chunk = definition.FindChunk("Object", i);
            var obj = chunk == null ? null : Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID"));
            if (obj == null || chunk!.FindChunk("Container") is not { } container) continue;
            obj.CreateAttributes();
            obj.Read(container);
            read.Add(obj);
        }
        foreach (var obj in read) AddObject(obj, false);
        foreach (var param in read.SelectMany(ParamsOf))
            foreach (var id in ((IGH_OwnedParam)param).SavedSources)
                if (FindObject(id, false) is IGH_Param source) param.AddSource(source);
        return true;
    }
}

/// <summary>The open documents.</summary>
public sealed class GH_DocumentServer : IEnumerable<GH_Document>
{
    private readonly List<GH_Document> _documents = new();

    public delegate void DocumentAddedEventHandler(GH_DocumentServer sender, GH_Document doc);
    public delegate void DocumentRemovedEventHandler(GH_DocumentServer sender, GH_Document doc);

    public event DocumentAddedEventHandler? DocumentAdded;
    public event DocumentRemovedEventHandler? DocumentRemoved;

    public int DocumentCount => _documents.Count;
    public GH_Document this[int index] => _documents[index];

    public GH_Document AddNewDocument()
    {
        var document = new GH_Document();
        AddDocument(document);
        return document;
    }

    public void AddDocument(GH_Document document)
    {
        if (_documents.Contains(document)) return;
        _documents.Add(document);
        DocumentAdded?.Invoke(this, document);
    }

    public void RemoveDocument(GH_Document document)
    {
        if (!_documents.Remove(document)) return;
        document.ChangeContext(GH_DocumentContext.Close);
        DocumentRemoved?.Invoke(this, document);
    }

    public IEnumerator<GH_Document> GetEnumerator() => _documents.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
