using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Prilalor.Core.Jobs;

namespace Prilalor.Core.Viewer;

/// <summary>The words and the single rule behind the image viewer.</summary>
internal static class ViewerText
{
    /// <summary>The most renders one press's set holds.</summary>
    public const int MaxVariations = 8;
    /// <summary>
    /// Renders of one press count as a set only within this span either side of the shown render's
    /// time, when there are no press ids to go by.
    /// </summary>
    public static readonly TimeSpan VariationWindow = TimeSpan.FromSeconds(20);

    /// <summary>The window title for a render: the prompt, cleaned.</summary>
    public static string Title(HistoryItem? item)
    {
        // If the prompt cleans to nothing, the view name is used instead, and "prilalor" stands
        // alone when neither is there.
        string? shown = PromptText.ForDisplay(item?.Prompt);
        var title = !string.IsNullOrEmpty(shown) ? PanelText.Short(shown, 80) : item?.ViewName;
        return string.IsNullOrWhiteSpace(title) ? "prilalor" : "prilalor — " + title;
    }

    /// <summary>The heading and the sentence a sheet gives its task.</summary>
    public static (string Title, string Hint) Sheet(ViewerSheet sheet) => sheet switch
    {
        ViewerSheet.Extend => ("Extend", "A new shape, the new area painted in to match."),
        ViewerSheet.Animate => ("Animate", "A short clip from this still."),
        ViewerSheet.EditArea => ("Edit area", "Paint or drag over what to change, then say how."),
        _ => ("", "")
    };

    /// <summary>Open a sheet, or close it if it is the one already open — so each toolbar button is also its own way back out.</summary>
    public static ViewerSheet Toggle(ViewerSheet open, ViewerSheet picked) => picked == open ? ViewerSheet.None : picked;

    /// <summary>What the compare menu calls a view, in the words the rest of the app uses.</summary>
    public static string ModeName(ViewerMode mode) => mode switch
    {
        ViewerMode.Slider => "Slider",
        ViewerMode.SideBySide => "Side by side",
        ViewerMode.ResultOnly => "Result only",
        _ => "Edit area"
    };

    /// <summary>The facts line under the image: expert, engine, view, date, cost, and any state other than succeeded.</summary>
    public static string Meta(HistoryItem item, string? engine, int? credits)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(item.Expert)) parts.Add(item.Expert!);
        var label = EngineLabel(engine);
        if (label is not null) parts.Add(label);
        if (!string.IsNullOrEmpty(item.ViewName)) parts.Add(item.ViewName!);
        // The invariant culture keeps month names the same whatever the user's locale, e.g. "3 Mar
        // 2024 14:05".
        if (item.CreatedAt is { } at) parts.Add(at.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture));
        // A zero or missing price is left out rather than shown as free.
        if (credits is > 0) parts.Add(CreditsText.Of(credits.Value));
        // "succeeded" is the normal case and is not worth a word; every other state is shown as
        // written.
        if (!string.IsNullOrEmpty(item.State) && item.State != "succeeded") parts.Add(item.State!);
        return string.Join(" · ", parts);
    }

    /// <summary><c>nano-banana-pro</c> reads as <c>Nano Banana Pro</c>; words that start with a digit or a version such as <c>v2</c> read as written.</summary>
    public static string? EngineLabel(string? engine)
    {
        if (string.IsNullOrWhiteSpace(engine)) return null;
        var words = engine.Trim().Split(['-', '_', ' '], StringSplitOptions.RemoveEmptyEntries);
        // Only the first letter changes and the rest of the word is kept as it is. "v2" and "3d"
        // stay lower case, so "flux-v2-pro" reads "Flux v2 Pro".
        return string.Join(" ", words.Select(w => w.Length > 0 && char.IsLetter(w[0]) && !(w[0] == 'v' && w.Length > 1 && char.IsDigit(w[1]))
            ? char.ToUpperInvariant(w[0]) + w[1..]
            : w));
    }

    /// <summary>A place in a browsed set: which file is in view, and how many are there.</summary>
    public static string Step(int index, int count) => count <= 0 || index < 0 ? "" : $"{index + 1} of {count}";

    /// <summary>What the zoom control says: the zoom, as a percentage of the image's own pixels.</summary>
    public static string Zoom(bool fitted, double scale, double pixelSize) =>
        (fitted ? "Fit · " : "") + $"{Math.Round(scale * Math.Max(0.5, pixelSize) * 100).ToString("0", CultureInfo.InvariantCulture)} %";

    /// <summary>A verb plus the credits it costs, on the one shared shape.</summary>
    /// <remarks>
    /// Without a price it degrades to the bare verb rather than printing a zero it does not know.
    /// </remarks>
    public static string PricedLabel(string verb, int? credits) => credits is { } c ? verb + " · " + CreditsText.Of(c) : verb;

    /// <summary>Why Edit cannot be pressed, in one sentence fit for the flyout — or <c>null</c> when it can.</summary>
    public static string? EditWhyNot(HistoryItem? item, string? file, bool hasArea, string prompt, bool erase)
    {
        // The checks run from the most basic to the most specific, and only the first one that
        // fails is reported.
        if (item is null) return "Show a render first.";
        if (!item.Succeeded) return "This render is not finished. Pick a finished one.";
        if (PanelActions.IsVideo(item, file)) return "This is an animation. Pick a still render to edit.";
        if (file is null) return "The image is still downloading. Try again in a moment.";
        if (!hasArea) return erase ? "Paint over what to remove, or drag a rectangle round it." : "Paint over the area to change, or drag a rectangle round it.";
        // Erasing needs no prompt because the marked area is simply removed.
        if (!erase && prompt.Trim().Length == 0) return "Say what to change, e.g. \"make this glass\".";
        return null;
    }

    /// <summary>Every render that belongs to the same press: what the viewer's prev/next key steps through.</summary>
    /// <remarks>
    /// When more than one id of the press is known, the set is those renders. Otherwise it is the renders with the same prompt
    /// and expert made within <see cref="VariationWindow"/> of the shown one.
    /// </remarks>
    public static IReadOnlyList<HistoryItem> Variations(IReadOnlyList<HistoryItem> items, HistoryItem shown, IReadOnlyCollection<string>? pressIds = null)
    {
        List<HistoryItem> set;
        // A single known id says nothing about its siblings, so the time-window guess is used
        // instead.
        if (pressIds is { Count: > 1 })
        {
            set = items.Where(i => pressIds.Contains(i.RenderId)).ToList();
        }
        else
        {
            var prompt = shown.Prompt;
            // Without a prompt or a time, no other render can be matched, and the set is just the
            // shown one.
            if (string.IsNullOrEmpty(prompt) || shown.CreatedAt is not { } at)
                set = [];
            else
                set = items.Where(i => i.Prompt == prompt && i.Expert == shown.Expert
                    && i.CreatedAt is { } t && (t - at).Duration() <= VariationWindow).ToList();
        }
        // The shown render is always in the set, even when its id is not among the press ids.
        if (!set.Any(i => i.RenderId == shown.RenderId)) set.Add(shown);
        // A set of one needs no sorting.
        if (set.Count == 1) return set;
        // Sorting by time and then by ordinal id gives the same order on every call, so prev/next
        // never jumps about.
        return set
            .OrderBy(i => i.CreatedAt ?? DateTimeOffset.MinValue)
            .ThenBy(i => i.RenderId, StringComparer.Ordinal)
            .Take(MaxVariations)
            .ToList();
    }
}
