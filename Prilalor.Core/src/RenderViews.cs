namespace Prilalor.Core;

using System;
using System.Collections.Generic;
using System.Linq;

// The prilalorRenderViews dialog's decisions, kept off the UI so they can be tested: what one
// ticked view is asked as, the deduped name list, the summary line for any state it is in,
// and when the button may start.
internal static class RenderViews
{
    public const string Title = "prilalor · Render views";
    public const string Lead = "Tick the named views to render, each with the panel's prompt, mode, engine and settings.";
    public const string NoNamedViews = "This model has no named views yet. Save a view with the NamedView command, then run prilalorRenderViews again.";
    public const string LoadingPrice = "Asking prilalor for the price…";

    // One view each, no matter what the panel drew at.
    public static PanelRenderRequest Request(PanelRenderRequest last) => (last with { Variations = 1 }).Normalized();

    public static IReadOnlyList<string> Names(IEnumerable<string> named)
        => named.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).Distinct(StringComparer.Ordinal).ToList();

    // The problem if there is one, a loading note while the price is still arriving,
    // the amount otherwise.
    public static string? Summary(int ticked, int? perRender, string? problem)
    {
        // A problem outranks the price, and a missing price outranks the tick count.
        if (problem is not null) return problem;
        if (perRender is not { } each) return LoadingPrice;
        return ticked <= 0 ? $"Tick a view to render. Each is {CreditsText.Of(each)}."
            : $"{Views(ticked)} × {CreditsText.Of(each)} = {CreditsText.Of(each * ticked)}";
    }

    public static string Button(int ticked) => ticked > 0 ? "Render " + Views(ticked) : "Render";

    // Disabled until a view is ticked, the price is known and there is no problem.
    public static bool CanRender(int ticked, int? perRender, string? problem)
        => ticked > 0 && perRender is not null && problem is null;

    static string Views(int n) => n == 1 ? "1 view" : $"{n} views";
}
