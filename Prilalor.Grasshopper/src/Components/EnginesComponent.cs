/*
 * Shows the engine catalog for a render mode as three parallel output lists (names, credits,
 * availability) plus the default engine's name. Each solve takes any finished background fetch,
 * tries the request cache for the current mode, and starts a fetch only when signed in and that
 * mode is neither current nor already being fetched. The catalog's JSON is saved with the
 * definition, so a signed-out user still sees the saved engines. A session change clears the cache
 * and per-mode state, then re-solves.
 */
using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Prilalor.Core;
using Prilalor.Core.Catalog;
using Prilalor.Core.Mcp;
using static Prilalor.Core.Services;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Lists the engines your account can render with, and what one render
/// costs on each.
///
/// <para>
/// It is here to be dragged into a panel and copied from while wiring
/// up. Its right-click menu item "Create engine list" places an Engine
/// value list, preloaded with the account's available engines.
/// </para>
///
/// <para>
/// The catalog needs a sign-in; signed out, the component falls back to
/// the engines the definition was saved with.
/// </para>
/// </summary>
public sealed class EnginesComponent : GH_Component
{
    /// <summary>
    /// Key under which the catalog's JSON is written to and read from the definition file.
    /// </summary>
    const string CatalogJsonKey = "prilalor.engines.catalog";

    RenderCatalog? _catalog;
    /// <summary>
    /// _freshMode is the mode whose catalog _catalog currently holds from prilalor. _fetchingMode
    /// is the mode last sent to the background work. _fetchingMode is not cleared when a fetch
    /// ends, so a failed mode is not retried until Mode or the session changes.
    /// </summary>
    string? _fetchingMode, _freshMode, _problem;
    readonly BackgroundWork<RenderCatalog> _work = new();

    public EnginesComponent() : base("prilalor Engines", "Engines",
        "The prilalor engines your account can render with, and what " +
        "one render costs on each. Right-click to create an engine " +
        "value list for prilalor Render.", "prilalor", "     Render")
    {
        // This is a static event, so the handler is removed in RemovedFromDocument.
        Services.SessionChanged += OnSessionChanged;
    }

    public override Guid ComponentGuid => new("01ad1655-eb3d-48e2-90a3-5ce89898e436");

    protected override System.Drawing.Bitmap Icon => Icons.Load("engines-24.png");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_InputParamManager p) =>
        p.AddTextParameter("Mode", "Mode", "The kind of render: " +
            string.Join(", ", RenderCatalog.Modes) + ".", GH_ParamAccess.item, "exterior");

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Names", "Names", "Each engine's name, as prilalor Render's Engine takes it.",
            GH_ParamAccess.list);
        p.AddIntegerParameter("Credits", "Credits", "Credits one render costs on each engine.",
            GH_ParamAccess.list);
        p.AddBooleanParameter("Available", "Available", "Whether your account can render on each engine " +
            "(some need a plan or purchased credits).", GH_ParamAccess.list);
        p.AddTextParameter("Default", "Default", "The engine prilalor uses when Engine is empty.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string? mode = null;
        da.GetData(0, ref mode);

        // Completed work is taken once. A failure keeps the previous catalog on the outputs and
        // only records the explanation.
        if (_work.TryTake(out var loaded, out var loadFailure))
        {
            if (loaded is not null)
            {
                _catalog = loaded;
                _freshMode = loaded.Expert;
            }
            _problem = loadFailure is null ? null :
                RenderJob.Explain(loadFailure, "Change Mode, or sign in again, to ask prilalor again");
        }

        var normalized = RenderCatalog.NormalizeMode(mode);
        if (normalized is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Mode \"{mode}\" is not one of: {string.Join(", ", RenderCatalog.Modes)}.");
            // Returns before any outputs are set, so they stay empty for an unknown mode.
            return;
        }

        // A different mode may already be in prilalor's request cache.
        if (_freshMode != normalized)
        {
            var cached = Api.CachedCatalog(normalized, null);
            if (cached is not null)
            {
                _catalog = cached;
                _freshMode = normalized;
            }
        }

        // Signed out, no fetch starts and whatever catalog is held, saved or cached, is shown as
        // is.
        var signedIn = Store.Load().SignedIn;
        if (_freshMode != normalized && signedIn && _fetchingMode != normalized)
        {
            _fetchingMode = normalized;
            _problem = null;
            // _problem is cleared first so an old failure is not shown while the new request runs.
            _work.Start(this, ct => Api.RenderOptionsAsync(normalized, null, ct));
        }

        if (_problem is not null) Messages.Problem(this, _problem);
        if (!signedIn && _catalog is null) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, NextStep.SignIn);
        else if (!signedIn) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
            "Signed out: these are the engines this definition was saved with.");

        var engines = _catalog?.Engines ?? [];
        // "Loading…" appears only when there is nothing to show yet. Otherwise the count is of
        // available engines: five engines with three available reads "3 engines".
        Message = _work.Busy && _catalog is null ? "Loading…" : engines.Count == 0 ? "" :
            $"{engines.Count(e => e.Available)} engines";

        // All three lists come from the same sequence in the same order, so index i refers to one
        // engine across them.
        da.SetDataList(0, engines.Select(e => e.Name));
        da.SetDataList(1, engines.Select(e => e.Credits));
        da.SetDataList(2, engines.Select(e => e.Available));
        // Outputs null when no engine is marked default.
        da.SetData(3, engines.FirstOrDefault(e => e.IsDefault)?.Name);
    }

    /// <summary>
    /// Adds "Create engine list", enabled while the catalog holds an
    /// available engine.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        // Disabled when there is no catalog or no engine is available, which matches the early
        // return in the handler.
        Menu_AppendItem(menu, "Create engine list", OnCreateEngineList,
            _catalog?.Engines.Any(e => e.Available) == true);
        InputLists.AppendMenu(this, menu);
    }

    void OnCreateEngineList(object? sender, EventArgs e)
    {
        // The catalog is captured at click time, so a fetch finishing before the scheduled
        // callback does not change the list built.
        if (OnPingDocument() is not { } doc || _catalog is not { } catalog) return;
        // Deferred past the menu's own close.
        doc.ScheduleSolution(5, d =>
        {
            var engines = catalog.Engines.Where(x => x.Available).ToList();
            if (engines.Count == 0) return;
            // FindIndex gives -1 without a default engine, and Math.Max turns that into 0, so the
            // first available engine is preselected.
            var def = Math.Max(0, engines.FindIndex(x => x.IsDefault));
            var list = ValueLists.Create("Engine", engines.Select(x => (x.Label, x.Name)), def);
            ValueLists.PlaceRightOf(list, this);
            d.AddObject(list, false);
        });
    }

    /// <summary>
    /// Forget the cached catalogues and solve again for the new session.
    /// </summary>
    void OnSessionChanged(object? sender, EventArgs e)
    {
        // Runs at once, before the reset below, so the next solve cannot reuse another account's
        // cached catalog.
        Api.ForgetCatalogs();
        Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            // The state is reset on the UI thread because the event may come from elsewhere.
            // _catalog is kept, so the old list stays visible until a new one arrives.
            _freshMode = null;
            _fetchingMode = null;
            _problem = null;
            ExpireSolution(true);
        });
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (_catalog is not null) writer.SetString(CatalogJsonKey, _catalog.Json);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        // _freshMode stays null after loading, so a signed-in solve still fetches a current
        // catalog over the saved one.
        if (reader.ItemExists(CatalogJsonKey)) _catalog = PrilalorApi.CatalogFromJson(reader.GetString(CatalogJsonKey));
        return base.Read(reader);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        Services.SessionChanged -= OnSessionChanged;
        // Cancels any pending fetch for a component that no longer solves.
        _work.Cancel();
        base.RemovedFromDocument(document);
    }
}
