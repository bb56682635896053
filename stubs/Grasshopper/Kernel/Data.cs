// Stands in for Grasshopper: data trees, branches of goo under paths such as {0;1}.
using System.Collections;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data;

/// <summary>A branch address: a list of whole numbers.</summary>
public sealed class GH_Path : IComparable<GH_Path>, IEquatable<GH_Path>
{
    public GH_Path(params int[] indices) => Indices = indices.Length == 0 ? [0] : indices.ToArray();

    public int[] Indices { get; }
    public int Length => Indices.Length;

    public int CompareTo(GH_Path? other)
    {
        if (other is null) return 1;
        for (var i = 0; i < Math.Min(Length, other.Length); i++)
            if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
        return Length.CompareTo(other.Length);
    }

    public bool Equals(GH_Path? other) => other is not null && Indices.SequenceEqual(other.Indices);
    public override bool Equals(object? obj) => Equals(obj as GH_Path);
    public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
    public override string ToString() => "{" + string.Join(";", Indices) + "}";
}

/// <summary>Any data tree, whatever its goo.</summary>
public interface IGH_Structure
{
    int DataCount { get; }
    int PathCount { get; }
    bool IsEmpty { get; }
    IList<GH_Path> Paths { get; }
    IEnumerable<IGH_Goo> AllData(bool skipNulls);
    IList get_Branch(GH_Path path);
}

/// <summary>A data tree of <typeparamref name="T"/>: branches kept in path order.</summary>
public sealed class GH_Structure<T> : IGH_Structure where T : IGH_Goo
{
    private readonly SortedDictionary<GH_Path, List<T>> _branches = new();

    public int DataCount => _branches.Values.Sum(b => b.Count);
    public int PathCount => _branches.Count;
    public bool IsEmpty => DataCount == 0;
    public IList<GH_Path> Paths => _branches.Keys.ToList();
    public IList<List<T>> Branches => _branches.Values.ToList();

    public List<T> EnsurePath(GH_Path path)
    {
        if (!_branches.TryGetValue(path, out var branch)) _branches[path] = branch = new List<T>();
        return branch;
    }

    public void Append(T data) => Append(data, new GH_Path(0));
    public void Append(T data, GH_Path path) => EnsurePath(path).Add(data);
    public void AppendRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);
    public void Clear() => _branches.Clear();

    /// <summary>
    /// A path with no branch gives a new empty list in this stub, whereas Grasshopper's
    /// GH_Structure returns null for a path it does not hold.
    /// </summary>
    public IList get_Branch(GH_Path path) => _branches.TryGetValue(path, out var branch) ? branch : new List<T>();

    public IEnumerable<T> FlattenData() => _branches.Values.SelectMany(b => b);

    public IEnumerable<IGH_Goo> AllData(bool skipNulls) =>
        FlattenData().Where(g => !skipNulls || g != null).Cast<IGH_Goo>();

    /// <summary>A copy whose items are duplicates, so changing one tree leaves the other.</summary>
    public GH_Structure<T> Duplicate()
    {
        var copy = new GH_Structure<T>();
        foreach (var (path, branch) in _branches)
            copy.AppendRange(branch.Select(g => g == null ? g : (T)g.Duplicate()), path);
        return copy;
    }
}
