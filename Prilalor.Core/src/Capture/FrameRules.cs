namespace Prilalor.Core.Capture;

using System.Collections.Generic;
using System.Linq;
using Prilalor.Core.Choices;

/// <summary>
/// When the capture frame is drawn, and what the frame command says. The frame shows while it is
/// switched on and either the panel is open or the frame was pinned by a request made without it.
/// </summary>
internal static class FrameRules
{
    public static bool Shows(bool enabled, bool panelVisible, bool pinned) => enabled && (panelVisible || pinned);

    /// <summary>A shown frame goes off and drops the pin; a hidden one comes on, pinned when no panel shows it.</summary>
    public static (bool Enabled, bool Pinned) Toggle(bool enabled, bool panelVisible, bool pinned)
        => Shows(enabled, panelVisible, pinned) ? (false, false) : (true, pinned || !panelVisible);

    /// <summary>A picked shape switches the frame on and pins it when no panel shows it.</summary>
    public static (bool Enabled, bool Pinned) Picked(bool panelVisible, bool pinned) => (true, pinned || !panelVisible);

    /// <summary>The shapes for the panel's picker, the whole view first.</summary>
    public static IReadOnlyList<Choice> Choices()
        => [.. FrameAspect.All.Select(a => new Choice(Label(a), a))];

    public static string Prompt(bool showing, string aspect)
        => $"Frame is {(showing ? "shown" : "hidden")}, {Label(aspect)}. Press Enter to {(showing ? "hide" : "show")} it, or pick an aspect";

    public static string Said(bool showing, string aspect)
        => $"prilalor frame: {(showing ? "shown" : "hidden")}, {Label(aspect)}.";

    static string Label(string aspect)
    {
        var shape = FrameAspect.Normalize(aspect);
        return shape == FrameAspect.View ? "whole view" : ExtendChoices.All.FirstOrDefault(c => c.Item1 == shape).Item2 ?? shape;
    }
}
