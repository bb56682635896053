// Stands in for Grasshopper: undo records made of actions (objects added, wires changed, an object's
// state as it was), kept per document.
using GH_IO.Serialization;
using Grasshopper.Kernel.Undo.Actions;

namespace Grasshopper.Kernel.Undo
{
    public interface IGH_UndoAction
    {
        void Undo(GH_Document doc);
        void Redo(GH_Document doc);
    }

    /// <summary>One step of undo: its actions are undone last first.</summary>
    public class GH_UndoRecord
    {
        private readonly List<IGH_UndoAction> _actions = new();

        public GH_UndoRecord(string name) => Name = name;

        public string Name { get; }
        public Guid Guid { get; } = Guid.NewGuid();
        public IList<IGH_UndoAction> Actions => _actions;

        public void AddAction(IGH_UndoAction action) => _actions.Add(action);

        public void Undo(GH_Document doc)
        {
            for (var i = _actions.Count - 1; i >= 0; i--) _actions[i].Undo(doc);
        }

        public void Redo(GH_Document doc)
        {
            foreach (var action in _actions) action.Redo(doc);
        }
    }

    public sealed class GH_UndoServer
    {
        private readonly GH_Document _document;
        private readonly Stack<GH_UndoRecord> _undo = new();
        private readonly Stack<GH_UndoRecord> _redo = new();

        internal GH_UndoServer(GH_Document document) => _document = document;

        public int UndoCount => _undo.Count;
        public int RedoCount => _redo.Count;
        public IEnumerable<string> UndoNames => _undo.Select(r => r.Name);

        public void PushUndoRecord(GH_UndoRecord record)
        {
            _undo.Push(record);
            _redo.Clear();
        }

        public bool Undo()
        {
            if (_undo.Count == 0) return false;
            var record = _undo.Pop();
            record.Undo(_document);
            _redo.Push(record);
            _document.NewSolution(false);
            return true;
        }

        public bool Redo()
        {
            if (_redo.Count == 0) return false;
            var record = _redo.Pop();
            record.Redo(_document);
            _undo.Push(record);
            _document.NewSolution(false);
            return true;
        }
    }

    public sealed class GH_UndoUtil
    {
        private readonly GH_Document _document;

        internal GH_UndoUtil(GH_Document document) => _document = document;

        public Guid RecordEvent(GH_UndoRecord record)
        {
            _document.UndoServer.PushUndoRecord(record);
            return record.Guid;
        }

        public Guid RecordAddObjectEvent(string name, IGH_DocumentObject obj) => RecordAddObjectEvent(name, [obj]);

        public Guid RecordAddObjectEvent(string name, IEnumerable<IGH_DocumentObject> objects)
        {
            var record = new GH_UndoRecord(name);
            foreach (var obj in objects) record.AddAction(new GH_AddObjectAction(obj));
            return RecordEvent(record);
        }

        public Guid RecordGenericObjectEvent(string name, IGH_DocumentObject obj)
        {
            var record = new GH_UndoRecord(name);
            record.AddAction(new GH_GenericObjectAction(obj));
            return RecordEvent(record);
        }

        public Guid RecordWireEvent(string name, IGH_Param param)
        {
            var record = new GH_UndoRecord(name);
            record.AddAction(new GH_WireAction(param));
            return RecordEvent(record);
        }
    }
}

namespace Grasshopper.Kernel.Undo.Actions
{
    /// <summary>An object added: undo takes it off again.</summary>
    public sealed class GH_AddObjectAction : IGH_UndoAction
    {
        private readonly IGH_DocumentObject _object;

        public GH_AddObjectAction(IGH_DocumentObject obj) => _object = obj;

        public void Undo(GH_Document doc) => doc.RemoveObject(_object, false);
        public void Redo(GH_Document doc) => doc.AddObject(_object, false);
    }

    /// <summary>A param's wires as they were: undo puts them back, redo puts back the later ones.</summary>
    public sealed class GH_WireAction : IGH_UndoAction
    {
        private readonly Guid _param;
        private List<Guid> _sources;

        public GH_WireAction(IGH_Param param)
        {
            _param = param.InstanceGuid;
            _sources = param.Sources.Select(s => s.InstanceGuid).ToList();
        }

        private void Swap(GH_Document doc)
        {
            if (doc.FindObject(_param, false) is not IGH_Param param) return;
            var now = param.Sources.Select(s => s.InstanceGuid).ToList();
            param.RemoveAllSources();
            foreach (var id in _sources)
                if (doc.FindObject(id, false) is IGH_Param source) param.AddSource(source);
            _sources = now;
        }

        public void Undo(GH_Document doc) => Swap(doc);
        public void Redo(GH_Document doc) => Swap(doc);
    }

    /// <summary>An object's saved state: undo reads the state back, redo the later one.</summary>
    public sealed class GH_GenericObjectAction : IGH_UndoAction
    {
        private readonly IGH_DocumentObject _object;
        private GH_Chunk _state;

        public GH_GenericObjectAction(IGH_DocumentObject obj)
        {
            _object = obj;
            _state = Save(obj);
        }

        private static GH_Chunk Save(IGH_DocumentObject obj)
        {
            var chunk = new GH_Chunk("Object");
            obj.Write(chunk);
            return chunk;
        }

        private void Swap()
        {
            var now = Save(_object);
            _object.Read(_state);
            _state = now;
            (_object as IGH_ActiveObject)?.ExpireSolution(false);
        }

        public void Undo(GH_Document doc) => Swap();
        public void Redo(GH_Document doc) => Swap();
    }
}
