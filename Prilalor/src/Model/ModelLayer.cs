using Rhino;
using Rhino.DocObjects;

namespace Prilalor.Model;

/// <summary>
/// A layer that is there and visible, whatever the file that was loaded into it handed over.
/// <para>
/// Reusing a named layer would otherwise keep whatever visibility the drawing gave it, and objects put on it
/// would not show.</para>
/// </summary>
internal static class ModelLayer
{
    /// <summary>
    /// Where its objects go, turned on and unlocked where it could be reached. Visibility is only touched where it
    /// has to be - a layer already on is never modified.
    /// </summary>
    public static int Ready(RhinoDoc doc, string name, System.Drawing.Color color, out bool turnedOn)
    {
        // A new or deleted-and-recreated layer reports false: it is made visible, so nothing was
        // switched on.
        turnedOn = false;
        var layer = doc.Layers.FindName(name);
        if (layer is null || layer.IsDeleted)
            return doc.Layers.Add(name, color);

        // With no active view, only the layer's own flags are checked and the per-viewport test is
        // skipped.
        var viewport = doc.Views.ActiveView?.ActiveViewport.Id ?? System.Guid.Empty;
        // The walk ends at a top-level layer or at a parent that cannot be found.
        for (var walk = layer; walk is not null; walk = Parent(doc, walk))
            turnedOn |= Show(doc, walk, viewport);

        return layer.Index;
    }

    /// <summary>A nested layer whose parent is hidden is hidden too, so the whole chain is brought up.</summary>
    private static Layer? Parent(RhinoDoc doc, Layer layer) =>
        layer.ParentLayerId == System.Guid.Empty ? null : doc.Layers.FindId(layer.ParentLayerId);

    /// <remarks>
    /// <para>Turns the layer on and unlocks it, in the active viewport as well, by modifying the table's own entry.</para>
    /// <para>True when it had to do something. The active viewport can hide a layer that is visible everywhere
    /// else, so both the flag and that viewport are watched.</para>
    /// </remarks>
    private static bool Show(RhinoDoc doc, Layer layer, System.Guid viewport)
    {
        var hidden = viewport != System.Guid.Empty && !layer.PerViewportIsVisible(viewport);
        if (layer.IsVisible && !layer.IsLocked && !hidden)
            return false;

        // The layer is looked up again by index and that entry is modified.
        var edit = doc.Layers.FindIndex(layer.Index);
        if (edit is null)
            return false;

        edit.IsVisible = true;
        edit.IsLocked = false;
        if (hidden)
            edit.SetPerViewportVisible(viewport, true);

        // Reports whether the table accepted the change, so a modification that failed does not
        // count as switching the layer on.
        return doc.Layers.Modify(edit, layer.Index, quiet: true);
    }

    /// <summary>Selects exactly these objects.</summary>
    public static void SelectOnly(RhinoDoc doc, params System.Guid[] ids)
    {
        // Empty ids are skipped, so a failed add passed straight in selects nothing for it.
        doc.Objects.UnselectAll();
        foreach (var id in ids)
            if (id != System.Guid.Empty) doc.Objects.Select(id);
    }
}
