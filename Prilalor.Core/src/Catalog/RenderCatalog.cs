using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilalor.Core.Catalog;

/// <summary>
/// One named setting of a render engine: its label, control and group, the values it lists,
/// the value a form starts on, and the condition under which it applies.
/// </summary>
/// <param name="Values">
/// Each value with its label: the value is what is sent, the label what is shown.
/// </param>
/// <param name="Default">
/// The value a form starts on, in place of the first one.
/// </param>
/// <param name="ShownWhen">
/// The condition under which the setting applies, named in its description.
/// </param>
internal sealed record CatalogSetting(string Name, string Label,
    string Control, string Group, IReadOnlyList<SettingValue> Values, string? Default, string? ShownWhen)
{
    /// <summary>
    /// The listed value a given text names, matched first by value and then by label, ignoring case;
    /// null for empty or unlisted text.
    /// </summary>
    public string? Resolve(string? given)
    {
        // Null and whitespace-only text both end up empty here, so neither can match a listed
        // value.
        var value = (given ?? "").Trim();
        if (value.Length == 0) return null;
        // Values are tried before labels, so a text that is one setting's value and another's
        // label resolves to the value.
        foreach (var v in Values)
            if (string.Equals(v.Value, value, StringComparison.OrdinalIgnoreCase)) return v.Value;
        foreach (var v in Values)
            if (string.Equals(v.Label, value, StringComparison.OrdinalIgnoreCase)) return v.Value;
        return null;
    }

    /// <summary>The label a known value wears, for speech: "Elevation", not "elevation".</summary>
    public string LabelOf(string value) =>
        Values.FirstOrDefault(v => string.Equals(v.Value, value, StringComparison.Ordinal))?.Label ?? value;

    /// <summary>
    /// The card a list box opens on: <see cref="Default"/> when it is listed; else the <c>"auto"</c>
    /// card when there is one; else the first card.
    /// </summary>
    public int StartIndex()
    {
        // A Default that is not in Values is passed over, and the search falls through to "auto".
        for (var i = 0; i < Values.Count; i++)
            if (Default != null && Values[i].Value == Default) return i;
        for (var i = 0; i < Values.Count; i++)
            if (Values[i].Value == "auto") return i;
        // An empty Values list also gives 0; callers indexing with it must check Count first.
        return 0;
    }

    /// <summary>The setting's values, its default and its gate in one line.</summary>
    public string Describe()
    {
        // A label that differs from its value only in case is shown alone, with no value in
        // brackets.
        var values = string.Join(", ", Values.Select(v =>
            string.Equals(v.Label, v.Value, StringComparison.OrdinalIgnoreCase)
                ? v.Label
                : v.Label + " (" + Short(v.Value) + ")"));
        var dflt = Default != null
            ? $"Empty: prilalor's default (Studio starts on {LabelOf(Default)})."
            : "Empty: prilalor decides.";
        var gate = ShownWhen != null ? $" Applies when {ShownWhen}." : "";
        return $"{Label}: {values}. A value or a label. {dflt}{gate}";
    }

    /// <summary>
    /// Longer values are cut to 30 characters plus an ellipsis, so the result is at most 31
    /// characters; trailing spaces and commas go before the ellipsis.
    /// </summary>
    private static string Short(string value) =>
        value.Length <= 32 ? value : value[..30].TrimEnd(' ', ',') + "…";
}

/// <summary>
/// The catalog for one engine and expert: its settings, engines, price and reference limit,
/// also serialised whole as <see cref="Json"/>.
/// </summary>
internal sealed record RenderCatalog(string EngineId, string EngineName, string Expert, int Price,
    IReadOnlyList<CatalogSetting> Settings, IReadOnlyList<CatalogEngine> Engines, int MaxReferences, string Json)
{
    /// <summary>The render modes this studio knows.</summary>
    public static readonly string[] Modes =
    [
        "exterior", "interior", "masterplan", "landscape", "plan", "product",
    ];

    /// <summary>
    /// The render mode a name means: empty is the <c>exterior</c> default, a known mode answers
    /// itself, and anything else is null.
    /// </summary>
    public static string? NormalizeMode(string? mode)
    {
        // Lowercasing before the lookup makes "Interior" match, because Modes holds only lowercase
        // names.
        var m = (mode ?? "").Trim().ToLowerInvariant();
        // Empty is the default mode, not an error; only non-empty unknown text gives null.
        if (m.Length == 0) return "exterior";
        return Modes.Contains(m) ? m : null;
    }

    /// <summary>The key an engine argument is matched under: trimmed and lowercased.</summary>
    public static string EngineKey(string engine) => (engine ?? "").Trim().ToLowerInvariant();

    /// <summary>The named setting, or null: a setting id is never guessed.</summary>
    public CatalogSetting? Find(string name) => Settings.FirstOrDefault(s => s.Name == name);

    /// <summary>Every setting's name, for a "known settings" hint.</summary>
    public IReadOnlyList<string> SettingNames => Settings.Select(s => s.Name).ToList();

    /// <summary>
    /// The given settings, validated against this catalog: a listed value or label is kept, and
    /// anything else is reported in <paramref name="problems"/> with the setting's own labels.
    /// </summary>
    public RenderSettingsSet Resolve(IReadOnlyDictionary<string, string> given, List<string> problems)
    {
        // Ordinal keys, matching the exact Name lookup used by Find.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only the catalog's settings are read, so a given key that names no setting is dropped
        // without a problem entry.
        foreach (var setting in Settings)
        {
            // A blank value means "use the default"; it is skipped rather than reported.
            if (!given.TryGetValue(setting.Name, out var value) || string.IsNullOrWhiteSpace(value)) continue;
            var listed = setting.Resolve(value);
            // The listed value, not its label, goes into the set, so the set carries what is sent.
            if (listed != null) values[setting.Name] = listed;
            else problems.Add($"{setting.Label}: \"{value.Trim()}\" is not one of {string.Join(", ", setting.Values.Select(x => x.Label))}.");
        }
        // Problems are only appended; a set is returned even when some values were refused.
        return new RenderSettingsSet(values) { Expert = Expert, Engine = EngineId };
    }

    /// <summary>The compose's read-out: the engine, expert and price, then each chosen setting.</summary>
    public string Summary(RenderSettingsSet set)
    {
        var line = $"{EngineName} {Expert} · {CreditsText.Of(Price)}";
        // A catalog with no settings is checked first, so an empty set is not described as "on
        // default" there.
        if (Settings.Count == 0) return $"{line}: {EngineName} takes no settings for {Expert}; it renders on its defaults.";
        if (set.Values.Count == 0) return $"{line}: every setting on prilalor's default.";
        var chosen = Settings.Where(s => set.Values.ContainsKey(s.Name))
            .Select(s => $"{s.Label}: {s.LabelOf(set.Values[s.Name])} ({Short(set.Values[s.Name])})");
        return line + "\n" + string.Join("\n", chosen);
    }

    /// <summary>
    /// Wider than the catalog setting's cut: 38 characters plus an ellipsis.
    /// </summary>
    private static string Short(string value) =>
        value.Length <= 40 ? value : value[..38].TrimEnd(' ', ',') + "…";
}
