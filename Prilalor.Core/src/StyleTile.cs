using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilalor.Core;

/// A style tile: a named look the artist picks. It carries the prompt a render uses, the settings
/// the Exterior and Interior nodes send, and the scene colours (sky, ground, massing).
internal sealed record StyleTile(
    string Id,
    string Name,
    string Hint,
    string Prompt,
    /// Appended to a prompt the artist has typed. Null when the tile adds nothing to it.
    string? Suffix,
    /// Settings the Exterior node sends.
    IReadOnlyDictionary<string, string> Exterior,
    /// Settings the Interior node sends.
    IReadOnlyDictionary<string, string> Interior,
    int Sky,
    int Ground,
    int Mass);

internal static class StyleTiles
{
    /// <summary>
    /// The tiles offered in an ordinary mode. Interior is left out; it is reached by picking
    /// Interior directly.
    /// </summary>
    private static readonly string[] Lit = ["day", "dusk", "overcast", "white", "sketch"];

    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();

    public static readonly IReadOnlyList<StyleTile> All =
    [
        new("day", "Daylight", "Photoreal, in clear daylight.",
            "photorealistic architectural render in clear daylight, natural materials", null,
            Map(("renderStyle", "cgi_render"), ("weather", "clear")),
            Map(("renderStyle", "cgi_render"), ("ambience", "sun")),
            10274798, 12174500, 16052714),

        new("dusk", "Dusk", "After sunset: a deep sky and warm lights inside.",
            "photorealistic architectural render at dusk, warm lights glowing inside", null,
            Map(("renderStyle", "cgi_render"), ("timeOfDay", "blue_hour")),
            Map(("renderStyle", "cgi_render"), ("ambience", "blue_hour")),
            3029614, 3882831, 15906923),

        new("overcast", "Overcast", "Soft, even light under a grey sky: no hard shadows.",
            "photorealistic architectural render under a soft overcast sky", "soft overcast light",
            Map(("renderStyle", "cgi_render"), ("weather", "overcast")),
            Map(("renderStyle", "cgi_render")),
            13225426, 10396570, 15329766),

        new("interior", "Interior", "An interior render with natural light. Sets the kind to Interior.",
            "photorealistic interior render, natural light, furnished", null,
            Map(("renderStyle", "cgi_render")),
            Map(("renderStyle", "cgi_render"), ("ambience", "sun")),
            15260872, 11569763, 16777215),

        new("white", "White", "A white architectural model: matte white materials and soft shadows.",
    "white architectural model, matte white materials, soft daylight and shadows", "as a white architectural model, matte white materials",
                     Map(), Map(), 15132907, 13882840, 16777215),

        new("sketch", "Sketch", "A freehand architectural sketch.",
            "freehand architectural sketch", null,
            Map(("renderStyle", "freehand_sketch")),
            Map(("renderStyle", "freehand_sketch")),
            16249834, 15591126, 5591628),
    ];

    public const string Default = "day";

    public static StyleTile? Find(string? id)
    {
        // A null or blank id matches nothing, rather than the first tile.
        var key = (id ?? "").Trim();
        return key.Length == 0
            ? null
            : All.FirstOrDefault(t => string.Equals(t.Id, key, StringComparison.OrdinalIgnoreCase));
    }

    /// The tile's own id: whitespace and case folded, so a stored id ("Dusk ") still finds its
    /// tile. Null when no tile matches.
    public static string? Normalize(string? id)
    {
        return Find(id)?.Id;
    }

    /// The tile's own settings for a node: Exterior on the Exterior node, Interior on the Interior
    /// node. Empty for another expert, an unknown tile, or when a mode is given.
    public static IReadOnlyDictionary<string, string> Settings(string? id, string expert, string? mode = null)
    {
        var tile = Find(id);
        // Any mode given means the node sends nothing from the tile, whatever the expert.
        if (tile is null || mode is not null) return Empty;
        return expert switch
        {
            "exterior" => tile.Exterior,
            "interior" => tile.Interior,
            _ => Empty,
        };
    }

    /// The tile's settings with the set's own settings on top: where both have a key, the set's
    /// own value wins.
    public static IReadOnlyDictionary<string, string> Merge(
        IReadOnlyDictionary<string, string> tile,
        IReadOnlyDictionary<string, string> own)
    {
        // Ordinal keys: keys differing only by case stay apart, so "Weather" does not replace
        // "weather".
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in tile) merged[pair.Key] = pair.Value;
        // The own settings are copied second, so they overwrite the tile's on a shared key.
        foreach (var pair in own) merged[pair.Key] = pair.Value;
        return merged;
    }

    /// The prompt a render of this tile carries: the artist's own prompt when they wrote one, with
    /// the tile's composition appended where the tile needs it; otherwise the tile's own prompt.
    public static string? Prompt(string? id, string? prompt)
    {
        var own = (prompt ?? "").Trim();
        var tile = Find(id);
        // With no tile the artist's trimmed prompt comes back, so an empty prompt gives "" and
        // never null.
        if (tile is null) return own;
        if (own.Length == 0) return tile.Prompt;
        var suffix = tile.Suffix;
        // Trailing commas, full stops and spaces are cut first, so "a villa, " with the overcast
        // tile becomes "a villa, soft overcast light" and never doubles a separator.
        return suffix is null ? own : own.TrimEnd(',', '.', ' ') + ", " + suffix;
    }

    /// The mode after picking this tile: the interior tile sets Interior; the daylight, dusk and
    /// overcast tiles move an interior or staging mode to Exterior; otherwise the mode stays
    /// (Exterior when none is set).
    public static string ModeAfterPick(string? id, string mode)
    {
        var wants = (mode ?? "").Trim().ToLowerInvariant();
        // This compares the raw id, so only the exact lowercase id counts; "Interior" or "dusk "
        // falls through to the last rule.
        if (id == "interior") return "interior";
        if ((id == Default || id == "dusk" || id == "overcast")
            && wants is "interior" or "staging")
            return "exterior";
        // The mode comes back trimmed and lowercased, so stored modes compare with plain equality.
        return wants.Length == 0 ? "exterior" : wants;
    }

    /// The tile after a mode pick: the interior tile falls back to Daylight outside an interior or
    /// staging mode; any other tile stays.
    public static string? StyleAfterModePick(string? id, string mode)
    {
        var wants = (mode ?? "").Trim().ToLowerInvariant();
        var tile = Normalize(id);
        // Staging keeps the interior tile, because staging works inside a room.
        if (tile == "interior" && wants is not ("interior" or "staging")) return Default;
        return tile;
    }

    /// The tiles a node offers for a mode: none for style transfer, Daylight and Dusk for staging,
    /// White and Sketch for a plan or product, the lit tiles otherwise.
    public static IReadOnlyList<StyleTile> ForExpert(string? mode)
    {
        // The first match wins, so style transfer and staging are settled by their second part
        // before a plan or product first part is looked at.
        string[] ids = RenderPress.ParseMode(mode) switch
        {
            (_, "style_transfer") => [],
            (_, "staging") => [Default, "dusk"],
            ("plan" or "product", _) => ["white", "sketch"],
            _ => Lit,
        };
        // Every id listed here names a tile in All, so the lookup never yields null.
        return ids.Select(id => Find(id)!).ToList();
    }

    /// <summary>
    /// Normalize folds case and whitespace, so "Dusk " fits the same as "dusk"; a null or unknown
    /// id never fits.
    /// </summary>
    public static bool Fits(string? id, string? mode) => ForExpert(mode).Any(t => t.Id == Normalize(id));

    /// The tile after an expert pick: the interior tile becomes Daylight; a tile that does not fit
    /// falls back to Daylight, or else to the first tile that fits.
    public static string? StyleAfterExpertPick(string? id, string mode)
    {
        var tile = Normalize(id);
        if (tile is null) return null;
        var fits = ForExpert(mode);
        // Interior never appears in ForExpert's lists, so it is turned into Daylight before the
        // fit check.
        if (tile == "interior") tile = Default;
        // A tile that fits keeps its place; otherwise Daylight when this mode offers it, else the
        // first tile offered. Null when the mode offers none, as style transfer does.
        return fits.Any(t => t.Id == tile) ? tile : fits.Any(t => t.Id == Default) ? Default : fits.FirstOrDefault()?.Id;
    }

    /// <summary>
    /// ToDictionary throws on a repeated key, so each tile must name each setting once.
    /// </summary>
    private static IReadOnlyDictionary<string, string> Map(params (string Key, string Value)[] pairs) =>
        pairs.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
}
