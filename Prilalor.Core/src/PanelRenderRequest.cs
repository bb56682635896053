using System.Text.Json;

namespace Prilalor.Core;

/// <summary>One reference photo as the seat holds it: a file on disk and what it is for. Exactly one role is always in effect —
/// the seat never renders without one — and a fresh seat starts on the style role.</summary>
internal sealed record PanelReference(string Path, string Role);

/// <summary>Every setting and reference about to become one render, in the shape the panel hands across — the same idea as
/// <see cref="PanelRenderState"/> carrying a frozen <see cref="RenderBrief"/>: the panel does not own the wording, the engine,
/// the settings, or the references; it gathers them into this record and <see cref="Core.PanelRenderRequest.ToBrief"/>
/// freezes it (<see cref="Core.RenderBrief"/>) in exactly one place. Pressing Render is cheap and instant by contract, so
/// nothing here decodes an image — that is the renderer's business, off-thread. <see cref="Width"/>/<see cref="Style"/> are
/// the one deliberate exception to "the panel does not own the wording": they are read straight off the screen's own chips
/// (which res, which style) the instant Render is pressed rather than rebuilt from a queue's or a line's frozen facts.</summary>
internal sealed record PanelRenderRequest(string View, string DisplayMode, string Prompt, string Mode, string Engine, int Variations,
    IReadOnlyDictionary<string, string> Settings, IReadOnlyList<PanelReference> References)
{
    /// <summary>A fresh seat: no view, no prompt, exterior mode, one variation, no settings and no references.</summary>
    public static PanelRenderRequest Empty { get; } =
        new PanelRenderRequest(null, null, "", "exterior", null, 1, new Dictionary<string, string>(), Array.Empty<PanelReference>());

    /// <summary>The first-run hero: a fresh seat on the "day" style.</summary>
    public static PanelRenderRequest FirstRun { get; } = Empty with { Style = "day" };

    /// <summary>The picture's pixel width for the NEXT render the user presses Render on — from the seat's resolution chip,
    /// read the instant Render is pressed (no render work in that press; this is a field read). The default is deliberately
    /// NOT a styled width: it applies wherever no queued line, settings set, or history entry exists yet for a width to be read
    /// from, such as the first-run hero (<see cref="FirstRun"/>).</summary>
    public int Width { get; init; } = DefaultWidth;

    /// <summary>The queue card's per-queued-thumbnail width default before any line exists to read one from — never used to decide
    /// a queued line's own width (each queued line carries its own frozen width from pressing Render).
    /// 1600px suits the 1920×1200 reference panel.</summary>
    public const int DefaultWidth = 1600;

    /// <summary>The Queue's active-style key (<see cref="StyleTiles.Normalize"/>) for the NEXT render the user presses Render
    /// on — from the screen's own seat·style front card (which style tile is selected), read the instant Render is pressed
    /// (no render work in that press; this is a record field read). No value means no Queue style pick has been made —
    /// exactly when the tile-library text (<see cref="Prompt"/>) stands alone. The first-run hero (<see cref="FirstRun"/>)
    /// starts on the "day" style.</summary>
    public string Style { get; init; }

    /// <summary>The picture's FRAMING for the NEXT render the user presses Render on — from the screen's own seat front card's
    /// tile-strip ring (which tile is selected), read the instant Render is pressed (no render work in that press; this is a
    /// record field read): a library key or a custom tile's own <c>aspect</c> from its JSON
    /// (<see cref="Prilalor.Core.Capture.FrameAspect"/> values, settled by its Normalize). One deliberate default: "view" — the
    /// whole-view tile. Every other shape still round-trips: an older Queue JSON, or one without the key at all, reads back as
    /// the same default on the next press.</summary>
    public string Aspect { get; init; } = "view";

    public bool HasPrompt => !string.IsNullOrWhiteSpace(Prompt);

    /// <summary>The handoff in its settled form for ANY input source: a known mode (exterior otherwise), trimmed wording,
    /// settings and reference paths, one known role per reference (style otherwise), at most 15 references, variations clamped
    /// to 1..4 and width to 512..4096. Every bound is applied here, in one place, so an input reshaped elsewhere freezes to
    /// identical numbers rather than to a drift between two clampings of the same rule.</summary>
    public PanelRenderRequest Normalized()
    {
        // The mode is kept only when it parses; it is then stored trimmed and lower-cased, so "
        // Exterior " and "exterior" freeze to the same value. Anything unparsable, including null,
        // becomes "exterior".
        string mode = RenderPress.ParseMode(Mode).HasValue ? Mode.Trim().ToLowerInvariant() : "exterior";
        // Ordinal keys: settings that differ only by case stay separate entries. A later key that
        // trims to the same text as an earlier one replaces it.
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null settings map reads as empty, so requests built by hand or read from JSON never
        // throw here.
        foreach (var pair in Settings ?? new Dictionary<string, string>())
            if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                settings[pair.Key.Trim()] = pair.Value.Trim();
        // Blank paths and null entries are dropped before the cap of 15, so a blank entry never
        // uses up a slot. An unknown or missing role falls back to "style", keeping exactly one
        // role on every reference.
        var references = (References ?? Array.Empty<PanelReference>())
            .Where(r => r != null && !string.IsNullOrWhiteSpace(r.Path))
            .Select(r => new PanelReference(r.Path.Trim(), ReferenceImage.NormalizeRole(r.Role) ?? "style"))
            .Take(RenderPress.MaxReferences)
            .ToList();
        // Variations are clamped into 1..4: 0 or a negative count becomes 1, and 9 becomes 4.
        // Blank view, display mode and engine become null rather than "".
        return new PanelRenderRequest(Clean(View), Clean(DisplayMode), (Prompt ?? "").Trim(), mode, Clean(Engine), Math.Max(1, Math.Min(RenderPress.MaxVariations, Variations)), settings, references)
        {
            // Width is clamped into 512..4096: 300 becomes 512, and 5000 becomes 4096.
            Width = Math.Max(Capture.CaptureSize.MinWidth, Math.Min(Capture.CaptureSize.MaxWidth, Width)),
            Style = StyleTiles.Normalize(Style),
            Aspect = Capture.FrameAspect.Normalize(Aspect),
        };
    }

    /// <summary>Freeze the handoff for the render worker, or say in one sentence what is still missing or unavailable.</summary>
    public RenderBrief ToBrief(out string problem)
    {
        // The out value is set on every path, so a non-null brief always comes with a null
        // problem.
        problem = null;
        // The request is normalized first, so the prompt check and all later steps see trimmed,
        // bounded values whatever the caller passed.
        PanelRenderRequest normalized = Normalized();
        if (!normalized.HasPrompt) { problem = NextStep.Say("Type a prompt, then click Render."); return null; }
        (string mode, string device) = RenderPress.ParseMode(normalized.Mode) ?? ("exterior", null);
        // References keep their roles into the brief, so a style/edit/base/mask selection reaches the renderer as what it is.
        var references = new List<ReferenceImage>();
        foreach (PanelReference reference in normalized.References)
        {
            // The first missing file stops the whole brief. A reference that has gone from disk is
            // reported by file name, and no part of a brief is ever returned.
            if (!File.Exists(reference.Path)) { problem = "A reference image is no longer on this computer: " + Path.GetFileName(reference.Path) + ". Remove it or pick it again."; return null; }
            // The result of the size read is not checked, so the reference still enters the brief
            // with whatever width and height the call leaves when the header cannot be read.
            Display.ImageHeader.TryReadSize(reference.Path, out int w, out int h);
            references.Add(new ReferenceImage(new ImageRef(reference.Path, w, h, "file"), reference.Role));
        }
        var brief = new RenderBrief(normalized.Prompt, mode, device, normalized.Engine, null, new RenderSettingsSet(normalized.Settings), references, normalized.Variations);
        // The brief is built first and then checked against the placeholder view, so the check
        // sees the same references and settings the worker would get.
        problem = RenderPress.Check(ViewPlaceholder, brief);
        return problem == null ? brief : null;
    }

    /// <summary>
    /// Treats whitespace-only text the same as absent, so optional fields hold either trimmed text
    /// or null, never "".
    /// </summary>
    private static string Clean(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>Standing in for a fresh capture's pixels in the handoff check — <see cref="RenderPress.Check"/> reads the first
    /// input's width/height and its path name only, so the shape below is enough when references are present; when none are,
    /// the prompt alone decides (a fresh view IS an input).</summary>
    private static readonly IReadOnlyList<PressSource> ViewPlaceholder =
        new[] { new PressSource("view", 0, 0, Array.Empty<byte>(), null, null) };
}
