using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Prilalor.Capture;
using Prilalor.Core;
using Prilalor.Core.Catalog;
using Prilalor.Core.Choices;
using static Prilalor.Core.Services;
using Rhino;
using Rhino.Display;

namespace Prilalor.Grasshopper.Components;

// Value lists for an output component's inputs: fixed choices, the active
// document's views and display modes, and engine ids from the API catalog.
// Lists are created from the component menu for empty inputs ("Create value
// lists for empty inputs"), or on placement when auto lists are on; a wired
// catalog list can be refreshed in place.
internal static class InputLists
{
    // the menu's lists: hollow slots first, then filled refreshable lists
    public static void AppendMenu(GH_Component owner, System.Windows.Forms.ToolStripDropDown menu)
    {
        var entries = Entries(owner).ToList();
        if (entries.Count == 0) return;

        GH_DocumentObject.Menu_AppendSeparator(menu);
        // Empty inputs whose lists cannot be filled, namely engines with no cached catalog while
        // signed out, are not counted, so the label and enabled state match what clicking will do.
        var empty = entries.Where(e => e.Input.SourceCount == 0 && Fillable(owner, e.Choice)).ToList();
        GH_DocumentObject.Menu_AppendItem(menu, empty.Count switch
        {
            0 => "Create value lists for empty inputs (none empty)",
            1 => "Create a value list for " + empty[0].Input.Name,
            _ => $"Create value lists for {empty.Count} empty inputs",
        }, (_, _) => CreateForEmpty(owner), empty.Count > 0);

        // Static lists never change, so only view, display mode and engine lists are offered a
        // refresh.
        foreach (var entry in entries.Where(e => e.Choice.Source != ChoiceSource.Fixed && WiredList(e.Input) != null))
            GH_DocumentObject.Menu_AppendItem(menu, "Refresh the " + entry.Input.Name + " list",
                (_, _) => Refresh(owner, entry));

        GH_DocumentObject.Menu_AppendItem(menu, "Add value lists to new prilalor components", (_, _) => AutoInputLists.Enabled = !AutoInputLists.Enabled,
            enabled: true, @checked: AutoInputLists.Enabled);
    }

    // on place, wire a list to every empty input whose choice asks for one;
    // engine lists are left to the menu
    public static void PlaceOnAdd(GH_Document doc, GH_Component owner)
    {
        // The component must already belong to the document it is being added to; otherwise
        // nothing is placed.
        if (owner.OnPingDocument() != doc) return;
        // Engine inputs are left out so that placing a component never waits on, or starts, a
        // network fetch.
        var lists = Resolve(owner, Entries(owner).Where(e =>
            e.Choice.OnAdd && e.Choice.Source != ChoiceSource.Engines && e.Input.SourceCount == 0));
        if (lists.Count == 0) return;
        ValueLists.AddWired(doc, owner, lists, "Value lists for " + owner.Name);
        owner.ExpireSolution(false);
    }

    public static bool HasOnAdd(IGH_DocumentObject o)
        => InputChoices.For(o.GetType().Name).Any(c => c.OnAdd);

    private static void CreateForEmpty(GH_Component owner)
    {
        var doc = owner.OnPingDocument();
        if (doc == null) return;

        // deferred to the next solve: values wired onto the canvas from inside
        // the component's menu ran its solution into a half-built inventory
        doc.ScheduleSolution(5, d =>
        {
            if (owner.OnPingDocument() != d) return;

            // Entries are read again here because inputs may have been wired since the menu was
            // built.
            var entries = Entries(owner).Where(e => e.Input.SourceCount == 0).ToList();
            var lists = Resolve(owner, entries);
            ValueLists.AddWired(d, owner, lists, "Value lists for " + owner.Name);
            owner.ExpireSolution(false);

            // engine lists whose catalog isn't cached yet are fetched from the
            // API, then filled once the answer is in
            foreach (var entry in entries.Where(e => e.Choice.Source == ChoiceSource.Engines && Items(owner, e.Choice) == null))
                FetchEnginesThenPlace(owner, entry);
        });
    }

    private static void FetchEnginesThenPlace(GH_Component owner, Pending entry)
    {
        // Signed out, the catalog cannot be fetched, so nothing is started and the input stays
        // empty.
        if (!Store.Load().SignedIn) return;
        var expert = Expert(owner);
        Task.Run(async () =>
        {
            // The fetch is awaited only so its result lands in the cache that Items reads; a
            // failed fetch places nothing.
            try { await Api.RenderOptionsAsync(expert, null, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { return; }

            // Canvas objects are touched only on the UI thread, and the document is looked up
            // again because the component may have been removed during the fetch.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                var doc = owner.OnPingDocument();
                if (doc == null) return;
                doc.ScheduleSolution(5, d =>
                {
                    // The input may have been wired while the catalog was downloading; if so the
                    // engine list is not added over it.
                    if (owner.OnPingDocument() != d || entry.Input.SourceCount > 0) return;
                    var lists = Resolve(owner, [entry]);
                    ValueLists.AddWired(d, owner, lists, "Engine list for " + owner.Name);
                    owner.ExpireSolution(false);
                });
            }));
        });
    }

    private static void Refresh(GH_Component owner, Pending entry)
    {
        var doc = owner.OnPingDocument();
        if (doc == null || WiredList(entry.Input) is not { } list) return;

        // Items are read now, not inside the scheduled solve, so the list is refilled with what
        // was available at the click.
        var items = Items(owner, entry.Choice);
        if (items == null)
        {
            if (entry.Choice.Source == ChoiceSource.Engines) FetchEnginesThenRefresh(owner, entry);
            return;
        }

        // deferred like CreateForEmpty: undo on the list then refills it in
        // step with the solution, not around a half-built inventory
        doc.ScheduleSolution(5, d =>
        {
            // The list may have been deleted between the menu click and the scheduled solve.
            if (list.OnPingDocument() != d) return;
            // Recording the list before Refill lets undo bring back its earlier items.
            d.UndoUtil.RecordGenericObjectEvent("Refresh the " + entry.Input.Name + " list", list);
            ValueLists.Refill(list, items, entry.Choice.StartIndex(items), entry.Choice.Numeric);
            list.ExpireSolution(false);
        });
    }

    private static void FetchEnginesThenRefresh(GH_Component owner, Pending entry)
    {
        if (!Store.Load().SignedIn) return;
        var expert = Expert(owner);
        Task.Run(async () =>
        {
            try { await Api.RenderOptionsAsync(expert, null, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception) { return; }
            // Refresh runs again once the catalog is cached; if the fetch left nothing cached,
            // Items stays null and the refresh ends without a second fetch.
            RhinoApp.InvokeOnUiThread((Action)(() => { if (Items(owner, entry.Choice) != null) Refresh(owner, entry); }));
        });
    }

    // every list this component recognises: the choices for its type, then
    // the interface's own ExtraChoices
    private static IEnumerable<Pending> Entries(GH_Component owner)
    {
        foreach (var c in InputChoices.For(owner.GetType().Name))
            if (owner.Params.Input.FirstOrDefault(p => string.Equals(p.Name, c.Input, StringComparison.OrdinalIgnoreCase)) is { } p)
                yield return new(p, p.Name, c, c.Items);
        if (owner is IExtraInputChoices extra)
            foreach (var f in extra.ExtraChoices())
                yield return new(f.Input, f.NickName, f.Choice, f.Choice.Items);
    }

    // the entries that can print now: engines not yet downloaded, or a list
    // with no items, print none
    private static List<(IGH_Param, GH_ValueList)> Resolve(GH_Component owner, IEnumerable<Pending> entries)
    {
        var lists = new List<(IGH_Param, GH_ValueList)>();
        foreach (var entry in entries)
            if (Items(owner, entry.Choice) is { Count: > 0 } items)
                lists.Add((entry.Input, ValueLists.Create(entry.NickName, items, entry.Choice.StartIndex(items), entry.Choice.Numeric, entry.Choice.Many)));
        return lists;
    }

    private static bool Fillable(GH_Component owner, InputChoice c)
        => c.Source != ChoiceSource.Engines || Items(owner, c) != null || Store.Load().SignedIn;  // signed in: the engines can still be fetched

    private static IReadOnlyList<Choice>? Items(GH_Component owner, InputChoice c) =>
        c.Source switch
        {
            // the active document's model views, then its named views
            ChoiceSource.Views when RhinoDoc.ActiveDoc is { } doc
                => InputChoices.Views(doc.Views.GetViewList(ViewTypeFilter.Model).Select(v => v.ActiveViewport.Name),
                                      doc.NamedViews.Select(n => n.Name)),
            ChoiceSource.Views => null,
            ChoiceSource.DisplayModes => InputChoices.DisplayModes(DisplayCapture.Modes().Select(m => m.EnglishName)),
            ChoiceSource.Engines when Api.CachedCatalog(Expert(owner), null) is { } catalog => InputChoices.Engines(catalog.Engines),
            ChoiceSource.Engines => null,
            _ => c.Items,
        };

    // the engine named by the Mode input, if any
    private static string? Expert(GH_Component owner)
    {
        // Only the first item of the Mode input is read; if Mode is unwired or unparsable the
        // result is null and the catalog is looked up with no engine.
        var mode = owner.Params.Input.FirstOrDefault(p => p.Name == "Mode")?.VolatileData.AllData(true).FirstOrDefault();
        var text = mode is GH_String s ? s.Value : mode?.ToString();
        return RenderPress.ParseMode(text) is { } m ? m.Item1 : null;
    }

    private static GH_ValueList? WiredList(IGH_Param input)
        => input.Sources.Count == 1 ? input.Sources[0] as GH_ValueList : null;

    private sealed record Pending(IGH_Param Input, string NickName, InputChoice Choice, IReadOnlyList<Choice> Items);
}
