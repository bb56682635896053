// Stands in for Grasshopper: the kernel's enums and the interfaces objects, params, components,
// attributes and data access are reached through.
using System.Collections;
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel;

public enum GH_ParamAccess { item, list, tree }

public enum GH_ParamKind { unknown, floating, input, output }

public enum GH_Exposure { hidden = 0, primary = 2, secondary = 4, tertiary = 8, quarternary = 16, obscure = 65536 }

public enum GH_RuntimeMessageLevel { Blank = 0, Remark = 1, Warning = 10, Error = 20 }

public enum GH_ParameterSide { Input, Output }

public enum GH_LoadingInstruction { Proceed, Abort }

public enum GH_SolutionPhase { Blank, Collecting, Collected, Computing, Computed, Failed }

public enum GH_DocumentContext { Unknown, None, Loaded, Unloaded, Open, Close, Lock, Unlock }

public delegate void GH_ScheduleDelegate(GH_Document doc);

/// <summary>Whatever can save itself into a chunk and read itself back.</summary>
public interface GH_ISerializable
{
    bool Write(GH_IWriter writer);
    bool Read(GH_IReader reader);
}

public interface IGH_InstanceDescription
{
    string Name { get; set; }
    string NickName { get; set; }
    string Description { get; set; }
    string Category { get; set; }
    string SubCategory { get; set; }
    Guid InstanceGuid { get; }
}

public interface IGH_DocumentObject : IGH_InstanceDescription, GH_ISerializable
{
    Guid ComponentGuid { get; }
    GH_Exposure Exposure { get; }
    Bitmap? Icon_24x24 { get; }
    IGH_Attributes Attributes { get; set; }
    void CreateAttributes();
    GH_Document? OnPingDocument();
    void OnDisplayExpired(bool redraw);
    void NewInstanceGuid();
    void AddedToDocument(GH_Document document);
    void RemovedFromDocument(GH_Document document);
    void DocumentContextChanged(GH_Document document, GH_DocumentContext context);
    bool AppendMenuItems(System.Windows.Forms.ToolStripDropDown menu);
}

public interface IGH_ActiveObject : IGH_DocumentObject
{
    bool Locked { get; set; }
    GH_SolutionPhase Phase { get; set; }
    GH_RuntimeMessageLevel RuntimeMessageLevel { get; }
    IList<string> RuntimeMessages(GH_RuntimeMessageLevel level);
    void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text);
    void ClearRuntimeMessages();
    void ExpireSolution(bool recompute);
    void ClearData();
    void CollectData();
    void ComputeData();
}

/// <summary>
/// Far fewer members than Grasshopper's IGH_Param, which also carries data mapping, reversing and
/// simplifying settings, so code that uses those will not build against this interface.
/// </summary>
public interface IGH_Param : IGH_ActiveObject
{
    GH_ParamAccess Access { get; set; }
    bool Optional { get; set; }
    GH_ParamKind Kind { get; }
    Type Type { get; }
    string TypeName { get; }
    IList<IGH_Param> Sources { get; }
    IList<IGH_Param> Recipients { get; }
    int SourceCount { get; }
    IGH_Structure VolatileData { get; }
    int VolatileDataCount { get; }
    void AddSource(IGH_Param source);
    void RemoveSource(IGH_Param source);
    void RemoveAllSources();
    void ReplaceSource(IGH_Param old_source, IGH_Param new_source);
    /// <summary>Adds one item, cast to this param's goo, to the volatile data under a path.</summary>
    void AddVolatileData(GH_Path path, int index, object? data);
}

public interface IGH_Component : IGH_ActiveObject
{
    GH_ComponentParamServer Params { get; }
    string? Message { get; set; }
}

/// <summary>
/// Only access by param index is offered here; Grasshopper's IGH_DataAccess also has overloads that
/// find a param by its name, among other members.
/// </summary>
public interface IGH_DataAccess
{
    int Iteration { get; }
    bool GetData<T>(int index, ref T destination);
    bool GetDataList<T>(int index, List<T> list);
    bool GetDataTree<T>(int index, out GH_Structure<T> tree) where T : IGH_Goo;
    bool SetData(int index, object? data);
    bool SetDataList(int index, IEnumerable? data);
}

public interface IGH_Attributes
{
    PointF Pivot { get; set; }
    RectangleF Bounds { get; set; }
    IGH_DocumentObject DocObject { get; }
    IGH_Attributes? Parent { get; set; }
    IGH_Attributes GetTopLevel { get; }
    bool IsTopLevel { get; }
    bool Selected { get; set; }
    Guid InstanceGuid { get; }
    void ExpireLayout();
    void PerformLayout();
    bool IsPickRegion(PointF point);
    void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
    GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
    GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
    GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
    GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
}

public interface IGH_DocumentOwner
{
    GH_Document? OwnerDocument();
}

public interface IGH_ObjectProxy
{
    Guid Guid { get; }
    IGH_InstanceDescription Desc { get; }
    GH_Exposure Exposure { get; }
    Type Type { get; }
    IGH_DocumentObject CreateInstance();
}

public interface IGH_UpgradeObject
{
    DateTime Version { get; }
    Guid UpgradeFrom { get; }
    Guid UpgradeTo { get; }
    IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document);
}

public interface IGH_VariableParameterComponent
{
    bool CanInsertParameter(GH_ParameterSide side, int index);
    bool CanRemoveParameter(GH_ParameterSide side, int index);
    IGH_Param CreateParameter(GH_ParameterSide side, int index);
    bool DestroyParameter(GH_ParameterSide side, int index);
    void VariableParameterMaintenance();
}

public class GH_DocObjectEventArgs : EventArgs
{
    public GH_DocObjectEventArgs(GH_Document document, IList<IGH_DocumentObject> objects)
    {
        Document = document;
        Objects = objects;
    }

    public GH_Document Document { get; }
    public IList<IGH_DocumentObject> Objects { get; }
    public int ObjectCount => Objects.Count;
}
