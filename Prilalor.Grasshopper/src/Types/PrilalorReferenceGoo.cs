/*
 * Wraps a ReferenceImage, which is an ImageRef plus a role string, as a Grasshopper value with a
 * hidden list parameter. ImageOf turns whatever reaches a reference input into an ImageRef: an
 * image goo, a reference goo, a wrapped object or anything that names a file. CastFrom builds on
 * ImageOf and gives each new reference the role "style". Outgoing casts yield the image path as
 * text. Saving stores the image fields plus the role, and they are read back only when a path item
 * exists.
 */
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Display;

namespace Prilalor.Grasshopper.Types;

public sealed class PrilalorReferenceGoo : GH_Goo<ReferenceImage>
{
    public PrilalorReferenceGoo() { }
    public PrilalorReferenceGoo(ReferenceImage value) : base(value) { }

    /// <summary>
    /// Validity depends on the image file still existing on disk, not only on the role being set.
    /// </summary>
    public override bool IsValid => Value is not null && File.Exists(Value.Image.Path);

    public override string TypeName => "prilalor Reference";

    public override string TypeDescription => "An image prilalor renders with as a style, material, atmosphere, color or geometry reference.";

    public override IGH_Goo Duplicate() => Value is null ? new PrilalorReferenceGoo() : new PrilalorReferenceGoo(Value);

    public override string ToString() =>
        Value is null ? "No reference" : $"prilalor {Value.Role} reference";

    // Loose on purpose: what reaches a reference slot is not always one of our types, so a
    // wrapped value is unwrapped and a string or path is taken as a file.
    internal static ImageRef? ImageOf(object? data)
    {
        // Only one level of wrapper is removed; a wrapper holding another wrapper is passed on
        // unchanged to PathOf.
        if (data is GH_ObjectWrapper wrapper && wrapper.Value is not GH_ObjectWrapper)
            data = wrapper.Value;
        // The goo checks come before the path lookup, so an existing ImageRef keeps its own size
        // and kind instead of being reread as a plain file.
        if (data is PrilalorImageGoo goo && goo.Value is not null) return goo.Value;
        if (data is PrilalorReferenceGoo referenced && referenced.Value is not null) return referenced.Value.Image;
        // Anything else that names a file goes through Display.ImageInput.
        var path = Prilalor.Grasshopper.Display.ImageInput.PathOf(data);
        // Null here means nothing usable was found, and CastFrom treats that as a failed cast.
        if (path is null) return null;
        ImageHeader.TryReadSize(path, out var width, out var height);
        return new ImageRef(path, width, height, "file");
    }

    public override bool CastFrom(object source)
    {
        if (source is PrilalorReferenceGoo reference && reference.Value is not null)
        {
            Value = reference.Value;
            return true;
        }
        // Any source other than a reference goo with a value goes through ImageOf, including an
        // image goo or a path string.
        var image = ImageOf(source);
        // An image goo can still point at a deleted file, so existence is checked here as well,
        // and a missing file fails the cast.
        if (image is null || !File.Exists(image.Path)) return false;
        // A cast always gives the role "style"; any other role can only come from an existing
        // reference goo or from a saved document.
        Value = new ReferenceImage(image, "style");
        return true;
    }

    public override bool CastTo<T>(ref T target)
    {
        if (Value is not null && typeof(T).IsAssignableFrom(typeof(GH_String)))
        {
            target = (T)(object)new GH_String(Value.Image.Path);
            return true;
        }
        return false;
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (Value is not null)
        {
            writer.SetString("path", Value.Image.Path);
            writer.SetInt32("width", Value.Image.Width);
            writer.SetInt32("height", Value.Image.Height);
            writer.SetString("kind", Value.Image.Kind);
            writer.SetString("role", Value.Role);
        }
        return true;
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // No path item means the value was null when written, so the goo stays empty and the read
        // still succeeds.
        if (!reader.ItemExists("path")) return true;
        Value = new ReferenceImage(
            new ImageRef(
                reader.GetString("path"),
                reader.GetInt32("width"),
                reader.GetInt32("height"),
                reader.GetString("kind")),
            reader.GetString("role"));
        return true;
    }
}

public sealed class PrilalorReferenceParam : GH_Param<PrilalorReferenceGoo>
{
    public PrilalorReferenceParam()
        : base("prilalor Reference", "Ref", "Images prilalor renders with as references.", "prilalor", "     Render", GH_ParamAccess.list) { }

    public override Guid ComponentGuid => new("5e6f7a8b-9c0d-4e1f-a2b3-c4d5e6f7a861");

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override System.Drawing.Bitmap Icon => Icons.Load("reference-24.png");
}
