using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Components;

/// <summary>The component's speech bubble: why it is not running — and what brings it on.
/// A message always says what the user should DO, not just what went wrong, and never the bare
/// "No data" that looks like the component is broken.</summary>
internal static class Messages
{
    /// <summary>A next step is only a message about the state; anything else is something the
    /// user can fix, so it shows as a warning.</summary>
    public static void Problem(this GH_ActiveObject component, string message)
    {
        component.AddRuntimeMessage(NextStep.Is(message) ? GH_RuntimeMessageLevel.Blank : GH_RuntimeMessageLevel.Warning, message);
    }

    /// <summary>The input is fed by a component that is not running.</summary>
    public static string Waiting(IGH_Param input, string what, string otherwise = null)
    {
        // Sources without a resolvable owner are dropped, so an empty list means nothing usable is
        // wired in.
        var sources = input.Sources.Select(Owner).Where(o => o != null).ToList();
        // Only a warning or error upstream counts as failing; a blank next-step message upstream
        // is a state to wait on, not a fault.
        var failing = sources.FirstOrDefault(o => o is IGH_ActiveObject active && (active.RuntimeMessageLevel is GH_RuntimeMessageLevel.Warning or GH_RuntimeMessageLevel.Error));

        // A failing source is reported as a warning, not wrapped in NextStep.Say, so the user sees
        // it needs fixing.
        if (failing != null)
            return $"{input.NickName} brought no {what}: {failing.NickName} has a problem. Fix it first{(otherwise == null ? "" : ", " + otherwise)}.";

        // With several sources, only the first one is named in the waiting message.
        var upstream = sources.FirstOrDefault();
        return NextStep.Say(upstream != null
            ? $"Waiting for {upstream.NickName}: {Press(upstream)}."
            : $"Waiting for {what} in {input.NickName}.");
    }

    /// <summary>What the 3D preview shows when the result is the size of the view.</summary>
    public static string Placeholder(IGH_Param input)
    {
        // Checked first so an unwired input never reads as waiting on something.
        if (input.SourceCount == 0) return "Connect an image";

        var owner = input.Sources.Select(Owner).FirstOrDefault(o => o != null);

        // A running render gets its own wording, checked before the button so the user is not told
        // to click again.
        if (owner is RenderPressComponent render && render.Working)
            return "Appears when it is done";

        if (owner is GH_Component clickable && Button(clickable) is string button)
            return "Appears after you click " + button;

        return "Waiting for an image";
    }

    /// <summary>What a pin holds, in words — for the failure messages of optional inputs.</summary>
    public static string Describe(IGH_Goo goo) => goo switch
    {
        GH_Number or GH_Integer => "a number",
        GH_Boolean => "true or false",
        GH_String text => $"the text \"{Short(text.Value)}\"",
        IGH_GeometricGoo => "geometry",
        GH_Colour => "a color",
        _ => "this kind of data",
    };

    /// <summary>How to get the upstream component to run right now.</summary>
    static string Press(IGH_DocumentObject owner)
    {
        // Order matters: a working render is reported before its message level, which may be blank
        // while it waits.
        if (owner is RenderPressComponent render && render.Working) return "it is still working";
        if (owner is IGH_ActiveObject active && active.RuntimeMessageLevel is GH_RuntimeMessageLevel.Blank) return "see what it says";
        // Components without a known button fall through to a neutral phrase rather than naming a
        // button that does not exist.
        return owner is GH_Component c && Button(c) is string button ? "click " + button + " on it" : "it has not sent anything yet";
    }

    /// <summary>The button that runs this component, the way Press reads it when it is
    /// upstream.</summary>
    static string Button(GH_Component c) => c switch
    {
        RenderPressComponent render => render.ButtonVerb,
        LineDrawingComponent => "Draw lines",
        ViewCaptureComponent => "Capture",
        LibraryComponent => "Refresh",
        ProjectComponent => "Create project",
        PromptHelperComponent => "Write prompt",
        WorkflowsComponent => "Apply",
        _ => null,
    };

    /// <summary>An output param is a leaf of the document tree: its real owner is the component
    /// it belongs to, which is the one the user must run.</summary>
    static IGH_DocumentObject Owner(IGH_Param source) => source.Attributes?.GetTopLevel?.DocObject ?? source;

    /// <summary>
    /// Keeps quoted text in messages short: a 40-character string becomes its first 29 characters
    /// plus an ellipsis, 30 in all.
    /// </summary>
    static string Short(string text)
    {
        // Null is treated as empty so Describe never throws on a text pin with no value.
        var t = (text ?? "").Trim();
        return t.Length <= 30 ? t : t[..29] + "…";
    }
}
