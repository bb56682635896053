namespace Prilalor.Core;

using System;

// One piece of started work, written as kind:id:count. A render is a single
// render; a batch is several renders started together, so it carries its count.
internal sealed record PendingWork(string Kind, string Id, int Count)
{
    public const string RenderKind = "render";
    public const string BatchKind = "batch";

    public override string ToString() => $"{Kind}:{Id}:{Count}";

    /// <summary>
    /// Returns null on anything malformed: wrong part count, empty id, a count that is not a whole
    /// number of at least 1, or an unknown kind.
    /// </summary>
    public static PendingWork? Parse(string? text)
    {
        var parts = (text ?? "").Split(':');
        if (parts.Length != 3 || parts[1].Length == 0 || !int.TryParse(parts[2], out var count) || count < 1) return null;
        return parts[0] switch
        {
            RenderKind => new PendingWork(RenderKind, parts[1], 1),
            BatchKind => new PendingWork(BatchKind, parts[1], count),
            _ => null,
        };
    }
}
