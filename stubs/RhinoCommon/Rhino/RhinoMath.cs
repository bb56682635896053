// Stands in for RhinoCommon: units, tolerances and plug-in settings (namespace Rhino).
using System.Globalization;

namespace Rhino;

public enum UnitSystem
{
    None = 0,
    Microns = 1,
    Millimeters = 2,
    Centimeters = 3,
    Meters = 4,
    Kilometers = 5,
    Microinches = 6,
    Mils = 7,
    Inches = 8,
    Feet = 9,
    Miles = 10,
    Decimeters = 14,
    Yards = 19,
}

public static class RhinoMath
{
    public const double ZeroTolerance = 2.3283064365386963e-10;
    public const double UnsetValue = -1.23432101234321e+308;
    public const double SqrtEpsilon = 1.490116119385000000e-8;

    public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);

    /// <summary>How many of the second unit one of the first unit is: UnitScale(Meters, Millimeters) is 1000.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPer(from) / MetersPer(to);

    private static double MetersPer(UnitSystem unit) => unit switch
    {
        UnitSystem.Microns => 1e-6,
        UnitSystem.Millimeters => 1e-3,
        UnitSystem.Centimeters => 1e-2,
        UnitSystem.Decimeters => 0.1,
        UnitSystem.Kilometers => 1e3,
        UnitSystem.Microinches => 2.54e-8,
        UnitSystem.Mils => 2.54e-5,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        UnitSystem.Yards => 0.9144,
        UnitSystem.Miles => 1609.344,
        _ => 1.0,
    };
}

/// <summary>A plug-in's settings: named values kept in memory, and in a file when the host gives the plug-in a folder.</summary>
public class PersistentSettings
{
    private readonly Dictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> Keys => _values.Keys;

    public bool ContainsKey(string key) => _values.ContainsKey(key);

    public string GetString(string key, string defaultValue) => _values.TryGetValue(key, out var value) ? value : defaultValue;

    public string GetString(string key) => _values.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key);

    public void SetString(string key, string value) => _values[key] = value ?? "";

    public bool GetBool(string key, bool defaultValue) => _values.TryGetValue(key, out var value) && bool.TryParse(value, out var b) ? b : defaultValue;

    public void SetBool(string key, bool value) => _values[key] = value ? "true" : "false";

    public int GetInteger(string key, int defaultValue)
        => _values.TryGetValue(key, out var value) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : defaultValue;

    public void SetInteger(string key, int value) => _values[key] = value.ToString(CultureInfo.InvariantCulture);

    public double GetDouble(string key, double defaultValue)
        => _values.TryGetValue(key, out var value) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : defaultValue;

    public void SetDouble(string key, double value) => _values[key] = value.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>One "key=value" line each, both escaped.</summary>
    internal void Save(string path)
    {
        // This stub writes plain escaped lines to a file of its own, unlike Rhino, which keeps
        // plug-in settings in XML files it manages.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, _values.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
    }

    internal void Load(string path)
    {
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadAllLines(path))
        {
            var at = line.IndexOf('=');
            if (at > 0) _values[Uri.UnescapeDataString(line.Substring(0, at))] = Uri.UnescapeDataString(line.Substring(at + 1));
        }
    }
}
