using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Prilalor.Core.Choices;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// The Grasshopper Value Lists we add for the fields a component otherwise offers as a bare text
/// input: one per Choice list (its items), or one per list of numbers, put to the left of the
/// parameter each one feeds, stacked when several.
/// </summary>
internal static class ValueLists
{
    /// <summary>The gap between a list and the component it feeds, in document coordinates.</summary>
    private const float Gap = 40f;

    /// <summary>The small gap between two lists stacked at the same left edge.</summary>
    private const float Stack = 4f;

    /// <summary>A dropdown of label/value options, the saved value (or the first) selected.</summary>
    public static GH_ValueList Create(string nickName, IEnumerable<(string Label, string Value)> items, int selected)
        => Create(nickName, items.Select(i => new Choice(i.Label, i.Value)).ToList(), selected, false, false);

    /// <summary>
    /// A list of the given Choice list's items (labelled and saved by the values the API takes), as
    /// numbers written bare when <paramref name="numeric"/>, else as quoted strings; a check list when
    /// <paramref name="many"/>, else a drop-down. The item at <paramref name="selected"/> is chosen,
    /// else the first (a drop-down) or none (a check list).
    /// </summary>
    public static GH_ValueList Create(string nickName, IReadOnlyList<Choice> items, int selected, bool numeric, bool many)
    {
        // Each item's expression is what Grasshopper serializes and later resolves it by: quoted as a
        // string (e.g. "dallas"), or bare as a number (e.g. 45). A choice with a quote in it never
        // becomes an item, since our quoting has nothing to escape it with.
        var list = new GH_ValueList { ListMode = many ? GH_ValueListMode.CheckList : GH_ValueListMode.DropDown };
        list.NickName = nickName;
        Fill(list, items, selected, numeric);
        // Attributes are created after filling so their layout, which Measure reads, sizes to the
        // items' labels.
        list.CreateAttributes();
        return list;
    }

    /// <summary>
    /// Fills an existing list from a fresh catalogue: the items chosen before stay chosen by their
    /// expressions (for a check list every one that still exists, else the first), otherwise the
    /// <paramref name="fallback"/> item (or the first) is selected. Existing lists are only ever
    /// refilled, never replaced: their wires are the user's.
    /// </summary>
    public static void Refill(GH_ValueList list, IReadOnlyList<Choice> items, int fallback, bool numeric)
    {
        // The choice is kept by expression because Fill rebuilds every item. A relabelled item
        // whose value is unchanged stays chosen.
        var keep = new HashSet<string>(
            list.ListItems.Where(i => i.Selected).Select(i => i.Expression));
        // The selection Fill makes here is overwritten by the loop below.
        Fill(list, items, -1, numeric);
        var any = false;
        foreach (var item in list.ListItems)
        {
            // A drop-down keeps only the first surviving choice; a check list keeps them all.
            item.Selected = keep.Contains(item.Expression) && (list.ListMode == GH_ValueListMode.CheckList || !any);
            any |= item.Selected;
        }
        // An empty catalogue leaves nothing selected. A fallback out of range picks the first
        // item: fallback 5 with 3 items selects item 0.
        if (!any && list.ListMode != GH_ValueListMode.CheckList && list.ListItems.Count > 0)
        {
            list.ListItems[fallback >= 0 && fallback < list.ListItems.Count ? fallback : 0].Selected = true;
        }
    }

    /// <summary>An item's expression: a quoted string (to fill a Text input) or a bare number (a Number input).</summary>
    public static string Expression(string value, bool numeric) => numeric ? value : $"\"{value}\"";

    /// <summary>Fills <paramref name="list"/>, the chosen item (else -1, no default) marked.</summary>
    private static void Fill(GH_ValueList list, IReadOnlyList<Choice> items, int selected, bool numeric)
    {
        list.ListItems.Clear();
        // Because quoted values are skipped, selected and fallback index the filtered items, so a
        // skipped item shifts the ones after it.
        foreach (var item in items.Where(item => !item.Value.Contains('"')))
        {
            list.ListItems.Add(new GH_ValueListItem(item.Label, Expression(item.Value, numeric)));
        }
        // A single list with nothing chosen yet defaults to its first item; a check list may default to
        // none, since it can hold none at all.
        var check = list.ListMode == GH_ValueListMode.CheckList;
        // An index out of range counts as no choice.
        var chosen = selected >= 0 && selected < list.ListItems.Count
            ? selected
            : check ? -1 : 0;
        for (var i = 0; i < list.ListItems.Count; i++)
        {
            list.ListItems[i].Selected = i == chosen;
        }
    }

    /// <summary>
    /// Places each list to the left of its parameter on <paramref name="owner"/>, stacked in parameter
    /// order, adds it to the document and wires its value into the parameter, all recorded as one
    /// undoable step. Each list is placed before it is added and wired, so its wire never draws to
    /// where an unplaced list stood.
    /// </summary>
    public static void AddWired(
        GH_Document doc,
        IGH_Component owner,
        IReadOnlyList<(IGH_Param Input, GH_ValueList List)> lists,
        string undoName)
    {
        if (lists.Count == 0)
        {
            return;
        }
        // The owner is laid out first so each input's bounds are current before lists are placed
        // beside them.
        owner.Attributes.ExpireLayout();
        owner.Attributes.PerformLayout();
        var undo = new GH_UndoRecord(undoName);
        // Starting at MinValue leaves the first list unconstrained.
        var top = float.MinValue;
        // Lists are stacked in parameter order, top to bottom. An input not on the owner has index
        // -1 and goes first.
        foreach (var (input, list) in lists.OrderBy(l => owner.Params.Input.IndexOf(l.Input)))
        {
            top = PlaceLeftOf(list, owner, input, top);
            doc.AddObject(list, false, int.MaxValue);
            undo.AddAction(new GH_AddObjectAction(list));
            // The wire action is recorded before AddSource so undo restores the input's earlier
            // sources.
            undo.AddAction(new GH_WireAction(input));
            input.AddSource(list);
        }
        // A single record means one undo removes every list and wire added here.
        doc.UndoUtil.RecordEvent(undo);
    }

    /// <summary>
    /// Puts <paramref name="list"/> no higher than <paramref name="top"/>, vertically centred on
    /// <paramref name="input"/>, its right edge <see cref="Gap"/> left of <paramref name="owner"/>'s
    /// left edge, and returns the line below it.
    /// </summary>
    public static float PlaceLeftOf(GH_ValueList list, IGH_Component owner, IGH_Param input, float top)
    {
        var bounds = input.Attributes.Bounds;
        var size = Measure(list);
        // Centred on the input unless that overlaps the list above. With an input centre at 100, a
        // height of 20 and top 95, y is 95, not 90.
        var y = Math.Max(bounds.Top + (bounds.Height / 2) - (size.Height / 2), top);
        MoveTo(list, new PointF(owner.Attributes.Bounds.Left - Gap - size.Width, y));
        return list.Attributes.Bounds.Bottom + Stack;
    }

    /// <summary>Puts <paramref name="list"/> to the right of <paramref name="owner"/>, aligned with its top edge.</summary>
    public static void PlaceRightOf(GH_ValueList list, IGH_DocumentObject owner)
    {
        var box = owner.Attributes.Bounds;
        MoveTo(list, new PointF(box.Right + Gap, box.Top));
    }

    /// <summary>Its box as laid out now, which the items' labels decide: a new list's items are known already.</summary>
    private static SizeF Measure(GH_ValueList list)
    {
        // The layout is expired first so the size follows the current items, not a stale layout.
        list.Attributes.ExpireLayout();
        list.Attributes.PerformLayout();
        return list.Attributes.Bounds.Size;
    }

    /// <summary>Moves the whole <paramref name="list"/> to where its top left corner will be.</summary>
    private static void MoveTo(GH_ValueList list, PointF topLeft)
    {
        var attributes = list.Attributes;
        attributes.ExpireLayout();
        attributes.PerformLayout();
        var now = attributes.Bounds;
        // The pivot is not the top-left corner, so it is shifted by the gap between the target and
        // the current corner. With pivot x 10, left 2 and target 50, the pivot becomes 58, rounded
        // to whole units.
        attributes.Pivot = new PointF(
            (float)Math.Round(attributes.Pivot.X + topLeft.X - now.Left),
            (float)Math.Round(attributes.Pivot.Y + topLeft.Y - now.Top));
        // Laid out again so Bounds, which PlaceLeftOf reads for the next line, reflect the new
        // pivot.
        attributes.ExpireLayout();
        attributes.PerformLayout();
    }
}
