/*
 * Wraps a RenderOutcome as a Grasshopper value: a render id, a file path, a cache path, an
 * optional link and a credit count. It casts out either to text holding the file path or to an
 * image goo, so a finished render can feed an image input. Saving stores five named items. A
 * missing link is written as an empty string and read back as null.
 */
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Types;

public sealed class PrilalorResultGoo : GH_Goo<RenderOutcome>
{
    public PrilalorResultGoo() { }
    public PrilalorResultGoo(RenderOutcome value) : base(value) { }

    public override bool IsValid => Value is not null;

    public override string TypeName => "prilalor Result";

    public override string TypeDescription => "A finished prilalor render: its file, its link on prilalor.ai and its id.";

    public override IGH_Goo Duplicate() => Value is null ? new PrilalorResultGoo() : new PrilalorResultGoo(Value);

    public override string ToString() =>
        Value is null ? "No prilalor render" : $"prilalor render {Value.RenderId}" + (Value.Credits > 0 ? $" · {Value.Credits} credits" : "");

    public override bool CastTo<T>(ref T target)
    {
        // This test runs first, so a target that accepts both types, such as object or IGH_Goo,
        // receives the path as a GH_String, not an image goo.
        if (Value is not null && typeof(T).IsAssignableFrom(typeof(GH_String)))
        {
            target = (T)(object)new GH_String(Value.Path);
            return true;
        }
        // A render result can feed the image slot without another Capture.
        if (Value is not null && typeof(T).IsAssignableFrom(typeof(PrilalorImageGoo)))
        {
            // Width and height are set to 0 because the file is not read here; the kind "render"
            // marks where the image came from.
            target = (T)(object)new PrilalorImageGoo(new ImageRef(Value.Path, 0, 0, "render"));
            return true;
        }
        return false;
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (Value is not null)
        {
            writer.SetString("id", Value.RenderId);
            writer.SetString("path", Value.Path);
            writer.SetString("cache", Value.CachePath);
            // A null link is stored as an empty string; Read maps the empty string back to null.
            writer.SetString("link", Value.Link ?? "");
            writer.SetInt32("credits", Value.Credits);
        }
        return true;
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // With no id item, nothing was written, so the goo stays empty.
        if (!reader.ItemExists("id")) return true;
        var link = reader.GetString("link");
        Value = new RenderOutcome(
            reader.GetString("id"),
            reader.GetString("path"),
            reader.GetString("cache"),
            string.IsNullOrEmpty(link) ? null : link,
            reader.GetInt32("credits"));
        return true;
    }
}

public sealed class PrilalorResultParam : GH_Param<PrilalorResultGoo>
{
    public PrilalorResultParam()
        : base("prilalor Result", "Result", "Finished prilalor renders.", "prilalor", "     Render", GH_ParamAccess.item) { }

    public override Guid ComponentGuid => new("7c1d2e3f-4a5b-4c6d-8e7f-9a0b1c2d3e41");

    public override GH_Exposure Exposure => GH_Exposure.hidden;
}
