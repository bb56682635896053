// Stands in for Grasshopper: loading .gha libraries (their assembly info, their priority loaders,
// their objects and upgraders), the component server that makes objects by id or by name, the
// upgrade helpers, and the settings kept between sessions.
using System.Drawing;
using System.Reflection;
using System.Xml.Linq;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;

namespace Grasshopper.Kernel;

/// <summary>What a library says about itself.</summary>
public abstract class GH_AssemblyInfo
{
    public virtual string Name => "";
    public virtual Bitmap? Icon => null;
    public virtual string Description => "";
    public virtual Guid Id => Guid.Empty;
    public virtual string AuthorName => "";
    public virtual string AuthorContact => "";
    public virtual string Version => "";
    /// <summary>The file the library was loaded from.</summary>
    public string Location { get; internal set; } = "";
}

/// <summary>Runs first when a library loads; Abort keeps the library's objects out.</summary>
public abstract class GH_AssemblyPriority
{
    public abstract GH_LoadingInstruction PriorityLoad();
}

internal sealed class GH_ObjectProxy : GH_InstanceDescription, IGH_ObjectProxy
{
    public GH_ObjectProxy(Type type, IGH_DocumentObject sample)
        : base(sample.Name, sample.NickName, sample.Description, sample.Category, sample.SubCategory)
    {
        Type = type;
        Guid = sample.ComponentGuid;
        Exposure = sample.Exposure;
    }

    public Guid Guid { get; }
    public IGH_InstanceDescription Desc => this;
    public GH_Exposure Exposure { get; }
    public Type Type { get; }
    public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(Type)!;
}

public sealed class GH_ComponentServer
{
    private readonly List<IGH_ObjectProxy> _proxies = new();

    internal GH_ComponentServer()
    {
        foreach (var type in new[]
                 {
                     typeof(Param_String), typeof(Param_Integer), typeof(Param_Number), typeof(Param_Boolean),
                     typeof(Param_GenericObject), typeof(Param_Curve), typeof(Param_Geometry), typeof(Param_Colour),
                     typeof(Param_Plane), typeof(Param_Time), typeof(Param_Guid), typeof(GH_ValueList),
                     typeof(GH_NumberSlider), typeof(GH_ButtonObject), typeof(GH_DataRecorder), typeof(GH_Panel), typeof(GH_Group),
                     typeof(Param_Point), typeof(Components.Component_ConstructPoint), typeof(Components.Component_Box2Pt),
                     typeof(Components.Component_CreateSet),
                 })
            AddProxy(type);
    }

    public IList<IGH_ObjectProxy> ObjectProxies => _proxies.AsReadOnly();
    public List<GH_AssemblyInfo> Libraries { get; } = new();
    public List<IGH_UpgradeObject> Upgraders { get; } = new();
    /// <summary>Why objects of a library could not be made, one line each.</summary>
    public List<string> LoadingErrors { get; } = new();

    private void AddProxy(Type type)
    {
        try
        {
            var sample = (IGH_DocumentObject)Activator.CreateInstance(type)!;
            if (_proxies.All(p => p.Guid != sample.ComponentGuid)) _proxies.Add(new GH_ObjectProxy(type, sample));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            LoadingErrors.Add($"{type.FullName}: {(e.InnerException ?? e).Message}");
        }
    }

    public IGH_ObjectProxy? EmitObjectProxy(Guid id) => _proxies.FirstOrDefault(p => p.Guid == id);

    public IGH_DocumentObject? EmitObject(Guid id) => EmitObjectProxy(id)?.CreateInstance();

    /// <summary>The object whose name or nickname is <paramref name="name"/>.</summary>
    public IGH_ObjectProxy? FindObjectByName(string name, bool ignoreWhiteSpace, bool ignoreCase)
    {
        string Clean(string s) => ignoreWhiteSpace ? string.Concat(s.Where(c => !char.IsWhiteSpace(c))) : s;
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var wanted = Clean(name);
        return _proxies.FirstOrDefault(p => string.Equals(Clean(p.Desc.Name), wanted, comparison))
            ?? _proxies.FirstOrDefault(p => string.Equals(Clean(p.Desc.NickName), wanted, comparison));
    }

    /// <summary>
    /// Loads a library as Grasshopper does: its priority loaders first (an Abort keeps the rest
    /// out), then its assembly info, its objects and its upgraders. Null when it could not load.
    /// </summary>
    public GH_AssemblyInfo? LoadLibrary(string path)
    {
        var assembly = Assembly.LoadFrom(path);
        var types = assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
        foreach (var type in types.Where(t => typeof(GH_AssemblyPriority).IsAssignableFrom(t)))
            if (((GH_AssemblyPriority)Activator.CreateInstance(type)!).PriorityLoad() == GH_LoadingInstruction.Abort) return null;
        var info = types.Where(t => typeof(GH_AssemblyInfo).IsAssignableFrom(t))
            .Select(t => (GH_AssemblyInfo)Activator.CreateInstance(t)!).FirstOrDefault();
        foreach (var type in types.Where(t => typeof(IGH_DocumentObject).IsAssignableFrom(t))) AddProxy(type);
        foreach (var type in types.Where(t => typeof(IGH_UpgradeObject).IsAssignableFrom(t)))
            Upgraders.Add((IGH_UpgradeObject)Activator.CreateInstance(type)!);
        if (info != null)
        {
            info.Location = path;
            Libraries.Add(info);
        }
        return info;
    }
}

public static class GH_UpgradeUtil
{
    /// <summary>Moves every wire into <paramref name="from"/> onto <paramref name="to"/>.</summary>
    public static void MigrateSources(IGH_Param from, IGH_Param to)
    {
        foreach (var source in from.Sources.ToList())
        {
            to.AddSource(source);
            from.RemoveSource(source);
        }
    }

    /// <summary>Moves every wire out of <paramref name="from"/> onto <paramref name="to"/>.</summary>
    public static void MigrateRecipients(IGH_Param from, IGH_Param to)
    {
        foreach (var recipient in from.Recipients.ToList()) recipient.ReplaceSource(from, to);
    }
}

/// <summary>Settings kept between sessions, in an XML file in the user's application data.</summary>
public sealed class GH_SettingsServer
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);

    public GH_SettingsServer(string name)
    {
        _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", name + ".xml");
        try
        {
            if (File.Exists(_path))
                foreach (var item in XDocument.Load(_path).Root!.Elements("item"))
                    _values[(string)item.Attribute("key")!] = item.Value;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Xml.XmlException) { }
    }

    public bool GetValue(string key, bool @default) =>
        _values.TryGetValue(key, out var text) && bool.TryParse(text, out var value) ? value : @default;

    public void SetValue(string key, bool value) => _values[key] = value.ToString();

    public void WritePersistentSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        new XDocument(new XElement("settings", _values.Select(v => new XElement("item", new XAttribute("key", v.Key), v.Value)))).Save(_path);
    }
}
