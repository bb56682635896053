namespace Prilalor.Core;

using System;
using System.Collections.Generic;

// Carries a panel's parameters across an upgrade, matched by NAME not position.
// A name that no longer exists on either side is dropped. Pure.
internal static class RenderUpgrade
{
    public static IReadOnlyList<(int Old, int New)> Match(
        IReadOnlyList<string> oldNames,
        IReadOnlyList<string> newNames,
        IReadOnlyList<(string Old, string New)> map)
    {
        var matched = new List<(int, int)>();
        foreach (var (oldName, newName) in map)
        {
            // An old or new name missing from its list gives -1, and that pair is skipped rather
            // than failing.
            int o = IndexOf(oldNames, oldName), n = IndexOf(newNames, newName);
            if (o >= 0 && n >= 0) matched.Add((o, n));
        }
        return matched;
    }

    static int IndexOf(IReadOnlyList<string> names, string name)
    {
        // Matched case-sensitively, so "image" does not match "Image".
        for (var i = 0; i < names.Count; i++) if (string.Equals(names[i], name, StringComparison.Ordinal)) return i;
        return -1;
    }

    // Old and new input names.
    public static readonly IReadOnlyList<(string Old, string New)> Inputs =
    [
        ("Prompt", "Prompt"), ("View", "View"), ("Mode", "Mode"), ("Engine", "Engine"),
        ("Width", "Width"), ("Seed", "Seed"), ("Run", "Run"),
    ];

    /// <summary>
    /// Image and Link become plural on the new side; the other outputs keep their names.
    /// </summary>
    public static readonly IReadOnlyList<(string Old, string New)> Outputs =
    [
        ("Image", "Images"), ("Link", "Links"), ("Price", "Price"), ("Status", "Status"),
    ];
}
