// Stands in for Grasshopper: components, with their input and output params, the managers they
// register them through, and the data access SolveInstance reads and writes through, once per
// iteration (longest list of the item inputs).
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel;

public abstract class GH_Component : GH_ActiveObject, IGH_Component
{
    protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory)
    {
        Params = new GH_ComponentParamServer(this);
        RegisterInputParams(new GH_InputParamManager(this));
        RegisterOutputParams(new GH_OutputParamManager(this));
    }

    public GH_ComponentParamServer Params { get; }
    public bool Hidden { get; set; }
    public string? Message { get; set; }

    protected abstract void RegisterInputParams(GH_InputParamManager pManager);
    protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
    protected abstract void SolveInstance(IGH_DataAccess DA);
    protected virtual void BeforeSolveInstance() { }
    protected virtual void AfterSolveInstance() { }

    public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

    public override void AppendAdditionalMenuItems(ToolStripDropDown menu) => AppendAdditionalComponentMenuItems(menu);

    protected virtual void AppendAdditionalComponentMenuItems(ToolStripDropDown menu) { }

    public override void ClearData()
    {
        base.ClearData();
        foreach (var p in Params.Input.Concat(Params.Output)) p.ClearData();
    }

    protected override void ExpireDownStreamObjects()
    {
        foreach (var output in Params.Output)
            foreach (var recipient in output.Recipients.ToList())
                TopLevel(recipient).ExpireSolution(false);
    }

    /// <summary>
    /// Collects the inputs and solves once per iteration. An empty input that is not optional
    /// stops the solve with a warning, as Grasshopper does.
    /// </summary>
    public override void ComputeData()
    {
        ClearRuntimeMessages();
        foreach (var output in Params.Output) output.ClearData();
        if (Locked)
        {
            Phase = GH_SolutionPhase.Computed;
            return;
        }
        foreach (var input in Params.Input)
        {
            input.CollectData();
            foreach (var level in new[] { GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Error })
                foreach (var text in input.RuntimeMessages(level)) AddRuntimeMessage(level, input.NickName + ": " + text);
        }
        Phase = GH_SolutionPhase.Computing;
        BeforeSolveInstance();
        var missing = Params.Input.FirstOrDefault(p => !p.Optional && p.VolatileDataCount == 0);
        if (missing != null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"{missing.NickName} holds no data, so nothing was solved");
        else
        {
            // In this stub the iteration count is the largest flattened item count among
            // item-access inputs, so branches are ignored and list and tree inputs never add
            // iterations. Grasshopper instead matches inputs branch by branch.
            var items = Params.Input.Where(p => p.Access == GH_ParamAccess.item).Select(p => p.VolatileDataCount).DefaultIfEmpty(1).Max();
            for (var i = 0; i < Math.Max(1, items); i++)
            {
                var access = new GH_ComponentDataAccess(this, i);
                try
                {
                    SolveInstance(access);
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The solve threw: " + e.Message);
                }
                access.Flush();
            }
        }
        AfterSolveInstance();
        foreach (var output in Params.Output) output.Phase = GH_SolutionPhase.Computed;
        Phase = GH_SolutionPhase.Computed;
    }

    public override bool Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetBoolean("Locked", Locked);
        writer.SetBoolean("Hidden", Hidden);
        for (var i = 0; i < Params.Input.Count; i++) Params.Input[i].Write(writer.CreateChunk("param_input", i));
        for (var i = 0; i < Params.Output.Count; i++) Params.Output[i].Write(writer.CreateChunk("param_output", i));
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        base.Read(reader);
        var flag = false;
        if (reader.TryGetBoolean("Locked", ref flag)) Locked = flag;
        if (reader.TryGetBoolean("Hidden", ref flag)) Hidden = flag;
        for (var i = 0; i < Params.Input.Count; i++)
            if (reader.FindChunk("param_input", i) is { } chunk) Params.Input[i].Read(chunk);
        for (var i = 0; i < Params.Output.Count; i++)
            if (reader.FindChunk("param_output", i) is { } chunk) Params.Output[i].Read(chunk);
        return true;
    }

    /// <summary>Where a component's inputs are added.</summary>
    public class GH_InputParamManager
    {
        private readonly GH_Component _owner;

        internal GH_InputParamManager(GH_Component owner) => _owner = owner;

        public IGH_Param this[int index] => _owner.Params.Input[index];
        public int ParamCount => _owner.Params.Input.Count;

        public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
        {
            parameter.Name = name;
            parameter.NickName = nickname;
            parameter.Description = description;
            parameter.Access = access;
            _owner.Params.RegisterInputParam(parameter);
            return _owner.Params.Input.Count - 1;
        }

        private int Add<TGoo>(GH_PersistentParam<TGoo> p, string name, string nickname, string description, GH_ParamAccess access, object? @default)
            where TGoo : class, IGH_Goo
        {
            if (@default != null) p.SetPersistentData(@default);
            return AddParameter(p, name, nickname, description, access);
        }

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_String(), name, nickname, description, access, null);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string @default) =>
            Add(new Param_String(), name, nickname, description, access, @default);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_Integer(), name, nickname, description, access, null);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default) =>
            Add(new Param_Integer(), name, nickname, description, access, @default);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_Number(), name, nickname, description, access, null);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double @default) =>
            Add(new Param_Number(), name, nickname, description, access, @default);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_Boolean(), name, nickname, description, access, null);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool @default) =>
            Add(new Param_Boolean(), name, nickname, description, access, @default);
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_GenericObject(), name, nickname, description, access, null);
        public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_Curve(), name, nickname, description, access, null);
        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            Add(new Param_Geometry(), name, nickname, description, access, null);
        public int AddColourParameter(string name, string nickname, string description, GH_ParamAccess access, Color @default) =>
            Add(new Param_Colour(), name, nickname, description, access, @default);
        public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access, Plane @default) =>
            Add(new Param_Plane(), name, nickname, description, access, @default);
    }

    /// <summary>Where a component's outputs are added.</summary>
    public class GH_OutputParamManager
    {
        private readonly GH_Component _owner;

        internal GH_OutputParamManager(GH_Component owner) => _owner = owner;

        public IGH_Param this[int index] => _owner.Params.Output[index];
        public int ParamCount => _owner.Params.Output.Count;

        public int AddParameter(IGH_Param parameter, string name, string nickname, string description, GH_ParamAccess access)
        {
            parameter.Name = name;
            parameter.NickName = nickname;
            parameter.Description = description;
            parameter.Access = access;
            _owner.Params.RegisterOutputParam(parameter);
            return _owner.Params.Output.Count - 1;
        }

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_String(), name, nickname, description, access);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Integer(), name, nickname, description, access);
        public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Number(), name, nickname, description, access);
        public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Boolean(), name, nickname, description, access);
        public int AddTimeParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_Time(), name, nickname, description, access);
        public int AddGenericParameter(string name, string nickname, string description, GH_ParamAccess access) =>
            AddParameter(new Param_GenericObject(), name, nickname, description, access);
    }
}

/// <summary>A component's inputs and outputs.</summary>
public class GH_ComponentParamServer
{
    private readonly GH_Component _owner;

    internal GH_ComponentParamServer(GH_Component owner) => _owner = owner;

    public List<IGH_Param> Input { get; } = new();
    public List<IGH_Param> Output { get; } = new();

    private void Adopt(IGH_Param p)
    {
        ((IGH_OwnedParam)p).Owner = _owner;
        if (_owner.Attributes != null) p.CreateAttributes();
    }

    public bool RegisterInputParam(IGH_Param new_param) => RegisterInputParam(new_param, Input.Count);

    public bool RegisterInputParam(IGH_Param new_param, int index)
    {
        Adopt(new_param);
        Input.Insert(Math.Max(0, Math.Min(index, Input.Count)), new_param);
        return true;
    }

    public bool RegisterOutputParam(IGH_Param new_param) => RegisterOutputParam(new_param, Output.Count);

    public bool RegisterOutputParam(IGH_Param new_param, int index)
    {
        Adopt(new_param);
        Output.Insert(Math.Max(0, Math.Min(index, Output.Count)), new_param);
        return true;
    }

    public bool UnregisterInputParameter(IGH_Param param) => UnregisterInputParameter(param, true);

    /// <summary>Takes an input off the component; <paramref name="isolate"/> also drops its wires.</summary>
    public bool UnregisterInputParameter(IGH_Param param, bool isolate)
    {
        if (!Input.Remove(param)) return false;
        if (isolate) param.RemoveAllSources();
        return true;
    }

    public bool UnregisterOutputParameter(IGH_Param param, bool isolate)
    {
        if (!Output.Remove(param)) return false;
        if (isolate)
            foreach (var recipient in param.Recipients.ToList()) recipient.RemoveSource(param);
        return true;
    }

    /// <summary>The component lays itself out again around its new params.</summary>
    public void OnParametersChanged()
    {
        _owner.Attributes?.ExpireLayout();
        _owner.Attributes?.PerformLayout();
    }
}

/// <summary>One iteration's reading and writing of a component's params.</summary>
internal sealed class GH_ComponentDataAccess : IGH_DataAccess
{
    private readonly GH_Component _owner;
    private readonly Dictionary<int, List<object?>> _set = new();

    public GH_ComponentDataAccess(GH_Component owner, int iteration)
    {
        _owner = owner;
        Iteration = iteration;
    }

    public int Iteration { get; }

    /// <summary>
    /// Every branch of the input is flattened into one list here, so GetData and GetDataList see
    /// items from all paths at once. In Grasshopper, each iteration sees only the branch matched to
    /// it.
    /// </summary>
    private List<IGH_Goo> Items(int index) =>
        _owner.Params.Input[index].VolatileData.AllData(false).ToList();

    public bool GetData<T>(int index, ref T destination)
    {
        if (index < 0 || index >= _owner.Params.Input.Count) return false;
        var items = Items(index);
        if (items.Count == 0) return false;
        var item = items[Math.Min(Iteration, items.Count - 1)];
        if (!GH_Convert.TryCast<T>(item, out var value)) return false;
        destination = value;
        return true;
    }

    public bool GetDataList<T>(int index, List<T> list)
    {
        if (index < 0 || index >= _owner.Params.Input.Count) return false;
        var items = Items(index);
        foreach (var item in items)
        {
            if (item is null) list.Add(default!);
            else if (GH_Convert.TryCast<T>(item, out var value)) list.Add(value);
        }
        return items.Count > 0;
    }

    public bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo
    {
        tree = new GH_Structure<T>();
        if (index < 0 || index >= _owner.Params.Input.Count) return false;
        var data = _owner.Params.Input[index].VolatileData;
        foreach (var path in data.Paths)
            foreach (var item in data.get_Branch(path))
                if (item is null) tree.Append(default!, path);
                else if (GH_Convert.TryCast<T>(item, out var value)) tree.Append(value, path);
        return true;
    }

    public bool SetData(int index, object? data)
    {
        if (index < 0 || index >= _owner.Params.Output.Count) return false;
        _set[index] = [data];
        return true;
    }

    public bool SetDataList(int index, IEnumerable? data)
    {
        if (index < 0 || index >= _owner.Params.Output.Count) return false;
        _set[index] = data?.Cast<object?>().ToList() ?? [];
        return true;
    }

    /// <summary>Hands what this iteration set to the outputs, each item cast to its param's goo.</summary>
    public void Flush()
    {
        foreach (var (index, items) in _set)
        {
            var output = _owner.Params.Output[index];
            // In this stub every item lands in branch {0}, whatever paths the inputs had.
            // Grasshopper gives output items the paths of the input branches being solved.
            foreach (var item in items) output.AddVolatileData(new GH_Path(0), 0, item);
        }
    }
}
