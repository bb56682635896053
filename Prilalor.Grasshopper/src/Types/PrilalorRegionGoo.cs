/*
 * Wraps a Region as a Grasshopper value whose text form is its JSON. CastFrom accepts a Region,
 * another region goo, or JSON text parsed by Region.FromJson. CastTo turns the region back into
 * that JSON as a GH_String. Saving stores the same JSON under a single "region" item.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core.Regions;

namespace Prilalor.Grasshopper.Types;

/// <summary>
/// A <see cref="Region"/> as a Grasshopper value: the part of an image a render edits or erases.
/// It is saved and converted to text as its JSON.
/// </summary>
public sealed class PrilalorRegionGoo : GH_Goo<Region>
{
    public PrilalorRegionGoo() { }
    public PrilalorRegionGoo(Region value) : base(value) { }

    /// <summary>
    /// Unlike the image types, validity needs only a value and does no file check.
    /// </summary>
    public override bool IsValid => Value is not null;

    public override string TypeName => "prilalor Region";

    public override string TypeDescription => "The part of an image to edit or erase, in fractions of the image from its top-left.";

    public override IGH_Goo Duplicate() => Value is null ? new PrilalorRegionGoo() : new PrilalorRegionGoo(Value);

    public override string ToString() => Value?.ToString() ?? "No region";

    public override bool CastFrom(object source)
    {
        if (source is Region region)
        {
            Value = region;
            return true;
        }

        // Anything from which a region reads back: the Goo itself or the JSON text.
        if (source is PrilalorRegionGoo goo && goo.Value is not null)
        {
            Value = goo.Value;
            return true;
        }
        // Sources that are neither GH_String nor string become null text before parsing; the cast
        // succeeds only if FromJson returns a region.
        var text = source switch
        {
            GH_String s => s.Value,
            string s => s,
            _ => null,
        };
        var parsed = Region.FromJson(text);
        if (parsed is null) return false;
        Value = parsed;
        return true;
    }

    public override bool CastTo<T>(ref T target)
    {
        if (Value is not null && typeof(T).IsAssignableFrom(typeof(GH_String)))
        {
            target = (T)(object)new GH_String(Value.ToJson());
            return true;
        }
        return false;
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (Value is not null)
            writer.SetString("region", Value.ToJson());
        return true;
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        if (reader.ItemExists("region"))
            Value = Region.FromJson(reader.GetString("region"));
        return true;
    }
}

public sealed class PrilalorRegionParam : GH_Param<PrilalorRegionGoo>
{
    public PrilalorRegionParam()
        : base("prilalor Region", "Reg", "The part of an image to edit or erase.", "prilalor", "    Edit", GH_ParamAccess.item) { }

    public override Guid ComponentGuid => new("15fd7dd5-c84b-43b4-8dc7-8aabcd0379a3");

    public override GH_Exposure Exposure => GH_Exposure.hidden;
}
