/*
 * Wraps an ImageRef (a path, a width, a height and a kind) as a Grasshopper value and carries it
 * through a hidden item parameter. Values come in as another ImageRef, or as text naming an
 * existing file, whose size is read from the file header. They go out as a GH_String holding just
 * the path. Saving stores the path, width, height and kind as four named items, and reading
 * rebuilds the ImageRef only when a path item is present.
 */
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Display;

namespace Prilalor.Grasshopper.Types;

public sealed class PrilalorImageGoo : GH_Goo<ImageRef>
{
    public PrilalorImageGoo() { }
    public PrilalorImageGoo(ImageRef value) : base(value) { }

    /// <summary>
    /// Valid only while the file exists, so a saved value turns invalid once its file is moved or
    /// deleted.
    /// </summary>
    public override bool IsValid => Value is not null && File.Exists(Value.Path);

    public override string TypeName => "prilalor Image";

    public override string TypeDescription =>
        "An image prilalor can render from: a captured view, a pass, a file or a render.";

    public override IGH_Goo Duplicate() => Value is null ? new PrilalorImageGoo() : new PrilalorImageGoo(Value);

    public override string ToString() =>
        Value is null ? "No image" : $"prilalor {Value.Kind} · {Value.Width} × {Value.Height}";

    public override bool CastFrom(object source)
    {
        switch (source)
        {
            case ImageRef reference:
                Value = reference;
                return true;
            // Plain strings and GH_String are both accepted; empty or whitespace text fails the
            // cast.
            case string or GH_String:
                var text = source is GH_String g ? g.Value : (string)source;
                if (string.IsNullOrWhiteSpace(text)) return false;
                // A pasted path may carry quotes and spaces around it.
                var path = text.Trim().Trim('"').Trim();
                if (!File.Exists(path)) return false;
                // The result of TryReadSize is not checked; the reference takes whatever width and
                // height it sets, with the kind "file".
                ImageHeader.TryReadSize(path, out var width, out var height);
                Value = new ImageRef(path, width, height, "file");
                return true;
            default:
                return false;
        }
    }

    public override bool CastTo<T>(ref T target)
    {
        // Only a target type that GH_String can be assigned to receives a value, and it carries
        // only the path, so size and kind are lost.
        if (Value is not null && typeof(T).IsAssignableFrom(typeof(GH_String)))
        {
            target = (T)(object)new GH_String(Value.Path);
            return true;
        }
        return false;
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (Value is not null)
        {
            writer.SetString("path", Value.Path);
            writer.SetInt32("width", Value.Width);
            writer.SetInt32("height", Value.Height);
            writer.SetString("kind", Value.Kind);
        }
        return true;
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // A goo saved without a value wrote no path item, so reading it leaves Value unset and
        // still reports success.
        if (!reader.ItemExists("path")) return true;
        Value = new ImageRef(
            reader.GetString("path"),
            reader.GetInt32("width"),
            reader.GetInt32("height"),
            reader.GetString("kind"));
        return true;
    }
}

public sealed class PrilalorImageParam : GH_Param<PrilalorImageGoo>
{
    public PrilalorImageParam()
        : base("prilalor Image", "Image", "Images prilalor can render from: captures, depth passes, line drawings, files.",
            "prilalor", "      Capture", GH_ParamAccess.item)
    { }

    public override Guid ComponentGuid => new("2f3e4d5c-6b7a-4980-a1b2-c3d4e5f6a751");

    public override GH_Exposure Exposure => GH_Exposure.hidden;
}
