// Stands in for Grasshopper: params, which hold goo, take it from the params wired into them and cast
// it to their own type; persistent params also keep values set on them and save those.
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel;

/// <summary>What the kernel needs of a param beyond its public face.</summary>
internal interface IGH_OwnedParam
{
    IGH_Component? Owner { get; set; }
    /// <summary>Source ids read from a file, wired once the whole document is read.</summary>
    List<Guid> SavedSources { get; }
}

public abstract class GH_Param<T> : GH_ActiveObject, IGH_Param, IGH_OwnedParam where T : class, IGH_Goo
{
    protected GH_Structure<T> m_data = new();
    private readonly List<IGH_Param> _sources = new();
    private readonly List<IGH_Param> _recipients = new();

    protected GH_Param(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
        : base(name, nickname, description, category, subcategory) => Access = access;

    IGH_Component? IGH_OwnedParam.Owner { get; set; }
    List<Guid> IGH_OwnedParam.SavedSources { get; } = new();
    private IGH_Component? Owner => ((IGH_OwnedParam)this).Owner;

    public GH_ParamAccess Access { get; set; }
    public bool Optional { get; set; }
    public GH_ParamKind Kind => Owner == null ? GH_ParamKind.floating
        : Owner.Params.Input.Contains(this) ? GH_ParamKind.input : GH_ParamKind.output;
    public Type Type => typeof(T);

    public virtual string TypeName
    {
        get
        {
            try
            {
                if (!typeof(T).IsAbstract && typeof(T).GetConstructor(Type.EmptyTypes) != null)
                    return ((IGH_Goo)Activator.CreateInstance(typeof(T))!).TypeName;
            }
            catch (Exception) { }
            return typeof(T).Name;
        }
    }

    public IList<IGH_Param> Sources => _sources;
    public IList<IGH_Param> Recipients => _recipients;
    public int SourceCount => _sources.Count;
    public IGH_Structure VolatileData => m_data;
    public int VolatileDataCount => m_data.DataCount;

    public override GH_Document? OnPingDocument() => Owner?.OnPingDocument() ?? base.OnPingDocument();

    public override void CreateAttributes() =>
        m_attributes = Owner == null ? new GH_FloatingParamAttributes(this) : new GH_LinkedParamAttributes(this, Owner.Attributes);

    public void AddSource(IGH_Param source)
    {
        if (ReferenceEquals(source, this) || _sources.Contains(source)) return;
        _sources.Add(source);
        if (!source.Recipients.Contains(this)) source.Recipients.Add(this);
        TopLevel(this).ExpireSolution(false);
    }

    public void RemoveSource(IGH_Param source)
    {
        if (!_sources.Remove(source)) return;
        source.Recipients.Remove(this);
        TopLevel(this).ExpireSolution(false);
    }

    public void RemoveAllSources()
    {
        foreach (var source in _sources.ToList()) RemoveSource(source);
    }

    public void ReplaceSource(IGH_Param old_source, IGH_Param new_source)
    {
        var at = _sources.IndexOf(old_source);
        if (at < 0) return;
        old_source.Recipients.Remove(this);
        _sources[at] = new_source;
        if (!new_source.Recipients.Contains(this)) new_source.Recipients.Add(this);
        TopLevel(this).ExpireSolution(false);
    }

    /// <summary>
    /// The index is never read: the cast item always goes at the end of the branch under the path,
    /// whereas Grasshopper's params put it at that index within the branch.
    /// </summary>
    public void AddVolatileData(GH_Path path, int index, object? data)
    {
        var goo = GH_Convert.ToGooOf(typeof(T), data, out var failed);
        if (failed)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                $"{GH_Convert.ToGoo(data)!.TypeName} does not turn into {TypeName}");
        m_data.Append((T)goo!, path);
    }

    /// <summary>Takes the data of every source, cast to this param's goo; without sources, its own.</summary>
    public override void CollectData()
    {
        m_data.Clear();
        // Wired items are copied branch for branch with their paths unchanged, and no flattening,
        // grafting, simplifying or reversing is applied here, unlike Grasshopper's params, which
        // apply their data mapping while they collect.
        if (_sources.Count == 0) CollectVolatileData_Custom();
        else
            foreach (var source in _sources)
                foreach (var path in source.VolatileData.Paths)
                    foreach (var item in source.VolatileData.get_Branch(path))
                        AddVolatileData(path, 0, item);
        Phase = GH_SolutionPhase.Collected;
    }

    protected virtual void CollectVolatileData_Custom() { }

    public override void ComputeData() => Phase = GH_SolutionPhase.Computed;

    public override void ClearData()
    {
        base.ClearData();
        m_data.Clear();
    }

    /// <summary>A param on a component expires its component.</summary>
    public override void ExpireSolution(bool recompute)
    {
        if (Owner != null) Owner.ExpireSolution(recompute);
        else base.ExpireSolution(recompute);
    }

    protected override void ExpireDownStreamObjects()
    {
        foreach (var recipient in _recipients.ToList()) TopLevel(recipient).ExpireSolution(false);
    }

    public override bool Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetInt32("SourceCount", _sources.Count);
        for (var i = 0; i < _sources.Count; i++) writer.SetGuid("Source", i, _sources[i].InstanceGuid);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        base.Read(reader);
        var saved = ((IGH_OwnedParam)this).SavedSources;
        saved.Clear();
        var count = 0;
        reader.TryGetInt32("SourceCount", ref count);
        for (var i = 0; i < count; i++) saved.Add(reader.GetGuid("Source", i));
        return true;
    }
}

/// <summary>Setting a persistent param's values without knowing its goo type.</summary>
internal interface IGH_PersistentData
{
    bool SetPersistentData(params object[] values);
}

/// <summary>A param that keeps values set on it, used while nothing is wired in.</summary>
public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentData where T : class, IGH_Goo
{
    private GH_Structure<T> m_persistent = new();

    protected GH_PersistentParam(string name, string nickname, string description, string category, string subcategory, GH_ParamAccess access)
        : base(name, nickname, description, category, subcategory, access) { }

    public GH_Structure<T> PersistentData => m_persistent;

    public void SetPersistentData(GH_Structure<T> data) => m_persistent = data.Duplicate();

    /// <summary>Replaces the kept values by these, each cast to this param's goo.</summary>
    public bool SetPersistentData(params object[] values)
    {
        var data = new GH_Structure<T>();
        foreach (var value in values)
        {
            if (!GH_Convert.TryCast<T>(value, out var goo)) return false;
            data.Append(goo);
        }
        m_persistent = data;
        return true;
    }

    protected override void CollectVolatileData_Custom()
    {
        foreach (var path in m_persistent.Paths)
            foreach (T item in m_persistent.get_Branch(path))
                // Shared, as wired data is: the same goo each solution until the values are set again.
                m_data.Append(item, path);
    }

    public override bool Write(GH_IWriter writer)
    {
        base.Write(writer);
        var chunk = writer.CreateChunk("PersistentData");
        var items = m_persistent.FlattenData().ToList();
        chunk.SetInt32("Count", items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            var item = chunk.CreateChunk("Item", i);
            if (items[i] is not { } goo) continue;
            item.SetString("TypeName", goo.GetType().FullName!);
            goo.Write(item);
        }
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        base.Read(reader);
        if (reader.FindChunk("PersistentData") is not { } chunk) return true;
        m_persistent = new GH_Structure<T>();
        for (var i = 0; i < chunk.GetInt32("Count"); i++)
        {
            var item = chunk.FindChunk("Item", i);
            var type = item?.ItemExists("TypeName") == true ? FindType(item.GetString("TypeName")) : null;
            if (item is null || type is null) continue;
            var goo = (IGH_Goo)Activator.CreateInstance(type)!;
            goo.Read(item);
            if (goo is T typed) m_persistent.Append(typed);
        }
        return true;
    }

    internal static Type? FindType(string fullName) =>
        AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName, false)).FirstOrDefault(t => t != null);
}
