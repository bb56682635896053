// Stands in for Grasshopper: the base of every object on a canvas (names, attributes, menus, undo,
// saving) and of every object that takes part in a solution (runtime messages, expiry).
using System.Drawing;
using System.Windows.Forms;
using GH_IO.Serialization;

namespace Grasshopper.Kernel;

public abstract class GH_InstanceDescription : IGH_InstanceDescription
{
    protected GH_InstanceDescription() { }

    protected GH_InstanceDescription(string name, string nickname, string description, string category, string subCategory)
    {
        Name = name;
        NickName = nickname;
        Description = description;
        Category = category;
        SubCategory = subCategory;
    }

    public string Name { get; set; } = "";
    public string NickName { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string SubCategory { get; set; } = "";
    public Guid InstanceGuid { get; protected set; } = Guid.NewGuid();

    public void NewInstanceGuid() => InstanceGuid = Guid.NewGuid();
}

public abstract class GH_DocumentObject : GH_InstanceDescription, IGH_DocumentObject
{
    protected IGH_Attributes m_attributes = null!;

    /// <summary>The document this object was added to; params on a component reach it through their owner.</summary>
    internal GH_Document? Document { get; set; }

    protected GH_DocumentObject() { }

    protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory) { }

    public abstract Guid ComponentGuid { get; }
    public virtual GH_Exposure Exposure => GH_Exposure.primary;
    protected virtual Bitmap? Icon => null;
    public Bitmap? Icon_24x24 => Icon;

    public IGH_Attributes Attributes
    {
        get => m_attributes;
        set => m_attributes = value;
    }

    public abstract void CreateAttributes();

    public virtual GH_Document? OnPingDocument() =>
        Document ?? (m_attributes?.Parent?.DocObject as GH_DocumentObject)?.OnPingDocument();

    /// <summary>Asks the canvas showing this object's document to draw again.</summary>
    public virtual void OnDisplayExpired(bool redraw)
    {
        if (redraw && Instances.ActiveCanvas is { } canvas && canvas.Document != null && canvas.Document == OnPingDocument())
            canvas.Refresh();
    }

    public virtual void AddedToDocument(GH_Document document) { }
    public virtual void RemovedFromDocument(GH_Document document) { }
    public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

    /// <summary>Records this object as it is now, so an undo puts it back.</summary>
    public void RecordUndoEvent(string name) => OnPingDocument()?.UndoUtil.RecordGenericObjectEvent(name, this);

    /// <summary>
    /// Only the additional items are added in this stub, unlike Grasshopper, which first fills the
    /// menu with its standard items (name, preview, enable, bake, help and the like) and then calls
    /// AppendAdditionalMenuItems.
    /// </summary>
    public virtual bool AppendMenuItems(ToolStripDropDown menu)
    {
        AppendAdditionalMenuItems(menu);
        return true;
    }

    public virtual void AppendAdditionalMenuItems(ToolStripDropDown menu) { }

    public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text) =>
        Menu_AppendItem(menu, text, null, true, false);

    public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler? click) =>
        Menu_AppendItem(menu, text, click, true, false);

    public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler? click, bool enabled) =>
        Menu_AppendItem(menu, text, click, enabled, false);

    public static ToolStripMenuItem Menu_AppendItem(ToolStripDropDown menu, string text, EventHandler? click, bool enabled, bool @checked)
    {
        var item = new ToolStripMenuItem(text) { Enabled = enabled, Checked = @checked };
        if (click != null) item.Click += click;
        menu.Items.Add(item);
        return item;
    }

    public static ToolStripSeparator Menu_AppendSeparator(ToolStripDropDown menu)
    {
        var separator = new ToolStripSeparator();
        menu.Items.Add(separator);
        return separator;
    }

    public virtual bool Write(GH_IWriter writer)
    {
        writer.SetGuid("InstanceGuid", InstanceGuid);
        writer.SetString("Name", Name);
        writer.SetString("NickName", NickName);
        if (m_attributes != null)
        {
            writer.SetDouble("PivotX", m_attributes.Pivot.X);
            writer.SetDouble("PivotY", m_attributes.Pivot.Y);
        }
        return true;
    }

    public virtual bool Read(GH_IReader reader)
    {
        if (reader.ItemExists("InstanceGuid")) InstanceGuid = reader.GetGuid("InstanceGuid");
        if (reader.ItemExists("NickName")) NickName = reader.GetString("NickName");
        if (reader.ItemExists("PivotX"))
        {
            if (m_attributes == null) CreateAttributes();
            m_attributes!.Pivot = new PointF((float)reader.GetDouble("PivotX"), (float)reader.GetDouble("PivotY"));
        }
        return true;
    }
}

public abstract class GH_ActiveObject : GH_DocumentObject, IGH_ActiveObject
{
    private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new();

    protected GH_ActiveObject() { }

    protected GH_ActiveObject(string name, string nickname, string description, string category, string subCategory)
        : base(name, nickname, description, category, subCategory) { }

    public bool Locked { get; set; }
    public GH_SolutionPhase Phase { get; set; } = GH_SolutionPhase.Blank;

    public virtual GH_RuntimeMessageLevel RuntimeMessageLevel =>
        _messages.Count == 0 ? GH_RuntimeMessageLevel.Blank : _messages.Max(m => m.Level);

    public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
        _messages.Where(m => m.Level == level).Select(m => m.Text).ToList();

    /// <summary>The same message at the same level is kept once.</summary>
    public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
    {
        if (!_messages.Contains((level, text))) _messages.Add((level, text));
    }

    public void ClearRuntimeMessages() => _messages.Clear();

    /// <summary>
    /// Drops this object's data and that of everything downstream; with <paramref name="recompute"/>
    /// the document solves again.
    /// </summary>
    public virtual void ExpireSolution(bool recompute)
    {
        if (Phase != GH_SolutionPhase.Blank)
        {
            ClearData();
            ExpireDownStreamObjects();
        }
        if (recompute) OnPingDocument()?.NewSolution(false);
    }

    protected virtual void ExpireDownStreamObjects() { }

    public virtual void ClearData()
    {
        ClearRuntimeMessages();
        Phase = GH_SolutionPhase.Blank;
    }

    public virtual void CollectData() { }
    public virtual void ComputeData() { }

    /// <summary>The object a param belongs to on the canvas: its component, or the param itself.</summary>
    internal static IGH_ActiveObject TopLevel(IGH_Param param) => (IGH_ActiveObject?)(param as IGH_OwnedParam)?.Owner ?? param;
}
