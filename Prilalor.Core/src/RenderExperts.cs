namespace Prilalor.Core;

/// <summary>
/// One expert on the experts page. Every value string is a Renders fact:
/// the value you send is the one you paid for, so no caller gets to
/// invent one as it goes.
/// </summary>
internal sealed record RenderExpert(string Value, string Name, string Hint, ExpertGlyph Glyph);

/// <summary>
/// Columns clamps to 2..4: a 150 px page still gets 2 columns, a 500 px page 4.
/// </summary>
internal static class RenderExperts
{
    /// <summary>The activities, in the order of the AEC list.</summary>
    public static readonly IReadOnlyList<RenderExpert> All = new RenderExpert[]
    {
        // No separate "architect" activity: Renders groups render presets
        // by the space they engage. Architecture reads exteriors and interiors.
        new("exterior", "Exterior", "A building from outside: facades, site and sky.", ExpertGlyph.Building),
        new("interior", "Interior", "A room from inside: materials, furniture and light.", ExpertGlyph.Room),
        new("masterplan", "Masterplan", "A site or a district from above.", ExpertGlyph.Site),
        new("landscape", "Landscape", "Gardens, parks, planting and terrain.", ExpertGlyph.Tree),
        new("plan", "Plan", "A floor plan, rendered as a presentation plan.", ExpertGlyph.Plan),
        new("product", "Product", "An object or a piece of furniture on its own.", ExpertGlyph.Product),
        // Both run their own engine for one render.
        new("staging", "Staging", "Furnishes an empty room. One render, on its own engine.", ExpertGlyph.Sofa),
        new("style transfer", "Restyle", "The view in the style of your first reference image. One render.", ExpertGlyph.Brush),
    };

    /// <summary>
    /// The activity whose mode matches the given one by space and style.
    /// A mode the catalogue does not know gives null: this list is only
    /// ever a shortcut.
    /// </summary>
    public static RenderExpert? Find(string? mode)
    {
        // Both sides go through the same parser, so "style transfer" and any spelling the parser
        // accepts match by meaning, not by text.
        var parsed = RenderPress.ParseMode(mode);
        return parsed is null
            ? null
            : All.FirstOrDefault(e =>
                RenderPress.ParseMode(e.Value) is { } m
                && m.Expert == parsed.Value.Expert && m.Mode == parsed.Value.Mode);
    }

    /// <summary>
    /// How many cards fit across the page: one per 96 px, at least two,
    /// capped at four because a card wants its space.
    /// </summary>
    public static int Columns(float width) => Math.Max(2, Math.Min(4, (int)(width / 96f)));

    /// <summary>
    /// Ceiling division: 8 experts in 3 columns give 3 rows. A column count of zero or less counts
    /// as one, so this never divides by zero.
    /// </summary>
    public static int Rows(int count, int columns) => (count + Math.Max(1, columns) - 1) / Math.Max(1, columns);
}
