using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;
using Prilalor.Core.Catalog;
using Prilalor.Core.Choices;

namespace Prilalor.Core;

internal static class PanelRender
{
    public const int PreviewWidth = 512;
    public const int DescribeWidth = 1024;
    public const string PromptPlaceholder = "Describe the render: materials, light, mood…";
    private const string AutoValue = "auto";
    private const string RenderStyleSetting = "renderStyle";
    public const string SignInButton = "Sign in to render";
    public const string SignedOutNote = "Render any Rhino view with prilalor, right here: no Grasshopper needed.";
    public const string GetPrice = "Get the price";
    public const string Declined = "Not rendered: you said No. Nothing was spent.";
    public const string Running = "Rendering on prilalor. Keep modelling: it shows under Result when it is done.";
    public const string ReferencesLead = "Images the render follows: a style, a material, the light or a colour. Pick each one's role.";
    public const string ReferencesDrop = "Add reference images";
    public const string ReferencesDropHint = "Drop images here, paste one, or click to pick. PNG, JPEG or WebP.";

    private static readonly System.Globalization.TextInfo Words = System.Globalization.CultureInfo.InvariantCulture.TextInfo;

    /// <summary>Once a style is picked, the field says the prompt is optional and the style does the rest.</summary>
    public static string PromptHint(string style)
    {
        var tile = StyleTiles.Find(style);
        return tile is null ? PromptPlaceholder : $"Optional: add materials, mood, context. {tile.Name} does the rest.";
    }

    /// <summary>A render needs what to make: a prompt, a style, or style transfer, which takes its style
    /// from its reference.</summary>
    public static bool HasBrief(PanelRenderRequest r) => r.HasPrompt || StyleFor(r) is not null || RenderPress.ParseMode(r.Mode)?.Item2 == "style_transfer";

    /// <summary>Which style the render is built from, if it is built from one at all.</summary>
    public static string? StyleFor(PanelRenderRequest r)
    {
        var style = StyleTiles.StyleAfterExpertPick(r.Style, r.Mode);
        // The style counts only while the picked style still normalizes to itself or to "interior"
        // after the expert pick; otherwise the render is built from no style.
        return style is not null && StyleTiles.Normalize(r.Style) is { } kept && (kept == style || kept == "interior") ? style : null;
    }

    /// <summary>What a style set for one setting.</summary>
    internal readonly record struct TileSetting(string Tile, string Value);

    /// <summary>The choices for one setting: first the value the style or the default settled on, then
    /// the setting's other values.</summary>
    public static IReadOnlyList<Choice> SettingChoices(CatalogSetting s, TileSetting? tile = null)
    {
        // The first choice carries an empty value, so picking it sets nothing and leaves the
        // style's or the default's value in force.
        string? own = tile is { } t ? s.Resolve(t.Value) : null;
        string label;
        Func<string, bool> listed;
        if (own is not null)
        {
            label = $"{tile!.Value.Tile} · {s.LabelOf(own)}";
            // The style's own value is already the first choice, so it is not listed a second
            // time.
            listed = v => v != own;
        }
        else if (s.Default is { } fallback)
        {
            string under = s.LabelOf(fallback);
            // The default reads plain "Auto" only when its value is "auto" and its label says so
            // too; any other default shows as "Default · label".
            label = fallback == AutoValue && string.Equals(under, "Auto", StringComparison.OrdinalIgnoreCase) ? "Auto" : $"Default · {under}";
            // Keeps the default out of the list except on renderStyle or when it is not "auto",
            // since the first choice already stands for it; "auto" itself is listed only on
            // renderStyle.
            listed = v => (v != fallback || fallback != AutoValue && s.Name != RenderStyleSetting) && (v != AutoValue || s.Name == RenderStyleSetting);
        }
        else
        {
            label = "Auto";
            listed = v => v != AutoValue || s.Name == RenderStyleSetting;
        }
        return new[] { new Choice(label, "") }.Concat(s.Values.Where(v => listed(v.Value)).Select(v => new Choice(v.Label, v.Value))).ToList();
    }

    /// <summary>What every setting was set to by the style itself; empty when there is no style.</summary>
    public static IReadOnlyDictionary<string, TileSetting> TileSettings(PanelRenderRequest r)
    {
        var tiles = new Dictionary<string, TileSetting>(StringComparer.Ordinal);
        var style = StyleFor(r);
        // Any missing piece (no style, no tile for it, or a mode that does not parse) gives an
        // empty map rather than a partial one.
        if (style is null || StyleTiles.Find(style) is not { } tile || RenderPress.ParseMode(r.Mode) is not { Item1: var mode, Item2: var kind })
        {
            return tiles;
        }
        foreach (var (name, value) in StyleTiles.Settings(style, mode, kind))
        {
            tiles[name] = new TileSetting(tile.Name, value);
        }
        return tiles;
    }

    public static readonly IReadOnlyList<Choice> Modes = RenderJob.Modes.Select(m => new Choice(Words.ToTitleCase(m), m))
        .Concat([new Choice("Staging · furnish an empty room", "staging"), new Choice("Style transfer · restyle from a reference", "style transfer")]).ToList();
    public static readonly IReadOnlyList<Choice> Roles =
    [
        new Choice("Style", "style"),
        new Choice("Material", "material"),
        new Choice("Atmosphere", "atmosphere"),
        new Choice("Colour", "color"),
        new Choice("Geometry · composition", "geometry"),
        new Choice("Auto · prilalor decides", "auto"),
    ];
    public static readonly IReadOnlyList<Choice> Variations = Enumerable.Range(1, RenderPress.MaxVariations).Select(
        n => new Choice(n.ToString(System.Globalization.CultureInfo.InvariantCulture), n.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToList();
    public static readonly IReadOnlyList<int> VariationStops = [1, 2, 4];
    public static readonly IReadOnlyList<Choice> Widths =
    [
        new Choice("1024 px · quicker upload", "1024"),
        new Choice("1600 px · prilalor's default", "1600"),
        new Choice("2048 px · more detail sent", "2048"),
    ];
    /// <summary>The engines the panel offers, from the login's own list.</summary>
    public static IReadOnlyList<Choice> Engines(IEnumerable<CatalogEngine> engines) => InputChoices.Engines(engines);

    /// <summary>Whether the mode takes an engine: staging does not.</summary>
    public static bool TakesEngine(string mode) => RenderPress.ParseMode(mode) is { } parsed && parsed.Item2 != "staging";

    /// <summary>Whether the mode takes variations at all.</summary>
    public static bool TakesVariations(string mode) => RenderPress.ParseMode(mode) is { } parsed && parsed.Item2 is null;

    /// <summary>Which mode the panel's style tiles describe; exterior when the mode names none.</summary>
    public static string DescribeExpert(PanelRenderRequest r) => RenderPress.ParseMode(r.Mode)?.Item1 ?? "exterior";

    /// <summary>What the price is asked for, from what is picked: the same mode and engine a press
    /// would use; none when no mode is picked.</summary>
    public static (string Mode, string? Image)? CatalogQuery(PanelRenderRequest r)
    {
        if (RenderPress.ParseMode(r.Mode) is not { Item1: var priceMode, Item2: var priceKind })
        {
            return null;
        }
        var engine = string.IsNullOrWhiteSpace(r.Engine) ? null : r.Engine!.Trim();
        // The price ask is built from a blank brief with one variation and no references, so only
        // mode, kind and engine affect the query.
        return RenderPress.PriceQuery(new RenderBrief("", priceMode, priceKind, engine, null, RenderSettingsSet.Empty, System.Array.Empty<ReferenceImage>(), 1));
    }

    /// <summary>The settings as far as the catalog knows them: each setting's name and the value it resolved to.</summary>
    public static IReadOnlyDictionary<string, string> KeepSettings(IReadOnlyDictionary<string, string> given, RenderCatalog catalog) =>
        catalog.Resolve(given.ToDictionary(kv => kv.Key, kv => kv.Value), []).Values;

    /// <summary>The brief the panel would press now, or why it cannot be pressed.</summary>
    public static RenderBrief? Brief(PanelRenderRequest r, RenderCatalog? catalog, out string? problem)
    {
        if (RenderPress.ParseMode(r.Mode) is null) { problem = "Pick a Mode: what kind of render this is."; return null; }
        var request = r.Normalized();
        // The variations control hides with the modes that ignore it; their stored value goes with it, so the
        // ask matches the panel rather than carrying a number no control shows.
        if (!TakesVariations(request.Mode)) request = request with { Variations = 1 };
        // Staging takes no engine, so a stored engine is cleared before the brief is built.
        if (!TakesEngine(request.Mode)) request = request with { Engine = null };
        var (mode, kind) = RenderPress.ParseMode(request.Mode)!.Value;
        // A style adds its instruction to the prompt and its settings under the ones already chosen.
        var prompt = StyleTiles.Prompt(StyleFor(request), request.Prompt);
        // Style transfer may go out without a prompt, so an empty prompt gets the fixed transfer
        // wording; other kinds keep an empty prompt and rely on the brief check.
        if (prompt.Length == 0 && kind == "style_transfer") prompt = StyleTransferPrompt;
        // The style's settings are merged with the chosen ones, and the chosen ones take the place
        // of the style's where both are set.
        request = request with { Prompt = prompt, Settings = StyleTiles.Merge(StyleTiles.Settings(StyleFor(request), mode, kind), request.Settings) };
        var brief = request.ToBrief(out problem);
        // Without a catalog the settings go out as given; with one, each is replaced by the value
        // the catalog resolves it to.
        return brief is null || catalog is null
            ? brief
            : brief with { Settings = catalog.Resolve(request.Settings.ToDictionary(kv => kv.Key, kv => kv.Value), []) };
    }

    /// <summary>The prompt style transfer is sent with when nothing else was asked for.</summary>
    public const string StyleTransferPrompt = "the same design, restyled in the style of the reference image";

    /// <summary>The references whose files are no longer there, by file name.</summary>
    public static IReadOnlyList<string> MissingReferences(PanelRenderRequest r) => r.References.Where(x => !File.Exists(x.Path)).Select(x => Path.GetFileName(x.Path)).ToList();

    /// <summary>Whether a dropped file is one the panel turns into a reference.</summary>
    public static readonly string[] ReferenceExtensions = [".png", ".jpg", ".jpeg", ".webp"];
    /// <summary>
    /// A null path counts as an empty one, and the extension check ignores case.
    /// </summary>
    public static bool IsReferenceFile(string path) => ReferenceExtensions.Contains(Path.GetExtension(path ?? "").ToLowerInvariant());

    /// <summary>What the action reads now and whether it is active; the button carries the price.
    /// Signed out, the prompt and references do not matter: the button is about getting in.</summary>
    public static PanelRenderState Ready(PanelRenderRequest r, PanelRenderContext c)
    {
        // The sign-in checks come first, so a signed-out panel never reports a missing prompt or
        // reference.
        if (!c.SignedIn) return c.SigningIn
            ? new PanelRenderState(PanelRenderAction.None, "Finish signing in in your browser…", null, false, null, null)
            : new PanelRenderState(PanelRenderAction.SignIn, SignInButton, null, false, null, null);
        if (c.Starting) return new PanelRenderState(PanelRenderAction.None, "Starting…", "Capturing the view and sending it to prilalor.", false, null, null);
        // The checks run from the most basic to the most specific, and the first that fails sets
        // the note, so only one problem shows at a time.
        if (RenderPress.ParseMode(r.Mode) is not { Item2: var kind }) return Grey("Pick a Mode: what kind of render this is.", true);
        if (!HasBrief(r)) return Grey("Pick a style above, or describe the render.");
        if (kind == "style_transfer" && r.References.Count == 0) return Grey("Restyle takes its style from a reference image: add one under Reference images.");
        // Only the first missing file is named; the note asks for it to be removed before anything
        // else.
        if (MissingReferences(r) is { Count: > 0 } missing) return Grey($"{missing[0]} is no longer on this computer: remove it under References.", true);
        // The reference limit applies only when the catalog gives a positive maximum; with zero or
        // no catalog this check is skipped.
        if (c.Catalog is { MaxReferences: > 0 } limit && r.References.Count > limit.MaxReferences)
            return Grey($"{limit.EngineName} takes up to {limit.MaxReferences} reference images: remove {r.References.Count - limit.MaxReferences}.", true);
        var brief = Brief(r, c.Catalog, out var problem);
        // A problem that is a next step is not shown as a fault.
        if (brief is null) return Grey(problem ?? "This render cannot start as it is.", !NextStep.Is(problem));
        // A price override replaces the catalog's price; with neither, the button asks for the
        // price rather than rendering.
        var price = c.PriceOverride ?? c.Catalog?.Price;
        if (price is null) return c.PriceLoading
            ? new PanelRenderState(PanelRenderAction.None, "Render", "Loading the price…", false, null, null)
            : new PanelRenderState(PanelRenderAction.LoadPrice, GetPrice, c.PriceProblem ?? "The price has not loaded yet. Click to ask prilalor again (free).", c.PriceProblem is not null, null, null);
        // The price is planned for one pressing of the brief's variations, so the button shows the
        // total for all of them.
        var plan = RenderPress.Plan(1, brief.Variations, price.Value);
        // With every slot busy the button still renders, but its label and note say the render is
        // queued.
        if (RenderSlots.Full(c.Running, c.Slots))
        {
            return new PanelRenderState(PanelRenderAction.Render, RenderSlots.QueueLabel(plan), RenderSlots.QueueNote(c.Slots), false, brief, plan);
        }
        return new PanelRenderState(PanelRenderAction.Render, PriceLabel(plan), Hint(plan), false, brief, plan);
    }

    /// <summary>The button for a pressing, cost first (<see cref="CreditsText"/>). One render has no count.</summary>
    public static string PriceLabel(PressPlan plan) => plan.Renders <= 1 ? $"Render · {CreditsText.Of(plan.Total)}" : $"Render {plan.Renders} · {CreditsText.Of(plan.Total)}";

    /// <summary>What a pressing involves, for the lines under the button: how one render costs, and
    /// whether prilalor will ask first; null when there is nothing to add.</summary>
    public static string? Hint(PressPlan plan)
    {
        var parts = new List<string>();
        if (plan.Renders > 1) parts.Add($"{plan.Renders} renders, {CreditsText.Of(plan.PerRender)} each.");
        if (plan.NeedsConfirmation) parts.Add("prilalor asks once before it starts.");
        return parts.Count == 0 ? null : string.Join(" ", parts);
    }

    /// <summary>What a finished pressing says: what came back, and what it cost.</summary>
    public static string Finished(PressResult result)
    {
        if (result.Problem is { } problem) return problem;
        // A finished render that cost zero credits says "nothing spent" rather than a zero amount.
        var spent = result.Credits == 0 ? "nothing spent" : $"{CreditsText.Of(result.Credits)} spent";
        var count = result.Outcomes.Count;
        return $"Done: {(count == 1 ? "the render is" : $"{count} renders are")} below, {spent}.";
    }

    private static PanelRenderState Grey(string note, bool fault = false) => new(PanelRenderAction.None, "Render", note, fault, null, null);

    /// <summary>How many references the ask may carry: the catalog's count, 15 without one.</summary>
    public static int MaxReferences(RenderCatalog? catalog) => catalog?.MaxReferences ?? RenderPress.MaxReferences;

    /// <summary>"2 of 14." / "Up to 15." / "Seedream 5.0 Lite takes no reference images.", for the strip's head.</summary>
    public static string ReferenceCount(int count, RenderCatalog? catalog)
    {
        var max = MaxReferences(catalog);
        // A limit of zero or below gets its own note, naming the engine when the catalog is known.
        if (max <= 0) return $"{catalog?.EngineName ?? "This engine"} takes no reference images.";
        return count == 0 ? $"Up to {max}." : $"{count} of {max}.";
    }

    /// <summary>The current references plus the accepted paths, in order, up to <paramref name="max"/>:
    /// the rest are said in <paramref name="refused"/> (files already there are dropped silently).</summary>
    public static IReadOnlyList<PanelReference> AddReferences(IReadOnlyList<PanelReference> current, IEnumerable<string> paths, int max, List<string> refused)
    {
        var added = current.ToList();
        var full = false;
        foreach (var raw in paths)
        {
            var path = (raw ?? "").Trim();
            if (path.Length == 0) continue;
            if (!IsReferenceFile(path)) { refused.Add($"{Path.GetFileName(path)}: not a PNG, JPEG or WebP image."); continue; }
            // A path already in the list is skipped without a note; the match is exact and
            // case-sensitive.
            if (added.Any(r => string.Equals(r.Path, path, StringComparison.Ordinal))) { continue; }
            // A negative max counts as zero, so every further image is refused.
            if (added.Count >= Math.Max(0, max))
            {
                // The note about the limit is added once however many files go over it; files
                // after that are dropped quietly.
                if (!full) refused.Add(max <= 0 ? $"This engine takes no reference images." : $"prilalor takes up to {max} references on this engine.");
                full = true; continue;
            }
            // A new reference starts with the "style" role.
            added.Add(new PanelReference(path, "style"));
        }
        return added;
    }
}
