using Prilalor.Core.Jobs;

namespace Prilalor.Core;

/// <summary>The words around the action surface: button labels, hints and the messages an action
/// prints. Kept here, not in the shells, so the shells hold state and buttons and nothing that needs
/// testing.</summary>
internal static class PanelActionText
{
    public const string TypePrompt = "Type a prompt, then click Render.";
    public const string SignIn =
        "Sign in at the top of this panel first. Nothing is spent until you click a price.";
    /// <summary>The extender's switch in the panel.</summary>
    public const string ExtendToggle = "Extend…";
    /// <summary>The animator's switch in the panel.</summary>
    public const string VideoToggle = "Animate…";

    /// <summary>The animator's switch with its price, or its lock.</summary>
    public static string VideoToggleLabel(int? credits, bool locked) =>
        Label(Name(ResultAction.Video), credits, locked) + "…";

    /// <summary>The action's own name.</summary>
    public static string Name(ResultAction action) => action switch
    {
        ResultAction.Upscale => "Upscale",
        ResultAction.Enhance => "Enhance",
        ResultAction.RemoveBackground => "Remove background",
        ResultAction.Extend => "Extend",
        ResultAction.Video => "Animate",
        ResultAction.Place => "Place in model",
        _ => "Linework (DXF)",
    };

    public static string Label(string name, int? credits, bool locked)
    {
        // Being locked takes priority over any known price.
        if (locked) return name + " · paid plans";
        // Where the price is known, the button says so too.
        return credits is { } c ? name + " · " + CreditsText.Of(c) : name;
    }

    /// <summary>The action's label: the pay nudge only for a paid kind, the bare name for a free one,
    /// so a button never draws a "· paid plans" nudge on an action that runs for every plan.</summary>
    public static string Label(ResultAction action, int? credits, bool locked) =>
        PanelActions.Free(action) ? Name(action) : Label(Name(action), credits, locked && PanelActions.PaidOnly(action));

    /// <summary>The extender's switch for one aspect, with its price or lock.</summary>
    public static string ExtendLabel(string aspect, int? credits, bool locked) =>
        Label("Extend to " + aspect, credits, locked);

    /// <summary>One line on what each kind does, shown beside its button.</summary>
    public static string Hint(ResultAction action) => action switch
    {
        ResultAction.Upscale => "2–4× larger, for print. Paid prilalor plans.",
        ResultAction.Enhance =>
            "Re-detailed at the same size: crisper materials and edges. Paid prilalor plans.",
        ResultAction.RemoveBackground =>
            "The building or object cut out onto a transparent background.",
        ResultAction.Extend =>
            "A new shape, the new area filled in to match. Paid prilalor plans.",
        ResultAction.Video =>
            "Animates this still into a short clip (an .mp4). Paid prilalor plans.",
        ResultAction.Place =>
            "Free. Places the image in the model as a picture on the \"prilalor renders\" layer, 10 m "
            + "wide, on the view's construction plane.",
        _ =>
            "Free. Turns this render into a CAD drawing and brings it into the model on the "
            + "\"prilalor linework\" layer (up to 2 minutes).",
    };

    /// <summary>The button's acknowledgement once an action has started.</summary>
    public static string Started(string verb) => Doing(verb) + "… it shows on Result when done.";

    /// <summary>The verb's continuous form. The extend verbs are "Extend to 3:2" (the panel's own
    /// button labels), so the first word is what takes the "ing".</summary>
    public static string Doing(string verb) => verb switch
    {
        "Upscale" => "Upscaling",
        "Enhance" => "Enhancing",
        "Remove background" => "Removing the background",
        "Animate" => "Animating",
        "Render" => "Rendering",
        "Edit" => "Editing",
        "Remove area" => "Removing the area",
        _ when verb.StartsWith("Extend", StringComparison.Ordinal) => "Extending",
        _ => verb,
    };

    /// <summary>What a declined confirmation says.</summary>
    public static string SaidNo => "Not started: you said No. Nothing was spent.";

    /// <summary>What a paid kind says after sending someone on a free plan to the plans page.</summary>
    public static string PlansOpened(string verb) =>
        verb + " needs a paid prilalor plan. The plans page is open in your browser.";

    /// <summary>What placing a render in the model says.</summary>
    public static string Placed(string layer, bool turnedOn = false) =>
        turnedOn
            ? "Placed on \"" + layer + "\" (turned the layer on). Undo removes it."
            : "Placed in the model on \"" + layer + "\". Undo removes it.";

    /// <summary>What bringing linework into the model says.</summary>
    public static string Linework(int objects, string layer, bool turnedOn = false) =>
        objects != 0
            ? $"Added {objects} {(objects == 1 ? "object" : "objects")} to \"{layer}\"{(turnedOn ? " (turned the layer on)" : "")}. Undo removes {(objects == 1 ? "it" : "them")}."
            : "Rhino read no linework from the DXF. Open the file with Import to see why.";
}
