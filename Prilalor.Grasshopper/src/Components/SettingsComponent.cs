using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Prilalor.Core;
using Prilalor.Core.Catalog;
using Prilalor.Core.Choices;
using Prilalor.Core.Mcp;
using Prilalor.Grasshopper.Types;
using Rhino;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// prilalor Settings: Studio's render settings for a mode and engine — time of day,
/// weather, camera, room style … — one input each, with a menu of Studio's
/// choices. The result wires into prilalor Render's Settings as one input.
/// Settings left empty stay on prilalor's defaults.
/// </summary>
public sealed class SettingsComponent : GH_Component, IGH_VariableParameterComponent, IExtraInputChoices
{
    /// <summary>
    /// Inputs 0 and 1 are Mode and Engine; every input from this index on is one catalog setting.
    /// </summary>
    private const int Fixed = 2; // Mode, Engine

    private RenderCatalog? _catalog;
    private string? _catalogKey;
    private string? _fetchingKey;                 // what the running task is for
    private bool _fresh;                          // the catalog was asked of Studio, not read from a file from an earlier session
    private string? _problem;                     // why the catalog could not be had, cleared when one arrives

    private readonly BackgroundWork<Loaded> _work = new();

    private const string CatalogJsonKey = "prilalor.settings.catalog";
    private const string CatalogKeyKey = "prilalor.settings.catalogKey";
    private const string NameCountKey = "prilalor.settings.inputs";
    private const string NameKey = "prilalor.settings.input";

    public SettingsComponent()
        : base("prilalor Settings", "Settings",
               "Studio's render settings for a mode and engine — time of day, weather, camera, room style … — one input each, read live from prilalor. " +
               "Right-click to create value lists.",
               "prilalor", "     Render")
    {
        // Unsubscribed in RemovedFromDocument, so a deleted component no longer recomputes when
        // the session changes.
        Core.Services.SessionChanged += OnSessionChanged;
    }

    public override Guid ComponentGuid => new("4419af51-eef7-4df3-9cc7-fd03982d2d20");

    protected override Bitmap Icon => Icons.Load("settings-24.png");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    internal RenderCatalog? Catalog => _catalog;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("Mode", "Mode",
            $"The kind of render: {string.Join(", ", RenderCatalog.Modes)}. Use the same Mode as prilalor Render.",
            GH_ParamAccess.item, "exterior");
        p.AddTextParameter("Engine", "Engine",
            "An prilalor engine, e.g. \"v4.6\" (prilalor Engines lists them). Empty: prilalor's default. Use the same Engine as prilalor Render.",
            GH_ParamAccess.item);
        p[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddParameter(new PrilalorSettingsParam(), "Settings", "Settings",
            "The settings given, for prilalor Render's Settings. Settings left empty stay on prilalor's default.",
            GH_ParamAccess.item);
        p.AddTextParameter("Summary", "Summary", "The engine, its price, and each setting given, by its label.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string? mode = null;
        string? engine = null;
        da.GetData(0, ref mode);
        da.GetData(1, ref engine);

        // Taken before the key is worked out, so a catalog that has just arrived counts in this
        // solve.
        TakeFinishedWork();

        var normalized = RenderCatalog.NormalizeMode(mode);
        if (normalized is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Mode \"{mode}\" is not one of: {string.Join(", ", RenderCatalog.Modes)}.");
            // An unknown mode gets neither a catalog nor a request, and produces no outputs.
            Message = ""; return;
        }
        var key = PrilalorApi.CatalogKey(normalized, engine);

        // A recompute Grasshopper made for nothing else is not another call to Studio.
        if ((_catalogKey != key || !_fresh) && Core.Services.Api.CachedCatalog(normalized, engine) is { } cached)
            Take(key, cached);

        var signedIn = Core.Services.Store.Load().SignedIn;
        // Signed in, the options come from Studio. A catalog read from a file
        // is asked of Studio again.
        if ((_catalogKey != key || !_fresh) && signedIn && _fetchingKey != key)
        {
            _fetchingKey = key;
            _problem = null;   // a failure is for the options it failed, not for a new ask
            // Copied to a local so the task keeps the engine of this solve.
            var e = engine;
            _work.Start(this, async ct => new Loaded(key,
                await Core.Services.Api.RenderOptionsAsync(normalized, e, ct).ConfigureAwait(false)));
        }

        // A catalog held for another mode or engine is not used; the solve waits for the right
        // one.
        var catalog = _catalogKey == key ? _catalog : null;

        if (_problem is { } problem)
            Messages.Problem(this, problem);

        if (catalog is null)
        {
            if (!signedIn)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, NextStep.SignIn);
            Message = _work.Busy ? "Loading…" : ""; return;
        }
        // Only a catalog read from a file can be stale; a fresh one needs no note.
        if (!signedIn && !_fresh)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Signed out: these are the settings this definition was saved with.");

        // The inputs were built from an earlier catalog; one with other settings
        // needs them rebuilt before a solve reads them.
        if (!InputsMatch(catalog))
        {
            ScheduleRebuild(catalog);
            Message = "Updating…"; return;
        }

        // The detail inputs follow the catalog's names, exactly as they were built
        var given = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = Fixed; i < Params.Input.Count; i++)
        {
            string? v = null;
            da.GetData(i, ref v);
            // An input left empty gives null, which Resolve receives under the setting's name.
            given[Params.Input[i].Name] = v;
        }

        var problems = new List<string>();
        var resolved = catalog.Resolve(given, problems);
        foreach (var prob in problems)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, prob);
        if (catalog.Settings.Count == 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
                $"{catalog.EngineName} takes no settings for {catalog.Expert}: it renders on its defaults.");

        // Three cases: the engine takes no settings, every setting is left on its default, or a
        // count of the settings given.
        Message = catalog.Settings.Count == 0
            ? $"{catalog.EngineName} · no settings"
            : resolved.Values.Count == 0 ? $"{catalog.EngineName} · defaults"
            : $"{catalog.EngineName} · {resolved.Values.Count} set";

        da.SetData(0, new PrilalorSettingsGoo(resolved));
        da.SetData(1, catalog.Summary(resolved));
    }

    /// <summary>Moves the finished catalog request into these fields.</summary>
    private void TakeFinishedWork()
    {
        if (!_work.TryTake(out var loaded, out var failure))
            return;

        if (loaded is not null)
            Take(loaded.Key, loaded.Catalog);
        // A completed run clears _problem, and a failed one sets it, even when no catalog came
        // back.
        _problem = failure is null ? null : RenderJob.Explain(failure, "Change Mode or Engine, or sign in again, to ask prilalor again");
    }

    private void Take(string key, RenderCatalog catalog)
    {
        _catalog = catalog;
        _catalogKey = key;
        // Anything passed to Take counts as fresh, whether it came from Studio or from the API
        // cache.
        _fresh = true;
        _problem = null;
    }

    private bool InputsMatch(RenderCatalog catalog)
    {
        var names = Params.Input.Skip(Fixed).Select(p => p.Name);
        // Order matters as well as names, because the solve reads the inputs by index.
        return names.SequenceEqual(catalog.SettingNames, StringComparer.Ordinal);
    }

    /// <summary>Studio signed in or out: a fresh catalog under the new session.</summary>
    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // The cache belongs to the session it was built for.
        Core.Services.Api.ForgetCatalogs();
        // The event can fire off the UI thread; the fields and ExpireSolution are only touched on
        // it.
        RhinoApp.InvokeOnUiThread(() =>
        {
            _fresh = false;
            // Clearing it lets the next solve ask again for the same key under the new session.
            _fetchingKey = null;
            _problem = null;
            ExpireSolution(true);
        });
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        Core.Services.SessionChanged -= OnSessionChanged;
        _work.Cancel();
        base.RemovedFromDocument(document);
    }

    // No "+": the settings come from the catalog for the mode and engine.
    public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
    /// <summary>
    /// No input is removed by hand; Rebuild alone changes the setting inputs.
    /// </summary>
    public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;

    public IGH_Param CreateParameter(GH_ParameterSide side, int index)
        => NewSettingInput($"setting{index}");

    public bool DestroyParameter(GH_ParameterSide side, int index)
        => side == GH_ParameterSide.Input && index >= Fixed;

    public void VariableParameterMaintenance()
    {
        for (var i = Fixed; i < Params.Input.Count; i++)
        {
            var p = Params.Input[i];
            p.Optional = true;
            p.Access = GH_ParamAccess.item;
            // Inputs the catalog does not know keep their own names and descriptions.
            if (_catalog?.Find(p.Name) is { } setting)
            {
                p.NickName = setting.Label;
                p.Description = setting.Describe();
            }
        }
    }

    private static global::Grasshopper.Kernel.Parameters.Param_String NewSettingInput(string name)
        => new()
        {
            Name = name,
            NickName = name,
            Description = "A setting prilalor offers for this mode and engine.",
            Access = GH_ParamAccess.item,
            Optional = true,
        };

    /// <summary>
    /// Rebuilding the inputs for a catalog with other settings keeps every wire
    /// on its setting. Scheduled, so the component is not rebuilt while
    /// Grasshopper is still reading its inputs.
    /// </summary>
    private bool _rebuildScheduled;

    private void ScheduleRebuild(RenderCatalog catalog)
    {
        // At most one rebuild is pending at a time; later solves leave it alone.
        if (_rebuildScheduled) return;
        var document = OnPingDocument();
        if (document is null) return;   // detached: the next solve rebuilds

        _rebuildScheduled = true;
        // Runs after the current solution, with a 1 ms delay, when nothing is reading the inputs.
        document.ScheduleSolution(1, _ =>
        {
            _rebuildScheduled = false;
            // A catalog that arrived since is the right structure already.
            if (ReferenceEquals(_catalog, catalog))
                Rebuild(catalog);
        });
    }

    private void Rebuild(RenderCatalog catalog)
    {
        var wanted = catalog.SettingNames;

        // Setting inputs the catalog no longer has are removed along with their wires.
        foreach (var p in Params.Input.Skip(Fixed).ToList())
            if (!wanted.Contains(p.Name))
                Params.UnregisterInputParameter(p, true);

        // Every wire stays on its setting, inputs re-seated in catalog order.
        for (var i = 0; i < wanted.Count; i++)
        {
            var index = Fixed + i;
            // Matched by name, so a moved input keeps its wires and its value.
            var existing = Params.Input.Skip(Fixed).FirstOrDefault(p => p.Name == wanted[i]);
            if (existing is null)
                Params.RegisterInputParam(NewSettingInput(wanted[i]), index);
            else if (Params.Input.IndexOf(existing) != index)
            {
                // Unregistered without isolating it, so the wires stay on while it moves to its
                // place in catalog order.
                Params.UnregisterInputParameter(existing, false);
                Params.RegisterInputParam(existing, index);
            }
        }

        VariableParameterMaintenance();
        Params.OnParametersChanged();
        // Expired without recompute; the scheduled solution picks the change up.
        ExpireSolution(recompute: false);
    }

    /// <summary>
    /// Rebuilds the setting inputs from nothing; used when reading, before base.Read restores wires
    /// by parameter id.
    /// </summary>
    private void EnsureInputs(IReadOnlyList<string> names)
    {
        while (Params.Input.Count > Fixed)
            Params.UnregisterInputParameter(Params.Input[^1], true);
        foreach (var n in names)
            Params.RegisterInputParam(NewSettingInput(n));
    }

    public override bool Write(GH_IWriter writer)
    {
        // Saved, so the inputs are there on the next open, before the fetch lands.
        if (_catalog is not null && _catalogKey is not null)
        {
            // The catalog is stored together with its key, so a file never holds a catalog without
            // the mode and engine it belongs to.
            writer.SetString(CatalogJsonKey, _catalog.Json);
            writer.SetString(CatalogKeyKey, _catalogKey);
        }
        var names = Params.Input.Skip(Fixed).Select(p => p.Name).ToList();
        // The names are written even without a catalog, so the inputs and their wires survive a
        // file saved while signed out.
        writer.SetInt32(NameCountKey, names.Count);
        for (var i = 0; i < names.Count; i++)
            writer.SetString(NameKey, i, names[i]);

        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        if (reader.ItemExists(CatalogJsonKey) && reader.ItemExists(CatalogKeyKey)
            && PrilalorApi.CatalogFromJson(reader.GetString(CatalogJsonKey)) is { } c)
        {
            _catalog = c;
            _catalogKey = reader.GetString(CatalogKeyKey);
            _fresh = false;   // read from a file; whether it is still true is for the next ask to find out
        }

        if (reader.ItemExists(NameCountKey))
        {
            var n = reader.GetInt32(NameCountKey);
            var names = new List<string>(n);
            for (var i = 0; i < n; i++)
                names.Add(reader.GetString(NameKey, i));
            // Must run before base.Read, which can only restore wires to inputs that already
            // exist.
            EnsureInputs(names);
        }

        var ok = base.Read(reader);       // restores wires and values by parameter id
        VariableParameterMaintenance();   // labels and descriptions from the cached catalog
        return ok;
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        InputLists.AppendMenu(this, menu);
    }

    IEnumerable<ExtraChoice> IExtraInputChoices.ExtraChoices()
    {
        var catalog = _catalog;
        if (catalog is null) yield break;
        // The same check the solve fails on: the inputs wait for their rebuild.
        if (!InputsMatch(catalog)) yield break;

        foreach (var p in Params.Input.Skip(Fixed))
        {
            var s = catalog.Find(p.Name);
            // Only settings with a list of values get a menu; free-text settings are skipped.
            if (s is null || s.Values is not { Count: > 0 } values) continue;
            var choices = values.Select(v => new Choice(v.Label, v.Value)).ToList();
            yield return new ExtraChoice(p, s.Label,
                new InputChoice(p.Name, ChoiceSource.Fixed, choices, values[s.StartIndex()].Value,
                    Numeric: false, Many: false, OnAdd: false));
        }
    }

    private sealed record Loaded(string Key, RenderCatalog Catalog);
}
