// Stands in for Grasshopper: converting raw values and goo into the goo a param holds.
using System.Drawing;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

namespace Grasshopper.Kernel;

public static class GH_Convert
{
    /// <summary>The geometry inside goo, or the geometry itself; null for anything else.</summary>
    public static GeometryBase? ToGeometryBase(object? data) => data switch
    {
        GeometryBase geometry => geometry,
        IGH_Goo goo => goo.ScriptVariable() as GeometryBase,
        _ => null,
    };

    /// <summary>A raw value wrapped in the goo that fits it.</summary>
    public static IGH_Goo? ToGoo(object? data) => data switch
    {
        null => null,
        IGH_Goo goo => goo,
        string s => new GH_String(s),
        int i => new GH_Integer(i),
        double d => new GH_Number(d),
        float f => new GH_Number(f),
        bool b => new GH_Boolean(b),
        Guid g => new GH_Guid(g),
        DateTime t => new GH_Time(t),
        Color c => new GH_Colour(c),
        Plane p => new GH_Plane(p),
        Point3d p => new GH_Point(p),
        Curve c => new GH_Curve(c),
        GeometryBase g => new GH_GeometryGoo(g),
        _ => new GH_ObjectWrapper(data),
    };

    /// <summary>
    /// Casts <paramref name="data"/> to <typeparamref name="T"/>: as it is, by the source's own
    /// CastTo, then by a new target's CastFrom. Raw values are wrapped first.
    /// </summary>
    public static bool TryCast<T>(object? data, out T result)
    {
        result = default!;
        if (data is null) return false;
        if (data is T same)
        {
            result = same;
            return true;
        }
        // A geometry param set from Rhino references the object an id names.
        if (typeof(IGH_GeometricGoo).IsAssignableFrom(typeof(T)) && GooCast.Geometry(data) is GeometryBase referenced) data = referenced;
        var goo = ToGoo(data)!;
        if (goo is T wrapped)
        {
            result = wrapped;
            return true;
        }
        if (goo.CastTo(ref result)) return true;
        var type = typeof(T);
        if (!typeof(IGH_Goo).IsAssignableFrom(type) || type.IsAbstract || type.IsInterface
            || type.GetConstructor(Type.EmptyTypes) is null) return false;
        var target = (IGH_Goo)Activator.CreateInstance(type)!;
        if (!target.CastFrom(goo) && !(goo.ScriptVariable() is { } raw && raw != goo && target.CastFrom(raw))) return false;
        result = (T)target;
        return true;
    }

    /// <summary>The goo a param of goo type <paramref name="type"/> keeps for <paramref name="data"/>, or null when it does not cast.</summary>
    internal static IGH_Goo? ToGooOf(Type type, object? data, out bool failed)
    {
        failed = false;
        if (data is null) return null;
        var method = typeof(GH_Convert).GetMethod(nameof(TryCast))!.MakeGenericMethod(type);
        var args = new object?[] { data, null };
        if ((bool)method.Invoke(null, args)!) return (IGH_Goo?)args[1];
        failed = true;
        return null;
    }
}
