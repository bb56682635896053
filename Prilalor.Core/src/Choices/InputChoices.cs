/*
 * Maps each component name to the ordered inputs that become choices instead of free text, through
 * one static Table built once at type load. Fixed inputs carry their lists in the table, made from
 * other classes' constant sets by the private label helpers, where each Choice is built as (label,
 * value). Inputs from the account or the catalogue carry an empty list, to be filled at run time
 * from Views, DisplayModes or Engines. Each of those builders puts a blank-valued default first
 * and drops unusable names; Views and DisplayModes also merge repeats that differ only in case or
 * surrounding spaces. For looks a component up, and Components names every component the table
 * lists.
 */
using System.Globalization;
using Prilalor.Core.Catalog;
using Prilalor.Core.Mcp;

namespace Prilalor.Core.Choices;

/// <summary>
/// What each component's input presents, without asking.
///
/// An input named here is a choice, from a fixed list or from the account
/// and the catalogue; anything else — the free text, the images, the
/// selections — stays a text field.
/// </summary>
internal static class InputChoices
{
    // Title case, the same in every culture.
    private static readonly TextInfo Text =
        CultureInfo.InvariantCulture.TextInfo;

    // No fixed choices: the list comes from the account or the catalogue.
    private static readonly IReadOnlyList<Choice> None = [];

    // Rendering's modes, and the API's full set of modes — the two places a
    // mode is chosen.
    public static readonly IReadOnlyList<Choice> RenderModes =
        [.. RenderJob.Modes.Select(Mode), new("Staging · furnish an empty room", "staging"), new("Style transfer · restyle after the first Reference", "style transfer")];

    /// <summary>
    /// Unlike RenderModes, this adds no staging or style-transfer entries; the Engines, Settings
    /// and PromptHelper components use it. Static initialisers run in the order they are written,
    /// so this field, RenderModes, Engine and View must stay above Table, or Table would capture
    /// null.
    /// </summary>
    public static readonly IReadOnlyList<Choice> CatalogModes =
        [.. RenderCatalog.Modes.Select(Mode)];

    // An engine, or prilalor's own default. The label is the API's own — a name
    // and its credit cost, derived from the same catalogue the run is
    // checked against rather than hardcoded here where it would go stale.
    private static readonly InputChoice Engine = new(
        "Engine",
        ChoiceSource.Engines,
        None,
        null,
        Numeric: false,
        Many: false,
        OnAdd: false);

    /// <summary>
    /// Several components share this one instance; those that need OnAdd set use a with expression,
    /// which makes a copy and leaves the shared View, and every other component using it, with
    /// OnAdd false.
    /// </summary>
    private static readonly InputChoice View = new(
        "View",
        ChoiceSource.Views,
        None,
        null,
        Numeric: false,
        Many: false,
        OnAdd: false);

    // A component left out keeps plain text fields.
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<InputChoice>> Table =
        new Dictionary<string, IReadOnlyList<InputChoice>>(StringComparer.Ordinal)
        {
            ["PrilalorRenderComponent"] =
            [
                new InputChoice(
                    "Mode",
                    ChoiceSource.Fixed,
                    RenderModes,
                    "exterior",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
                Engine,
                View,
            ],
            ["StagingComponent"] = [View],
            ["StyleTransferComponent"] =
            [
                Engine,
                View,
            ],
            ["EditComponent"] = [Engine],
            ["VideoComponent"] =
            [
                new InputChoice(
                    "Model",
                    ChoiceSource.Fixed,
                    VideoOptions.Models
                        .Select(model => new Choice(
                            model.Id == "v1.1"
                            && model.Cinematic
                                ? $"{model.Label} · needs an End frame"
                                : model.Label,
                            model.Label))
                        .ToList(),
                    Default: VideoOptions.Models[0].Label,
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
                new InputChoice(
                    "Duration",
                    ChoiceSource.Fixed,
                    VideoOptions.Durations
                        .Select(d => new Choice($"{d} seconds", Int(d)))
                        .ToList(),
                    Default: Int(VideoOptions.DefaultDuration),
                    Numeric: true,
                    Many: false,
                    OnAdd: false),
                new InputChoice(
                    "Camera",
                    ChoiceSource.Fixed,
                    VideoOptions.CameraPresets
                        .Select(c => new Choice(c.Item1, c.Item2))
                        .ToList(),
                    Default: "static",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
                new InputChoice(
                    "Motion",
                    ChoiceSource.Fixed,
                    VideoOptions.Motions
                        .Select(m => new Choice(Text.ToTitleCase(m), m))
                        .ToList(),
                    Default: "subtle",
                    Numeric: false,
                    Many: false,
                    OnAdd: false),
            ],
            ["CaptureComponent"] =
            [
                View with { OnAdd = true },
                new InputChoice(
                    "Display mode",
                    ChoiceSource.DisplayModes,
                    None,
                    null,
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
            ],
            ["DepthComponent"] = [View with { OnAdd = true }],
            ["LineDrawingComponent"] = [View with { OnAdd = true }],
            ["MaskComponent"] = [View],
            ["ReferenceComponent"] =
            [
                new InputChoice(
                    "Role",
                    ChoiceSource.Fixed,
                    ReferenceImage.Roles.Select(Role).ToList(),
                    "style",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
            ],
            // The free-text query is the component's own; these four are how
            // it narrows.
            ["LibraryComponent"] =
            [
                new InputChoice(
                    "Scope",
                    ChoiceSource.Fixed,
                    [new("Your renders", "mine"), new("Community", "community")],
                    "mine",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
                new InputChoice(
                    "Sort",
                    ChoiceSource.Fixed,
                    [new("Latest", "latest"), new("Trending · community", "trending")],
                    "latest",
                    Numeric: false,
                    Many: false,
                    OnAdd: false),
                new InputChoice(
                    "Mode",
                    ChoiceSource.Fixed,
                    [new("Any kind", ""), .. LibraryQuery.Modes.Select(Mode)],
                    "",
                    Numeric: false,
                    Many: false,
                    OnAdd: false),
                new InputChoice(
                    "Media",
                    ChoiceSource.Fixed,
                    [new("Images and videos", ""), new("Images", "image"), new("Videos", "video")],
                    "",
                    Numeric: false,
                    Many: false,
                    OnAdd: false),
            ],
            ["WorkflowsComponent"] =
            [
                new InputChoice(
                    "Scope",
                    ChoiceSource.Fixed,
                    PrilalorApi.WorkflowScopes
                        .Select(s => new Choice(s == "mine" ? "Yours" : Text.ToTitleCase(s), s))
                        .ToList(),
                    "featured",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
            ],
            ["FavouriteComponent"] =
            [
                new InputChoice(
                    "Rating",
                    ChoiceSource.Fixed,
                    [new("No change", ""), new("Thumbs up", "up"),
                     new("Thumbs down", "down"), new("Take my rating off", "clear")],
                    "",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
                new InputChoice(
                    "Reasons",
                    ChoiceSource.Fixed,
                    RatingChange.DownReasons.Select(Reason).ToList(),
                    null,
                    Numeric: false,
                    Many: true,
                    OnAdd: false),
            ],
            ["DownloadComponent"] =
            [
                new InputChoice(
                    "Format",
                    ChoiceSource.Fixed,
                    PrilalorApi.DownloadFormats.Select(Format).ToList(),
                    "original",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
            ],
            ["ExtendComponent"] =
            [
                new InputChoice(
                    "Aspect",
                    ChoiceSource.Fixed,
                    PostActions.Aspects.Select(Aspect).ToList(),
                    "16:9",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
            ],
            ["AdjustComponent"] =
            [
                new InputChoice(
                    "Look",
                    ChoiceSource.Fixed,
                    [new("No look", "none"), .. PostActions.Looks.Select(l => new Choice(Text.ToTitleCase(l), l))],
                    "none",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
                new InputChoice(
                    "Flip",
                    ChoiceSource.Fixed,
                    [new("No flip", "none"), new("Flip left to right", "horizontal"),
                     new("Flip upside down", "vertical")],
                    "none",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
            ],
            ["EnginesComponent"] =
            [
                new InputChoice(
                    "Mode",
                    ChoiceSource.Fixed,
                    CatalogModes,
                    "exterior",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
            ],
            ["SettingsComponent"] =
            [
                new InputChoice(
                    "Mode",
                    ChoiceSource.Fixed,
                    CatalogModes,
                    "exterior",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
                Engine,
            ],
            ["PromptHelperComponent"] =
            [
                new InputChoice(
                    "Mode",
                    ChoiceSource.Fixed,
                    CatalogModes,
                    "exterior",
                    Numeric: false,
                    Many: false,
                    OnAdd: true),
                new InputChoice(
                    "Length",
                    ChoiceSource.Fixed,
                    PrilalorApi.ConceptLengths
                        .Select(l => new Choice($"About {l} words", Int(l)))
                        .ToList(),
                    Default: Int(PrilalorApi.ConceptLengths[0]),
                    Numeric: true,
                    Many: false,
                    OnAdd: true),
            ],
        };

    // The component's choice inputs, in order. Empty when the component has
    // none.
    public static IReadOnlyList<InputChoice> For(string component) =>
        Table.TryGetValue(component, out IReadOnlyList<InputChoice>? inputs)
            ? inputs
            : System.Array.Empty<InputChoice>();

    /// <summary>
    /// Only components with at least one choice input are keys here; every listed entry has one or
    /// more, so any name not returned gets the empty array from For.
    /// </summary>
    public static IEnumerable<string> Components { get { return Table.Keys; } }

    // The active view first, then the account's views and its named views.
    public static IReadOnlyList<Choice> Views(
        IEnumerable<string> views,
        IEnumerable<string> namedViews)
    {
        // The blank value stands for the active view and always comes first, so the list is never
        // empty even when both inputs are.
        List<Choice> choices = [new("Active view", "")];
        // A name in both lists is one choice, the first place it was seen.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Usable runs before trimming, so a name that is all spaces is dropped rather than kept as
        // an empty choice.
        foreach (string view in views.Where(Usable))
        {
            // Add returns false for a repeat, and the set ignores case, so "Level 1" then "level
            // 1" gives one choice spelled "Level 1", the first form seen.
            if (seen.Add(view.Trim()))
            {
                // Label and value are the same trimmed name, so the value sent back matches the
                // name the account gave, apart from the spaces.
                choices.Add(new Choice(view.Trim(), view.Trim()));
            }
        }
        // Named views come second and share the set with the account's views, so a named view
        // whose name is already listed is skipped and never gets the suffix.
        foreach (string view in namedViews.Where(Usable))
        {
            if (seen.Add(view.Trim()))
            {
                // The suffix goes on the label only; the value is the bare name, so a caller
                // reading the value cannot tell a named view from a plain one.
                choices.Add(new Choice(view.Trim() + " · named view", view.Trim()));
            }
        }
        // Order is preserved: active view, then account views in their given order, then new named
        // views.
        return choices;
    }

    // The API's own names, in its order — it validates by enum string and
    // choices cannot be added here.
    public static IReadOnlyList<Choice> DisplayModes(IEnumerable<string> englishNames)
    {
        // The blank value means the view keeps its own display mode; it is first and outside the
        // dedupe, since blank names are filtered out anyway.
        List<Choice> choices = [new("The view's own mode", "")];
        // Case-insensitive, as in Views, so names differing only in case collapse to the first
        // spelling.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        // Names with a quote are dropped here as well, so a choice that could break the request
        // body is never offered.
        foreach (string name in englishNames.Where(Usable))
        {
            // Example: " Shaded", "shaded" and "Wireframe" give two added choices, "Shaded" and
            // "Wireframe".
            if (seen.Add(name.Trim()))
            {
                // The trimmed name is both label and value, so the string sent back is the API's
                // own name apart from surrounding spaces.
                choices.Add(new Choice(name.Trim(), name.Trim()));
            }
        }
        // At least one entry is always returned: the view's own mode.
        return choices;
    }

    // prilalor's own and then the fallbacks, labelled with what each costs —
    // the same ordering as the catalogue, so the helper reads one rather
    // than sorting its own way.
    public static IReadOnlyList<Choice> Engines(IEnumerable<CatalogEngine> engines) =>
        [
            new("prilalor's default", ""),
            ..engines
                .Where(e => e.Available && Usable(e.Name))
                .Select(e => new Choice(e.Label, e.Name)),
        ];

    /// <summary>
    /// Shared by the three run-time builders and the engine filter. IsNullOrWhiteSpace also returns
    /// true for null, so the IndexOf call is never reached with a null value.
    /// </summary>
    private static bool Usable(string value)
    {
        // Non-blank, and shaped as the API's enums are: a name containing a
        // quote would produce a body the API rejects, or worse, one that
        // parses into something else.
        return !string.IsNullOrWhiteSpace(value) && value.IndexOf('"') == -1;
    }

    /// <summary>
    /// "text-to-render" is given its label by hand instead of going through ToTitleCase; any other
    /// mode is title-cased, so "exterior" is labelled "Exterior" while the value stays "exterior".
    /// </summary>
    private static Choice Mode(string mode) =>
        new(mode == "text-to-render" ? "Text to render" : Text.ToTitleCase(mode), mode);

    /// <summary>
    /// Three roles get hand-written labels; "color" is labelled with the British "Colour" while its
    /// value stays "color". Any other role is title-cased, so "style", the table's default, shows
    /// as "Style".
    /// </summary>
    private static Choice Role(string role) =>
        role switch
        {
            "auto" => new Choice("Auto · prilalor decides", role),
            "color" => new Choice("Colour", role),
            "geometry" => new Choice("Geometry · composition", role),
            _ => new Choice(Text.ToTitleCase(role), role),
        };

    /// <summary>
    /// Known down-vote reasons get sentences; any other has underscores turned to spaces before
    /// title casing, so "too_dark" would show as "Too Dark" while the value keeps the underscore.
    /// </summary>
    private static Choice Reason(string reason) =>
        reason switch
        {
            "instruction_missed" => new Choice("Missed the instruction", reason),
            "unrequested_change" => new Choice("Changed what I did not ask for", reason),
            "no_change" => new Choice("Nothing changed", reason),
            "style_or_material_wrong" => new Choice("Wrong style or material", reason),
            "geometry_drift" => new Choice("The geometry drifted", reason),
            "quality_artifacts" => new Choice("Artefacts or low quality", reason),
            _ => new Choice(Text.ToTitleCase(reason.Replace('_', ' ')), reason),
        };

    /// <summary>
    /// An unnamed format falls back to its upper-cased value, so "png" would be labelled "PNG" and
    /// still sent as "png".
    /// </summary>
    private static Choice Format(string format) =>
        format switch
        {
            "original" => new Choice("Original file", format),
            "jpg" => new Choice("JPEG", format),
            "webp" => new Choice("WebP", format),
            "dxf" => new Choice("DXF · CAD linework (one render)", format),
            _ => new Choice(format.ToUpperInvariant(), format),
        };

    // The four named, the shape alone for any other.
    private static Choice Aspect(string aspect) =>
        aspect switch
        {
            "1:1" => new Choice("1:1 · square", aspect),
            "16:9" => new Choice("16:9 · wide", aspect),
            "21:9" => new Choice("21:9 · panorama", aspect),
            "9:16" => new Choice("9:16 · tall", aspect),
            _ => new Choice(Shape(aspect), aspect),
        };

    // Shape is arithmetic on the value, not knowledge of the set.
    private static string Shape(string aspect)
    {
        // Example: "4:3" splits into "4" and "3"; a value with no colon, or with more than one,
        // gives a part count other than two.
        string[] parts = aspect.Split(':');
        // Width 4 is greater than height 3, so "4:3" is landscape; "3:4" is not. An equal pair
        // such as "2:2", non-numeric parts or the wrong part count all fall through to false.
        bool landscape =
            parts.Length == 2
            && int.TryParse(parts[0], out int width)
            && int.TryParse(parts[1], out int height)
            && width > height;
        // Anything not proven landscape is called portrait, so "2:2" reads "2:2 · portrait" and
        // "x:y" reads "x:y · portrait".
        return aspect + " · " + (landscape ? "landscape" : "portrait");
    }

    /// <summary>
    /// Invariant culture keeps the digits the same everywhere, and because the same helper builds
    /// both each numeric value and the Default, a default such as 5 becomes "5" and matches its
    /// choice exactly.
    /// </summary>
    private static string Int(int n) => n.ToString(CultureInfo.InvariantCulture);
}
