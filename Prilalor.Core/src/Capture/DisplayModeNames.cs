using System;
using System.Collections.Generic;
using System.Linq;

namespace Prilalor.Core.Capture;

/// <summary>
/// The name → index match that turns a requested display mode into its position in the list of
/// display modes.
/// </summary>
/// <remarks>
/// Exact match first: internal name, then display label, ignoring case. Then the separator-free
/// squash, so mix_4x3 and mix-4-3 reach the same mode. Then a unique prefix of either squashed
/// spelling; an ambiguous prefix matches nothing. No match is -1.
/// </remarks>
internal static class DisplayModeNames
{
    /// The index of the mode a query names, or -1.
    public static int Match(string query, IReadOnlyList<(string Name, string Label)> modes)
    {
        // Trimmed once here; Same trims only the candidate side.
        query = (query ?? "").Trim();
        if (query.Length == 0 || modes.Count == 0) return -1;
        // Names are tried before labels, so one mode's name beats another mode's matching label.
        for (var i = 0; i < modes.Count; i++)
            if (Same(modes[i].Name, query)) return i;
        for (var i = 0; i < modes.Count; i++)
            if (Same(modes[i].Label, query)) return i;
        var want = Squash(query);
        // Text made only of separators or punctuation squashes to nothing and would prefix-match
        // every mode, so it is refused here.
        if (want.Length == 0) return -1;
        // An exact squashed match wins before any prefix search, so "mix43" is not refused for
        // also prefixing "mix43b".
        for (var i = 0; i < modes.Count; i++)
            if (Squash(modes[i].Name) == want || Squash(modes[i].Label) == want) return i;
        var prefix = -1;
        for (var i = 0; i < modes.Count; i++)
            if (Squash(modes[i].Name).StartsWith(want, StringComparison.Ordinal) ||
                Squash(modes[i].Label).StartsWith(want, StringComparison.Ordinal))
            {
                // Counts modes, not spellings: one mode matching by both its name and its label is
                // still a single match.
                if (prefix >= 0) return -1; // ambiguous: refuse
                prefix = i;
            }
        return prefix;
    }

    /// Letters and digits only, lowercased: so mix_4x3, mix-4-3 and "MIX 4:3" are one spelling.
    public static string Squash(string s) => new((s ?? "").ToLowerInvariant()
        .Where(char.IsLetterOrDigit).ToArray());

    /// <summary>Every reachable name for the toast: one per mode, name else label.</summary>
    public static string List(IReadOnlyList<(string Name, string Label)> modes) =>
        string.Join(", ", modes.Select(m => string.IsNullOrWhiteSpace(m.Name) ? m.Label : m.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// A blank name or label never matches, even against a blank query.
    /// </summary>
    private static bool Same(string a, string b) =>
        !string.IsNullOrWhiteSpace(a) && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);
}
