using System.Text.Json;

namespace Prilalor.Core;

/// <summary>The panel's input shape: a small versioned JSON record naming the view, mode, prompt, display role,
/// engine, variation count, width, style, aspect, named settings, and references — the machine-checkable form the panel fills
/// its boxes into, round-trippable both ways (read back exactly what was written; write exactly what was tuned). Version 1 is
/// the shape the render panel's own model (<see cref="PanelRenderRequest"/>) already carries.</summary>
internal static class PanelRequestJson
{
    public const int Version = 1;

    /// <summary>The bridge-facing form of <see cref="Write"/>: each reference image path is shortened to its BARE FILE NAME
    /// first, so the send travels by name. <see cref="Write"/> itself stays the exact panel↔file round trip.</summary>
    public static string WriteForModel(PanelRenderRequest request) =>
        Write(request with { References = (request.References ?? Array.Empty<PanelReference>()).Select(r => r with { Path = FileName(r.Path) }).ToList() });

    /// <summary>Just the final path component — what a reference path reduces to under <see cref="WriteForModel"/>.
    /// "/", "C:\Users\…\x.png", or a bare "x.png" all keep their last component; nothing about this is a validation — a path
    /// with no separator at all just comes back as itself.</summary>
    internal static string FileName(string path)
    {
        // Trailing separators are trimmed first, so "dir/x.png/" still yields "x.png". A path made
        // only of separators yields "".
        string body = (path ?? "").TrimEnd('/', '\\');
        int cut = body.LastIndexOfAny(new[] { '/', '\\' });
        return cut < 0 ? body : body[(cut + 1)..];
    }

    public static string Write(PanelRenderRequest request)
    {
        // Writing normalizes first, so the file always holds bounded values, and reading it back
        // then normalizing again gives the same values.
        PanelRenderRequest r = request.Normalized();
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, which flushes its buffered output.
        // Reading the bytes any earlier could return truncated JSON.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteNumber("version", Version);
            w.WriteStartObject("request");
            // Optional text fields are written as explicit JSON null rather than left out. Read
            // treats null and an absent key the same way.
            WriteText(w, "view", r.View);
            WriteText(w, "displayMode", r.DisplayMode);
            // Prompt, mode and aspect are never null after normalizing, so they are written as
            // plain strings.
            w.WriteString("prompt", r.Prompt);
            w.WriteString("mode", r.Mode);
            WriteText(w, "engine", r.Engine);
            w.WriteNumber("variations", r.Variations);
            w.WriteNumber("width", r.Width);
            WriteText(w, "style", r.Style);
            w.WriteString("aspect", r.Aspect);
            w.WriteStartObject("settings");
            foreach (KeyValuePair<string, string> pair in r.Settings) w.WriteString(pair.Key, pair.Value);
            w.WriteEndObject();
            w.WriteStartArray("references");
            foreach (PanelReference reference in r.References)
            {
                w.WriteStartObject();
                w.WriteString("path", reference.Path);
                w.WriteString("role", reference.Role);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            // Closes the "request" object; the next call closes the root object that holds the
            // version.
            w.WriteEndObject(); // request
            w.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>Null for malformed JSON or an unknown version.</summary>
    public static PanelRenderRequest Read(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A version that is missing, not a number, or outside the int range makes the whole
            // document unreadable. Null is returned rather than a guessed shape.
            if (!root.TryGetProperty("version", out JsonElement version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out int v)) return null;
            if (!root.TryGetProperty("request", out JsonElement request) || request.ValueKind != JsonValueKind.Object) return null;
            // Only version 1 is read; any other number returns null, even when the request body
            // would fit.
            return v == Version ? ReadV1(request) : null;
        }
        catch (JsonException)
        {
            // Only parse errors are caught. Every other check in this method already returns null
            // without throwing.
            return null;
        }
    }

    /// <summary>Lenient about absent or oddly typed fields (each falls back to the same default a fresh seat shows); the
    /// panel's own <see cref="PanelRenderRequest.Normalized"/> is the one real validation pass, run on the result here.</summary>
    private static PanelRenderRequest ReadV1(JsonElement o)
    {
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        if (o.TryGetProperty("settings", out JsonElement settingsObject) && settingsObject.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty property in settingsObject.EnumerateObject())
                if (property.Value.ValueKind == JsonValueKind.String) settings[property.Name] = property.Value.GetString();
        var references = new List<PanelReference>();
        if (o.TryGetProperty("references", out JsonElement referencesArray) && referencesArray.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in referencesArray.EnumerateArray())
                if (item.ValueKind == JsonValueKind.Object)
                {
                    string path = Text(item, "path");
                    // A reference without a string path is skipped. A missing role falls back to
                    // "style" before Normalized settles the role again.
                    if (path != null) references.Add(new PanelReference(path, Text(item, "role") ?? "style"));
                }

        return new PanelRenderRequest(
                Text(o, "view"),
                Text(o, "displayMode"),
                Text(o, "prompt") ?? "",
                Text(o, "mode") ?? "exterior",
                Text(o, "engine"),
                Number(o, "variations") ?? 1,
                settings,
                references)
            { Width = Number(o, "width") ?? PanelRenderRequest.DefaultWidth, Style = Text(o, "style"),
              Aspect = Text(o, "aspect") ?? "view" }
            .Normalized();
    }

    private static void WriteText(Utf8JsonWriter w, string name, string value)
    {
        if (value == null) w.WriteNull(name); else w.WriteString(name, value);
    }

    private static string Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Fractional or out-of-range numbers count as absent, so 2.5 variations falls back to 1
    /// instead of being rounded.
    /// </summary>
    private static int? Number(JsonElement o, string name) =>
        o.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int n) ? n : null;
}
