/*
 * Wraps a RenderSettingsSet as a Grasshopper value: a string-to-string map plus optional Expert
 * and Engine names. Text input is parsed by FromJson as a JSON object, and only its string-valued
 * members are kept; text never sets Expert or Engine. Saving writes indexed key and value pairs,
 * then a count and the optional names. Reading requires the count and rebuilds the map from those
 * indices.
 */
using System.Collections.Generic;
using System.Text.Json;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Types;

/// <summary>
/// A set of render settings: the values keyed by catalog parameter name, with an optional
/// expert and engine.
/// </summary>
public sealed class PrilalorSettingsGoo : GH_Goo<RenderSettingsSet>
{
    public PrilalorSettingsGoo() { }
    public PrilalorSettingsGoo(RenderSettingsSet value) : base(value) { }

    public override bool IsValid => Value is not null;

    public override string TypeName => "prilalor Settings";

    public override string TypeDescription => "Render settings for one mode and engine, by their catalog values.";

    public override IGH_Goo Duplicate() => Value is null ? new PrilalorSettingsGoo() : new PrilalorSettingsGoo(Value);

    public override string ToString() => Value?.ToString() ?? "No settings";

    // Parsed from a JSON object of string values.
    public override bool CastFrom(object source)
    {
        var text = source switch
        {
            GH_String s => s.Value,
            string s => s,
            _ => null,
        };
        var parsed = FromJson(text);
        if (parsed is null) return false;
        Value = parsed;
        return true;
    }

    internal static RenderSettingsSet? FromJson(string? text)
    {
        // Null text becomes empty and fails the brace check. Any text not starting with "{"
        // returns null without an attempt to parse it.
        var json = (text ?? "").Trim();
        if (!json.StartsWith("{", System.StringComparison.Ordinal)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            var values = new Dictionary<string, string>(System.StringComparer.Ordinal);
            // Members that are not strings are skipped. For example, {"mode":"x","steps":4} keeps
            // only mode. Keys are compared ordinally, so case matters, and a repeated name keeps
            // its last value.
            foreach (var item in document.RootElement.EnumerateObject())
                if (item.Value.ValueKind == JsonValueKind.String)
                    values[item.Name] = item.Value.GetString()!;
            return new RenderSettingsSet(values);
        }
        catch (JsonException)
        {
            // Malformed JSON, such as "{mode", yields null, so the cast fails instead of throwing.
            return null;
        }
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        var settings = Value;
        if (settings is not null)
        {
            // i advances once per entry written, so the stored count matches the indices 0 to
            // count−1.
            var i = 0;
            foreach (var entry in settings.Values)
            {
                writer.SetString("key", i, entry.Key);
                writer.SetString("value", i, entry.Value);
                i++;
            }
            // The count is written even when it is zero, so an empty set reads back as an empty
            // set rather than as no value.
            writer.SetInt32("count", i);
            if (settings.Expert is not null) writer.SetString("expert", settings.Expert);
            if (settings.Engine is not null) writer.SetString("engine", settings.Engine);
        }
        return true;
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // No count item means the value was null when written, so the goo stays empty.
        if (!reader.ItemExists("count")) return true;
        var count = reader.GetInt32("count");
        var values = new Dictionary<string, string>(System.StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
            values[reader.GetString("key", i)] = reader.GetString("value", i);
        Value = new RenderSettingsSet(values)
        {
            Expert = reader.ItemExists("expert") ? reader.GetString("expert") : null,
            Engine = reader.ItemExists("engine") ? reader.GetString("engine") : null,
        };
        return true;
    }
}

public sealed class PrilalorSettingsParam : GH_Param<PrilalorSettingsGoo>
{
    public PrilalorSettingsParam()
        : base("prilalor Settings", "Set", "Render settings for prilalor.", "prilalor", "     Render", GH_ParamAccess.item) { }

    public override Guid ComponentGuid => new("6a7b8c9d-0e1f-4a2b-b3c4-d5e6f7a8b971");

    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override System.Drawing.Bitmap Icon => Icons.Load("settings-24.png");
}
