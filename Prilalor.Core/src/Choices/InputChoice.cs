using System;
using System.Collections.Generic;

namespace Prilalor.Core.Choices;

/// <summary>One pickable value: what the inspector's combo shows and what gets saved for it.</summary>
/// <param name="Label">Shown in the dropdown and the collapsed control.</param>
/// <param name="Value">Written into the input when picked.</param>
internal sealed record Choice(string Label, string Value);

/// <summary>A combo bound to one static input, with what fills the list.</summary>
/// <param name="Input">The input's name on the node.</param>
/// <param name="Source">Where the list comes from.</param>
/// <param name="Items">Fixed items.</param>
/// <param name="Default">Start value when none is saved, or the saved one is not in the list.</param>
/// <param name="Numeric">Written back as a number; otherwise it stays the text written.</param>
/// <param name="Many">Free text rather than a single pick from the list; has no start value. <paramref name="Default"/> does not apply.</param>
/// <param name="OnAdd">Whether the value is set when the node is added.</param>
internal sealed record InputChoice(
    string Input,
    ChoiceSource Source,
    IReadOnlyList<Choice> Items,
    string? Default = null,
    bool Numeric = false,
    bool Many = false,
    bool OnAdd = false)
{
    /// <summary>Index the combo should open on: the item matching the default, failing that the first item, -1 when there is nothing to show.</summary>
    public int StartIndex(IReadOnlyList<Choice> items)
    {
        // Free-text inputs have no start value, so nothing is preselected.
        if (Many)
            return -1;
        // This searches the list passed in, not Items. Case is ignored, so the first of several
        // values differing only in case wins.
        for (var i = 0; i < items.Count; i++)
            if (string.Equals(items[i].Value, Default ?? "", StringComparison.OrdinalIgnoreCase))
                return i;
        // A default that is absent or not listed opens on the first item instead.
        return items.Count == 0 ? -1 : 0;
    }
}
