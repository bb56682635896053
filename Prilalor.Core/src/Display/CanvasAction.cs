using Prilalor.Core.Mcp;

namespace Prilalor.Core.Display;

// What a button reads at a given moment, kept runtime-free so it is testable without Rhino.

/// <summary>A button's whole claim on the canvas: its text and whether anything may happen.</summary>
internal sealed record CanvasAction(string Label, ActionStyle Style)
{
    public bool Enabled => Style != ActionStyle.Disabled;

    /// <summary>
    /// Primary and Secondary are both enabled; only Disabled blocks a press.
    /// </summary>
    public static CanvasAction Primary(string label) => new(label, ActionStyle.Primary);
    public static CanvasAction Secondary(string label) => new(label, ActionStyle.Secondary);
    public static CanvasAction Disabled(string label) => new(label, ActionStyle.Disabled);

    /// <summary>
    /// A busy button is disabled and says what it is doing; otherwise it is the primary action.
    /// </summary>
    public static CanvasAction Busy(bool busy, string busyLabel, string label) => busy ? Disabled(busyLabel) : Primary(label);
}

internal static class CanvasActionText
{
    /// <summary>
    /// What the Download/Render button says: what it is busy with, a prompt to sign in,
    /// the paid-plan lock, a blocked state, a price still loading, or the number of renders
    /// and what a press costs — "free" only when the plan says the total is zero.
    /// </summary>
    public static CanvasAction Press(string verb, PressPlan? plan, bool signedIn, string? busyLabel, bool blocked, bool locked)
    {
        // a press in flight reads as what it is doing, never as a price, so it does not
        // invite a second press while the first is still at work
        verb = plan?.Verb ?? verb;
        // The checks run in order of precedence: busy, then signed out, then locked, then blocked,
        // then price.
        if (busyLabel is not null) return CanvasAction.Disabled(busyLabel);
        if (!signedIn) return CanvasAction.Secondary("Sign in to " + verb.ToLowerInvariant());
        if (locked) return CanvasAction.Secondary(verb + " · paid plans");
        if (blocked) return CanvasAction.Disabled(verb);
        // no plan yet: the price is not loaded, and is not shown as anything else
        if (plan is null) return CanvasAction.Secondary(verb + " · price loading…");
        // A count of one is left out, so a single render reads "Render · 5 credits" and three read
        // "Render 3 · 15 credits".
        var n = plan.Renders == 1 ? "" : $" {plan.Renders}";
        // A total of exactly zero reads as free; otherwise the number is grouped in thousands, for
        // example "1,200 credits".
        var cost = plan.Total == 0 ? "free" : $"{plan.Total:N0} credits";
        return CanvasAction.Primary(verb + n + " · " + cost);
    }
}
