// Stands in for Grasshopper: goo, the wrappers every value travels in between params, with the casts
// between text, numbers, booleans and the rest.
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types;

/// <summary>
/// Grasshopper's own IGH_Goo also declares IsValidWhyNot and EmitProxy, which this stub leaves out.
/// </summary>
public interface IGH_Goo : GH_ISerializable
{
    bool IsValid { get; }
    string TypeName { get; }
    string TypeDescription { get; }
    IGH_Goo Duplicate();
    string ToString();
    bool CastFrom(object source);
    bool CastTo<Q>(ref Q target);
    object? ScriptVariable();
}

/// <summary>Goo holding geometry.</summary>
public interface IGH_GeometricGoo : IGH_Goo
{
}

public abstract class GH_Goo<T> : IGH_Goo
{
    public T m_value = default!;

    protected GH_Goo() { }
    protected GH_Goo(T internal_data) => m_value = internal_data;

    public virtual T Value
    {
        get => m_value;
        set => m_value = value;
    }

    public abstract bool IsValid { get; }
    public abstract string TypeName { get; }
    public abstract string TypeDescription { get; }
    public abstract IGH_Goo Duplicate();
    public abstract override string ToString();

    public virtual bool CastFrom(object source) => false;

    /// <summary>Hands the value over wherever its type fits.</summary>
    public virtual bool CastTo<Q>(ref Q target)
    {
        if (m_value is Q value)
        {
            target = value;
            return true;
        }
        return false;
    }

    public virtual object? ScriptVariable() => m_value;
    public virtual bool Write(GH_IWriter writer) => true;
    public virtual bool Read(GH_IReader reader) => true;
}

/// <summary>The casts the primitive goo share: from and to text, numbers and booleans.</summary>
internal static class GooCast
{
    public static object? Unwrap(object? source) => source is IGH_Goo goo ? goo.ScriptVariable() : source;

    /// <summary>The geometry itself, or that of the Rhino object an id (or its text) names, as geometry params reference it.</summary>
    public static object? Geometry(object? source) => Unwrap(source) switch
    {
        Guid id => Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(id)?.Geometry,
        string s when Guid.TryParse(s.Trim(), out var id) => Rhino.RhinoDoc.ActiveDoc?.Objects.FindId(id)?.Geometry,
        var other => other,
    };

    public static bool ToDouble(object? source, out double value)
    {
        value = 0;
        switch (Unwrap(source))
        {
            case double d: value = d; return true;
            case int i: value = i; return true;
            case float f: value = f; return true;
            case decimal m: value = (double)m; return true;
            case bool b: value = b ? 1 : 0; return true;
            case string s: return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            default: return false;
        }
    }

    public static bool ToBoolean(object? source, out bool value)
    {
        value = false;
        switch (Unwrap(source))
        {
            case bool b: value = b; return true;
            case int i: value = i != 0; return true;
            case double d: value = d != 0; return true;
            case string s:
                var t = s.Trim().ToLowerInvariant();
                if (t is "true" or "yes" or "1") { value = true; return true; }
                if (t is "false" or "no" or "0") return true;
                return false;
            default: return false;
        }
    }

    public static bool ToText(object? source, out string value)
    {
        value = "";
        var raw = Unwrap(source);
        if (raw is string or int or double or bool or Guid or decimal or DateTime)
        {
            value = Convert.ToString(raw, CultureInfo.InvariantCulture)!;
            return true;
        }
        return false;
    }

    /// <summary>Hands a primitive over as a raw value, a goo or text, whichever <typeparamref name="Q"/> is.</summary>
    public static bool To<Q>(object? value, ref Q target)
    {
        object? result = null;
        var q = typeof(Q);
        if (value is Q direct) result = direct;
        else if (q == typeof(string) && ToText(value, out var s)) result = s;
        else if (q == typeof(double) && ToDouble(value, out var d)) result = d;
        else if (q == typeof(int) && ToDouble(value, out var i)) result = (int)Math.Round(i);
        else if (q == typeof(bool) && ToBoolean(value, out var b)) result = b;
        else if (q.IsAssignableFrom(typeof(GH_String)) && ToText(value, out var gs)) result = new GH_String(gs);
        else if (q.IsAssignableFrom(typeof(GH_Number)) && ToDouble(value, out var gd)) result = new GH_Number(gd);
        else if (q.IsAssignableFrom(typeof(GH_Integer)) && ToDouble(value, out var gi)) result = new GH_Integer((int)Math.Round(gi));
        else if (q.IsAssignableFrom(typeof(GH_Boolean)) && ToBoolean(value, out var gb)) result = new GH_Boolean(gb);
        if (result is null) return false;
        target = (Q)result;
        return true;
    }
}

public class GH_String : GH_Goo<string>
{
    public GH_String() : base("") { }
    public GH_String(string text) : base(text) { }
    public override bool IsValid => m_value != null;
    public override string TypeName => "Text";
    public override string TypeDescription => "A piece of text";
    public override IGH_Goo Duplicate() => new GH_String(m_value);
    public override string ToString() => m_value ?? "";
    public override bool CastFrom(object source)
    {
        if (!GooCast.ToText(source, out var text)) return false;
        m_value = text;
        return true;
    }
    public override bool CastTo<Q>(ref Q target) => GooCast.To(m_value, ref target);
    public override bool Write(GH_IWriter writer) { writer.SetString("value", m_value); return true; }
    public override bool Read(GH_IReader reader) { m_value = reader.GetString("value"); return true; }
}

public class GH_Number : GH_Goo<double>
{
    public GH_Number() { }
    public GH_Number(double number) : base(number) { }
    public override bool IsValid => !double.IsNaN(m_value);
    public override string TypeName => "Number";
    public override string TypeDescription => "A number";
    public override IGH_Goo Duplicate() => new GH_Number(m_value);
    public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
    public override bool CastFrom(object source)
    {
        if (!GooCast.ToDouble(source, out var number)) return false;
        m_value = number;
        return true;
    }
    public override bool CastTo<Q>(ref Q target) => GooCast.To(m_value, ref target);
    public override bool Write(GH_IWriter writer) { writer.SetDouble("value", m_value); return true; }
    public override bool Read(GH_IReader reader) { m_value = reader.GetDouble("value"); return true; }
}

public class GH_Integer : GH_Goo<int>
{
    public GH_Integer() { }
    public GH_Integer(int number) : base(number) { }
    public override bool IsValid => true;
    public override string TypeName => "Integer";
    public override string TypeDescription => "A whole number";
    public override IGH_Goo Duplicate() => new GH_Integer(m_value);
    public override string ToString() => m_value.ToString(CultureInfo.InvariantCulture);
    public override bool CastFrom(object source)
    {
        if (!GooCast.ToDouble(source, out var number)) return false;
        m_value = (int)Math.Round(number);
        return true;
    }
    public override bool CastTo<Q>(ref Q target) => GooCast.To(m_value, ref target);
    public override bool Write(GH_IWriter writer) { writer.SetInt32("value", m_value); return true; }
    public override bool Read(GH_IReader reader) { m_value = reader.GetInt32("value"); return true; }
}

public class GH_Boolean : GH_Goo<bool>
{
    public GH_Boolean() { }
    public GH_Boolean(bool value) : base(value) { }
    public override bool IsValid => true;
    public override string TypeName => "Boolean";
    public override string TypeDescription => "A true or false value";
    public override IGH_Goo Duplicate() => new GH_Boolean(m_value);
    public override string ToString() => m_value ? "True" : "False";
    public override bool CastFrom(object source)
    {
        if (!GooCast.ToBoolean(source, out var value)) return false;
        m_value = value;
        return true;
    }
    public override bool CastTo<Q>(ref Q target) => GooCast.To(m_value, ref target);
    public override bool Write(GH_IWriter writer) { writer.SetBoolean("value", m_value); return true; }
    public override bool Read(GH_IReader reader) { m_value = reader.GetBoolean("value"); return true; }
}

public class GH_Guid : GH_Goo<Guid>
{
    public GH_Guid() { }
    public GH_Guid(Guid id) : base(id) { }
    public override bool IsValid => m_value != Guid.Empty;
    public override string TypeName => "Guid";
    public override string TypeDescription => "An id";
    public override IGH_Goo Duplicate() => new GH_Guid(m_value);
    public override string ToString() => m_value.ToString();
    public override bool CastFrom(object source)
    {
        switch (GooCast.Unwrap(source))
        {
            case Guid id: m_value = id; return true;
            case string s when Guid.TryParse(s, out var parsed): m_value = parsed; return true;
            default: return false;
        }
    }
    public override bool CastTo<Q>(ref Q target) => GooCast.To(m_value, ref target);
    public override bool Write(GH_IWriter writer) { writer.SetGuid("value", m_value); return true; }
    public override bool Read(GH_IReader reader) { m_value = reader.GetGuid("value"); return true; }
}

/// <summary>
/// This goo keeps the base Write and Read, which store nothing and still return true, so a time
/// does not survive a save. Grasshopper's time goo writes its date.
/// </summary>
public class GH_Time : GH_Goo<DateTime>
{
    public GH_Time() { }
    public GH_Time(DateTime time) : base(time) { }
    public override bool IsValid => true;
    public override string TypeName => "Time";
    public override string TypeDescription => "A date and time";
    public override IGH_Goo Duplicate() => new GH_Time(m_value);
    public override string ToString() => m_value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    public override bool CastFrom(object source)
    {
        switch (GooCast.Unwrap(source))
        {
            case DateTime time: m_value = time; return true;
            case string s when DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed): m_value = parsed; return true;
            default: return false;
        }
    }
    public override bool CastTo<Q>(ref Q target) => GooCast.To(m_value, ref target);
}

public class GH_Colour : GH_Goo<Color>
{
    public GH_Colour() { }
    public GH_Colour(Color colour) : base(colour) { }
    public override bool IsValid => true;
    public override string TypeName => "Colour";
    public override string TypeDescription => "A colour and how opaque it is";
    public override IGH_Goo Duplicate() => new GH_Colour(m_value);
    public override string ToString() => $"{m_value.A},{m_value.R},{m_value.G},{m_value.B}";

    /// <summary>From a colour, a name ("White"), or "r,g,b" / "a,r,g,b" text.</summary>
    public override bool CastFrom(object source)
    {
        switch (GooCast.Unwrap(source))
        {
            case Color colour: m_value = colour; return true;
            case int argb: m_value = Color.FromArgb(argb); return true;
            case string s:
                var parts = s.Split(',').Select(p => int.TryParse(p.Trim(), out var v) ? v : -1).ToArray();
                if (parts.Length is 3 or 4 && parts.All(p => p is >= 0 and <= 255))
                {
                    m_value = parts.Length == 3 ? Color.FromArgb(parts[0], parts[1], parts[2]) : Color.FromArgb(parts[0], parts[1], parts[2], parts[3]);
                    return true;
                }
                var named = Color.FromName(s.Trim());
                if (!named.IsKnownColor) return false;
                m_value = named;
                return true;
            default: return false;
        }
    }
    public override bool Write(GH_IWriter writer) { writer.SetInt32("argb", m_value.ToArgb()); return true; }
    public override bool Read(GH_IReader reader) { m_value = Color.FromArgb(reader.GetInt32("argb")); return true; }
}

/// <summary>
/// Here too Write and Read are the base ones, which save and load nothing and return true, so a
/// plane is lost when the document is saved and opened again. Grasshopper's plane goo writes its
/// plane into the file.
/// </summary>
public class GH_Plane : GH_Goo<Plane>
{
    public GH_Plane() : base(Plane.WorldXY) { }
    public GH_Plane(Plane plane) : base(plane) { }
    public override bool IsValid => m_value.IsValid;
    public override string TypeName => "Plane";
    public override string TypeDescription => "A plane";
    public override IGH_Goo Duplicate() => new GH_Plane(m_value);
    public override string ToString() => $"O({m_value.Origin.X:0.###},{m_value.Origin.Y:0.###},{m_value.Origin.Z:0.###})";
    public override bool CastFrom(object source)
    {
        if (GooCast.Unwrap(source) is not Plane plane) return false;
        m_value = plane;
        return true;
    }
}

/// <summary>
/// IGH_GeometricGoo declares nothing in this stub. Through Grasshopper's interface, its curve goo
/// also carries a bounding box, a reference id, transforms and morphs. This class has none of
/// these, and it saves nothing either, since it keeps the base Write and Read.
/// </summary>
public class GH_Curve : GH_Goo<Curve>, IGH_GeometricGoo
{
    public GH_Curve() { }
    public GH_Curve(Curve curve) : base(curve) { }
    public override bool IsValid => m_value != null;
    public override string TypeName => "Curve";
    public override string TypeDescription => "A curve";
    /// <summary>
    /// The copy holds the very same Curve object, so a change made through one goo shows in the
    /// other. Grasshopper's curve goo duplicates the geometry itself.
    /// </summary>
    public override IGH_Goo Duplicate() => new GH_Curve(m_value);
    public override string ToString() => m_value == null ? "Null curve" : "Curve";
    public override bool CastFrom(object source)
    {
        if (GooCast.Geometry(source) is not Curve curve) return false;
        m_value = curve;
        return true;
    }
}

/// <summary>Goo for any geometry a param's own type does not name.</summary>
public class GH_GeometryGoo : GH_Goo<GeometryBase>, IGH_GeometricGoo
{
    public GH_GeometryGoo() { }
    public GH_GeometryGoo(GeometryBase geometry) : base(geometry) { }
    public override bool IsValid => m_value != null;
    public override string TypeName => "Geometry";
    public override string TypeDescription => "A piece of geometry";
    public override IGH_Goo Duplicate() => new GH_GeometryGoo(m_value);
    public override string ToString() => m_value?.GetType().Name ?? "Null geometry";
    public override bool CastFrom(object source)
    {
        if (GooCast.Geometry(source) is not GeometryBase geometry) return false;
        m_value = geometry;
        return true;
    }
}

/// <summary>Any value at all, for generic params.</summary>
public class GH_ObjectWrapper : GH_Goo<object>
{
    public GH_ObjectWrapper() { }
    public GH_ObjectWrapper(object? data) : base(data!) { }
    public override bool IsValid => m_value != null;
    public override string TypeName => m_value?.GetType().Name ?? "Null";
    public override string TypeDescription => "A wrapped value";
    public override IGH_Goo Duplicate() => new GH_ObjectWrapper(m_value);
    public override string ToString() => m_value?.ToString() ?? "Null";
    public override bool CastFrom(object source)
    {
        m_value = GooCast.Unwrap(source)!;
        return true;
    }
    public override bool CastTo<Q>(ref Q target) => base.CastTo(ref target) || GooCast.To(m_value, ref target);
}
