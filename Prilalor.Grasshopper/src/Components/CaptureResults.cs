using GH_IO.Serialization;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Components;

// Capture components persist their newest captures too, so they survive
// Grasshopper rebuilding the component: reopening a saved definition,
// a cleared input.
//
// Bounded: at most Max entries are written; anything past the cap is
// simply not persisted. On reading, entries whose file is gone are skipped.
internal static class CaptureResults
{
    // Enough to keep a whole definition's captures across a save and reopen.
    public const int Max = 64;

    public static void Write(GH_IWriter writer, string prefix, IReadOnlyDictionary<string, ImageRef> results)
    {
        // count is both the index of each written entry and the number written, so indices run
        // 0..count-1 with no gaps.
        var count = 0;
        foreach (var (k, v) in results)
        {
            // With more than Max results, which ones are kept follows the dictionary's enumeration
            // order.
            if (count >= Max)
                break;
            writer.SetString(prefix + ".key", count, k);
            writer.SetString(prefix + ".path", count, v.Path);
            writer.SetInt32(prefix + ".width", count, v.Width);
            writer.SetInt32(prefix + ".height", count, v.Height);
            writer.SetString(prefix + ".kind", count, v.Kind);
            count++;
        }
        writer.SetInt32(prefix + ".count", count);
    }

    public static Dictionary<string, ImageRef> Read(GH_IReader reader, string prefix)
    {
        // Keys compare ordinally, the same on every machine and culture.
        Dictionary<string, ImageRef> results = new(System.StringComparer.Ordinal);
        var count = 0;
        // A document saved without this prefix yields an empty dictionary, not an error.
        if (!reader.TryGetInt32(prefix + ".count", ref count))
            return results;
        // A count above Max in the file is capped, so a larger stored count reads no more than Max
        // entries.
        for (var i = 0; i < Math.Min(count, Max); i++)
        {
            string key = "", path = "", kind = "";
            var w = 0;
            var h = 0;
            // Key and path are required; width, height and kind stay 0 or empty when absent.
            if (!reader.TryGetString(prefix + ".key", i, ref key) ||
                !reader.TryGetString(prefix + ".path", i, ref path))
                continue;
            _ = reader.TryGetInt32(prefix + ".width", i, ref w);
            _ = reader.TryGetInt32(prefix + ".height", i, ref h);
            _ = reader.TryGetString(prefix + ".kind", i, ref kind);
            // A later entry with the same key overwrites an earlier one.
            if (File.Exists(path))
                results[key] = new ImageRef(path, w, h, kind);
        }
        return results;
    }
}
