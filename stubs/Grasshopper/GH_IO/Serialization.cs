// Stands in for GH_IO: the writer and reader a Grasshopper object saves itself through, as nested
// chunks of named (optionally indexed) items, and an archive that keeps them as XML.
using System.Globalization;
using System.Xml.Linq;

namespace GH_IO.Serialization;

/// <summary>Where an object writes what it keeps.</summary>
public interface GH_IWriter
{
    string Name { get; }
    int Index { get; }
    void SetString(string name, string value);
    void SetString(string name, int index, string value);
    void SetInt32(string name, int value);
    void SetInt32(string name, int index, int value);
    void SetDouble(string name, double value);
    void SetDouble(string name, int index, double value);
    void SetBoolean(string name, bool value);
    void SetGuid(string name, Guid value);
    void SetGuid(string name, int index, Guid value);
    GH_IWriter CreateChunk(string name);
    GH_IWriter CreateChunk(string name, int index);
}

/// <summary>Where an object reads back what it kept.</summary>
public interface GH_IReader
{
    string Name { get; }
    int Index { get; }
    bool ItemExists(string name);
    bool ItemExists(string name, int index);
    string GetString(string name);
    string GetString(string name, int index);
    int GetInt32(string name);
    int GetInt32(string name, int index);
    double GetDouble(string name);
    double GetDouble(string name, int index);
    bool GetBoolean(string name);
    Guid GetGuid(string name);
    Guid GetGuid(string name, int index);
    bool TryGetString(string name, ref string value);
    bool TryGetString(string name, int index, ref string value);
    bool TryGetInt32(string name, ref int value);
    bool TryGetInt32(string name, int index, ref int value);
    bool TryGetDouble(string name, ref double value);
    bool TryGetBoolean(string name, ref bool value);
    GH_IReader? FindChunk(string name);
    GH_IReader? FindChunk(string name, int index);
    IReadOnlyList<GH_IReader> Chunks { get; }
}

/// <summary>One chunk: named items and nested chunks. An index of -1 means none.</summary>
public sealed class GH_Chunk : GH_IWriter, GH_IReader
{
    private readonly Dictionary<(string, int), object> _items = new();
    private readonly List<GH_Chunk> _chunks = new();

    public GH_Chunk(string name, int index = -1)
    {
        Name = name;
        Index = index;
    }

    public string Name { get; }
    public int Index { get; }
    public IReadOnlyList<GH_IReader> Chunks => _chunks;

    private void Set(string name, int index, object value) => _items[(name, index)] = value;

    private T Get<T>(string name, int index)
    {
        if (!_items.TryGetValue((name, index), out var value))
            throw new KeyNotFoundException($"The chunk {Name} has no item {name}{(index < 0 ? "" : "(" + index + ")")}.");
        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }

    private bool TryGet<T>(string name, int index, ref T value)
    {
        if (!_items.TryGetValue((name, index), out var found) || found is not T typed) return false;
        value = typed;
        return true;
    }

    public void SetString(string name, string value) => Set(name, -1, value ?? "");
    public void SetString(string name, int index, string value) => Set(name, index, value ?? "");
    public void SetInt32(string name, int value) => Set(name, -1, value);
    public void SetInt32(string name, int index, int value) => Set(name, index, value);
    public void SetDouble(string name, double value) => Set(name, -1, value);
    public void SetDouble(string name, int index, double value) => Set(name, index, value);
    public void SetBoolean(string name, bool value) => Set(name, -1, value);
    public void SetGuid(string name, Guid value) => Set(name, -1, value);
    public void SetGuid(string name, int index, Guid value) => Set(name, index, value);

    public GH_IWriter CreateChunk(string name) => CreateChunk(name, -1);

    public GH_IWriter CreateChunk(string name, int index)
    {
        var chunk = new GH_Chunk(name, index);
        _chunks.Add(chunk);
        return chunk;
    }

    public bool ItemExists(string name) => _items.ContainsKey((name, -1));
    public bool ItemExists(string name, int index) => _items.ContainsKey((name, index));
    public string GetString(string name) => Get<string>(name, -1);
    public string GetString(string name, int index) => Get<string>(name, index);
    public int GetInt32(string name) => Get<int>(name, -1);
    public int GetInt32(string name, int index) => Get<int>(name, index);
    public double GetDouble(string name) => Get<double>(name, -1);
    public double GetDouble(string name, int index) => Get<double>(name, index);
    public bool GetBoolean(string name) => Get<bool>(name, -1);
    public Guid GetGuid(string name) => (Guid)_items[(name, -1)];
    public Guid GetGuid(string name, int index) => (Guid)_items[(name, index)];
    public bool TryGetString(string name, ref string value) => TryGet(name, -1, ref value);
    public bool TryGetString(string name, int index, ref string value) => TryGet(name, index, ref value);
    public bool TryGetInt32(string name, ref int value) => TryGet(name, -1, ref value);
    public bool TryGetInt32(string name, int index, ref int value) => TryGet(name, index, ref value);
    public bool TryGetDouble(string name, ref double value) => TryGet(name, -1, ref value);
    public bool TryGetBoolean(string name, ref bool value) => TryGet(name, -1, ref value);

    public GH_IReader? FindChunk(string name) => FindChunk(name, -1);

    public GH_IReader? FindChunk(string name, int index) =>
        _chunks.FirstOrDefault(c => c.Name == name && c.Index == index);

    internal XElement ToXml()
    {
        var element = new XElement("chunk", new XAttribute("name", Name));
        if (Index >= 0) element.Add(new XAttribute("index", Index));
        foreach (var item in _items)
        {
            var (name, index) = item.Key;
            var type = item.Value switch { int => "int", double => "double", bool => "bool", Guid => "guid", _ => "string" };
            var node = new XElement("item", new XAttribute("name", name), new XAttribute("type", type),
                Convert.ToString(item.Value, CultureInfo.InvariantCulture));
            if (index >= 0) node.Add(new XAttribute("index", index));
            element.Add(node);
        }
        foreach (var chunk in _chunks) element.Add(chunk.ToXml());
        return element;
    }

    internal static GH_Chunk FromXml(XElement element)
    {
        var chunk = new GH_Chunk((string)element.Attribute("name")!, (int?)element.Attribute("index") ?? -1);
        foreach (var node in element.Elements("item"))
        {
            var text = node.Value;
            object value = (string)node.Attribute("type")! switch
            {
                "int" => int.Parse(text, CultureInfo.InvariantCulture),
                "double" => double.Parse(text, CultureInfo.InvariantCulture),
                "bool" => bool.Parse(text),
                "guid" => Guid.Parse(text),
                _ => text,
            };
            chunk.Set((string)node.Attribute("name")!, (int?)node.Attribute("index") ?? -1, value);
        }
        foreach (var child in element.Elements("chunk")) chunk._chunks.Add(FromXml(child));
        return chunk;
    }
}

/// <summary>A whole archive: one root chunk, kept as XML text or in a file.</summary>
public sealed class GH_Archive
{
    private GH_Chunk _root = new("Archive");

    /// <summary>Starts the archive afresh with a root chunk of this name and returns it to write into.</summary>
    public GH_IWriter CreateTopLevelNode(string name) => _root = new GH_Chunk(name);

    public GH_IReader GetRootNode => _root;

    /// <summary>
    /// The XML uses this stub's own chunk and item elements with short type names (int, double,
    /// bool, guid, string). Grasshopper's own XML archives use a different layout with typed items,
    /// so text written by one does not load in the other.
    /// </summary>
    public string Serialize_Xml() => new XDocument(_root.ToXml()).ToString();

    public bool Deserialize_Xml(string xml)
    {
        _root = GH_Chunk.FromXml(XDocument.Parse(xml).Root!);
        return true;
    }

    /// <summary>
    /// This always writes XML text whatever the file's extension, whereas GH_IO's archive picks a
    /// binary or XML form from the extension. With overwrite false, an existing file is left alone
    /// and the call returns false.
    /// </summary>
    public bool WriteToFile(string path, bool overwrite = true)
    {
        if (!overwrite && File.Exists(path)) return false;
        File.WriteAllText(path, Serialize_Xml());
        return true;
    }

    public bool ReadFromFile(string path) => Deserialize_Xml(File.ReadAllText(path));
}
