using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Core.Mcp;
using static Prilalor.Core.Services;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;
using Rhino;
using Drawing = System.Drawing;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Browses prilalor's workflows — featured, verified, public or yours — and applies one: the
/// server copies it into a new project of its own, so the workflow is never altered, and
/// gives back that project, the prompt, the mode and the engine, and the settings to pass
/// to prilalor Render. Free; Apply runs when it is clicked (20 a day).
/// </summary>
public sealed class WorkflowsComponent : GH_Component, ICanvasActions
{
    public WorkflowsComponent()
        : base("prilalor Workflows",
            "Workflows",
            "Browse prilalor's workflows — featured, verified, public or yours — and apply one: it is "
            + "copied into a new prilalor project, with the prompt, mode, engine and settings for prilalor "
            + "Render. Free; Apply runs when you click it (20 a day).",
            Tab.Category, Tab.Library)
    {
        // A listing already in hand must not outlive the session, whose documents named
        // another account.
        Services.SessionChanged += OnSignedInOrOut;
    }

    public override Guid ComponentGuid => new("c47e2a90-6b1d-4f38-9e5a-2d8b07f3c615");

    // The Apply button the user actually clicks: the server copies the workflow into a
    // project of the user's own, so listing — which merely reads — stays a plain solve.
    public override void CreateAttributes() => m_attributes = new ActionButtonAttributes(this);

    IReadOnlyList<CanvasAction> ICanvasActions.CanvasActions =>
        CanvasClick.Needs(
            CanvasClick.Account("use workflows", _using.Busy, busyLabel: "Applying…", label: "Apply"),
            this, new[] { "Use" });

    void ICanvasActions.ClickAction(int index) => CanvasClick.Press(this, _apply, needsAccount: true);

    protected override Drawing.Bitmap Icon => Icons.Load("workflow-24.png");
    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    private const int ScopeIn = 0, TagIn = 1, CountIn = 2, UseIn = 3, ApplyIn = 4;
    private static readonly TimeSpan ListRetry = TimeSpan.FromSeconds(30);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("Scope", "Scope", $"Which gallery: {string.Join(", ", PrilalorApi.WorkflowScopes)} (yours).",
            GH_ParamAccess.item, "featured");
        p.AddTextParameter("Tag", "Tag", "Optional: only workflows with this tag.",
            GH_ParamAccess.item);
        p.AddIntegerParameter("Count", "Count", "How many to list, 1–24.",
            GH_ParamAccess.item, 12);
        p.AddGenericParameter("Use", "Use", "The workflow to apply: its index in Workflows (from 0) or its id.",
            GH_ParamAccess.item);
        p.AddBooleanParameter("Apply", "Apply", "The Apply button on the component does this; wire a Button here to press it from the definition. Each press copies the workflow into a new prilalor project (free, 20 a day).",
            GH_ParamAccess.item, false);

        // Every input defaults (Scope "featured", Count 12), so a bare component is one
        // click from its workflows; only what is wired changes the request.
        for (int i = ScopeIn; i <= UseIn; i++) p[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Workflows", "Workflows", "The workflows' names.", GH_ParamAccess.list);
        p.AddTextParameter("Ids", "Ids", "The workflows' ids, for Use.", GH_ParamAccess.list);
        p.AddTextParameter("Tags", "Tags", "Each workflow's tags, comma-separated.", GH_ParamAccess.list);
        p.AddTextParameter("Prompt", "Prompt", "After Apply: the prompt the workflow was made with, for prilalor Render's Prompt.",
            GH_ParamAccess.item);
        p.AddTextParameter("Mode", "Mode", "After Apply: its mode, for prilalor Render's Mode.", GH_ParamAccess.item);
        p.AddTextParameter("Engine", "Engine", "After Apply: its engine, for prilalor Render's Engine.", GH_ParamAccess.item);
        p.AddParameter(new PrilalorSettingsParam(), "Settings", "Settings",
            "After Apply: its settings, for prilalor Render's Settings.", GH_ParamAccess.item);
        p.AddTextParameter("Project id", "Project id", "After Apply: the new prilalor project the workflow was copied into. " +
            "Wire it into prilalor Project's Project id so the renders land in it.",
            GH_ParamAccess.item);
        p.AddTextParameter("Link", "Link", "After Apply: the project on prilalor.ai.", GH_ParamAccess.item);
    }

    private readonly Prilalor.Core.RunTrigger _apply = new();

    // What is listed and what was last applied, and the key they were listed for: a new
    // scope means fetching again.
    private string? _listedKey;
    private string? _listProblem;
    private DateTime _listFailedAt;
    private string? _problem;
    private string? _appliedName;
    private WorkflowUse? _applied;

    private readonly BackgroundWork<IReadOnlyList<WorkflowSummary>> _listing = new();
    private readonly BackgroundWork<(string Name, WorkflowUse Use)> _using = new();
    private IReadOnlyList<WorkflowSummary> _workflows = [];

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string? scopeIn = null;
        string? tagIn = null;
        int count = 12;
        IGH_Goo? use = null;
        bool apply = false;

        da.GetData(ScopeIn, ref scopeIn);
        da.GetData(TagIn, ref tagIn);
        da.GetData(CountIn, ref count);
        da.GetData(UseIn, ref use);
        da.GetData(ApplyIn, ref apply);
        bool press = _apply.Update(apply, DateTime.UtcNow, out bool schedule);
        // One solution is due, reading the input the settled recompute will see rather
        // than the one expiring right now.
        if (schedule) OnPingDocument()?.ScheduleSolution((int)Prilalor.Core.RunTrigger.Settle.TotalMilliseconds + 50, _ => ExpireSolution(false));

        // Hands a finished listing over, keeping the last one when that try failed.
        if (_listing.TryTake(out var done, out var listProblem))
        {
            if (done is not null) _workflows = done;
            // A failed listing keeps the previous workflows on the outputs; only a finished
            // listing with a result replaces them.
            _listProblem = listProblem is null ? null : RenderJob.Explain(listProblem, "Recompute (F5) in a moment to list again");
            // The time of failure starts the wait before the same key is fetched again on its own.
            if (listProblem is not null) _listFailedAt = DateTime.UtcNow;
        }

        if (_using.TryTake(out var got, out var useProblem))
        {
            // A failed apply leaves the last applied workflow and its outputs in place.
            if (useProblem is null && got.Use is not null)
            {
                _applied = got.Use;
                _appliedName = got.Name;
            }
            // Any finished apply, good or failed, replaces the previous problem, so a success
            // clears an old error.
            _problem = useProblem is null ? null : RenderJob.Explain(useProblem, "Click Apply again");
        }

        string? scope = PrilalorApi.NormalizeWorkflowScope(scopeIn);
        bool signedIn = Store.Load().SignedIn;

        if (scope is null)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"Scope is one of: {string.Join(", ", PrilalorApi.WorkflowScopes)}.");
        else if (!signedIn)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, NextStep.SignIn);
        else
        {
            // Clamps into 1–24: 0 becomes 1, 30 becomes 24.
            int clamped = Math.Max(1, Math.Min(PrilalorApi.MaxWorkflows, count));
            if (clamped != count)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"prilalor lists 1–24 at a time; {clamped} it is.");
            // The tag is trimmed for the key, so "wood" and " wood " count as the same listing;
            // the untrimmed tag is what is sent.
            string key = $"{scope}|{(tagIn ?? "").Trim()}|{clamped}";
            // A failed key is fetched again only after ListRetry (30 seconds), so frequent
            // recomputes do not hammer the server.
            bool retryDue = _listProblem is not null && DateTime.UtcNow - _listFailedAt > ListRetry;
            // While a listing is running nothing new starts; the key is only recorded when a fetch
            // actually starts, so a change made during a listing is picked up by a later solve.
            if ((key != _listedKey || retryDue) && !_listing.Busy)
            {
                _listedKey = key;
                List(scope, tagIn, clamped);
            }
        }

        // A press while an apply is still under way is ignored.
        if (press && !_using.Busy) Apply(use);

        if (_listProblem is not null) Messages.Problem(this, _listProblem);
        if (_problem is not null) Messages.Problem(this, _problem);
        // The empty-gallery remark is held back while listing, on error, or when no listing can
        // have run.
        if (!_listing.Busy && _listProblem is null && _workflows.Count == 0 && scope is not null && signedIn)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                scope == "mine" ? "You have no workflows yet: save one with prilalor Save Workflow." : "No workflows here.");

        // Applying takes the message over listing; the applied name is shown shortened to fit the
        // component.
        Message = _using.Busy ? "Applying…" : _listing.Busy ? "Listing…"
            : _appliedName is not null ? Trim(_appliedName) : "free";

        da.SetDataList(0, _workflows.Select(w => w.Name));
        da.SetDataList(1, _workflows.Select(w => w.Id));
        da.SetDataList(2, _workflows.Select(w => string.Join(", ", w.Tags)));
        // Prompt through Link stay empty until an apply has succeeded or one was read from the
        // file.
        if (_applied is { } took)
        {
            da.SetData(3, took.Prompt);
            // Mode is filled from the workflow's Expert value.
            da.SetData(4, took.Expert);
            da.SetData(5, took.Engine);
            da.SetData(6, new PrilalorSettingsGoo(took.Settings));
            da.SetData(7, took.ProjectId);
            da.SetData(8, took.OpenInPrilalor);
        }
    }

    /// <summary>
    /// Works off the count the solve clamped and sent with the task: a Count whose value
    /// differs is a new key, however often the solution recomputes.
    /// </summary>
    private void List(string scope, string? tag, int count) =>
        _listing.Start(this, ct => Api.ListWorkflowsAsync(scope, tag, count, ct));

    /// <summary>
    /// Applies to what the <c>Use</c> wire carries at the press: an index into the listing,
    /// or a workflow's id. The name is kept with it to title the component afterwards.
    /// </summary>
    private void Apply(IGH_Goo? use)
    {
        // Sign-in is checked again at the press, since it may have changed since the solve.
        if (!Store.Load().SignedIn)
        {
            _problem = NextStep.SignIn;
            return;
        }
        if (Pick(use, out string? problem) is not { } chosen)
        {
            _problem = problem;
            return;
        }
        // An earlier problem is cleared only once a workflow has been picked.
        _problem = null;

        // The name travels with the result so the component can be titled once the apply finishes.
        _using.Start(this, async ct => (chosen.Name, await Api.UseWorkflowAsync(chosen.Id, ct).ConfigureAwait(false)));
    }

    /// <summary>
    /// The workflow a <c>Use</c> wire points at: its id, or its index into the listing. An
    /// index is a row and an id is a workflow, so a number must at least be on that list.
    /// </summary>
    private (string Id, string Name)? Pick(IGH_Goo? use, out string? problem)
    {
        problem = null;

        // A whole number such as 2.0 is read as the index 2; 2.5 falls through to its text and is
        // then rejected.
        string? text = use switch
        {
            GH_Integer i => i.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
            GH_Number n when n.Value == Math.Floor(n.Value) =>
                ((long)n.Value).ToString(System.Globalization.CultureInfo.InvariantCulture),
            GH_String s => s.Value?.Trim(),
            _ => use?.ToString()?.Trim(),
        };

        if (string.IsNullOrEmpty(text))
        {
            problem = NextStep.Say("Connect Use: the index of a workflow in Workflows, or its id.");
            return null;
        }

        // An id first: a guid can never read as the index of a row.
        if (Guid.TryParse(text, out Guid id))
        {
            // An id that is not in the listing is still applied, under the name "Workflow".
            var match = _workflows.FirstOrDefault(
                w => string.Equals(w.Id, text, StringComparison.OrdinalIgnoreCase));
            // The id is sent in the Guid's own lower-case form, whatever casing was wired in.
            return (id.ToString(), match?.Name ?? "Workflow");
        }

        if (int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int index))
        {
            // An index counts into the current listing, so the same number can pick another
            // workflow after Scope, Tag or Count change.
            if (index >= 0 && index < _workflows.Count)
                return (_workflows[index].Id, _workflows[index].Name);

            problem = _workflows.Count == 0
                ? NextStep.Say("No workflows are listed yet to pick from: wait for the list, then click Apply.")
                : $"Use {index} is not in Workflows: pick 0–{_workflows.Count - 1}.";
            return null;
        }

        problem = $"Use takes an index in Workflows or a workflow id, not \"{text}\".";
        return null;
    }

    /// <summary>
    /// Longer names are cut to 23 characters plus an ellipsis, 24 in all.
    /// </summary>
    private static string Trim(string name) => name.Length <= 24 ? name : name[..23] + "…";

    /// <summary>
    /// Runs on the UI thread: the session event may be raised from another thread, and the
    /// component state and solution belong to the UI.
    /// </summary>
    private void OnSignedInOrOut(object? sender, EventArgs e) =>
        RhinoApp.InvokeOnUiThread((Action)(() =>
        {
            // Clearing the key forces a fresh listing for the new account; the last applied
            // workflow is kept.
            _listedKey = null;
            _listProblem = null;
            _workflows = [];
            ExpireSolution(true);
        }));

    public override bool Write(GH_IWriter writer)
    {
        if (_applied is { } took)
        {
            writer.SetString("prilalor.workflow.project", took.ProjectId);
            if (_appliedName is not null) writer.SetString("prilalor.workflow.name", _appliedName);
            if (took.Prompt is not null) writer.SetString("prilalor.workflow.prompt", took.Prompt);
            if (took.Expert is not null) writer.SetString("prilalor.workflow.expert", took.Expert);
            if (took.Engine is not null) writer.SetString("prilalor.workflow.engine", took.Engine);
            if (took.OpenInPrilalor is not null) writer.SetString("prilalor.workflow.link", took.OpenInPrilalor);
            if (took.Product is not null) writer.SetString("prilalor.workflow.product", took.Product);
            int n = 0;
            // Settings are written as numbered key/value pairs with their count after, so Read can
            // rebuild them in order.
            foreach (var (key, value) in took.Settings.Values)
            {
                writer.SetString("prilalor.workflow.setting.key", n, key);
                writer.SetString("prilalor.workflow.setting.value", n, value);
                n++;
            }
            writer.SetInt32("prilalor.workflow.settings", n);
        }
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        if (reader.ItemExists("prilalor.workflow.project"))
        {
            var settings = new Dictionary<string, string>(StringComparer.Ordinal);
            // Without a stored count no settings are read and the dictionary stays empty.
            int n = reader.ItemExists("prilalor.workflow.settings") ? reader.GetInt32("prilalor.workflow.settings") : 0;
            for (int k = 0; k < n; k++) settings[reader.GetString("prilalor.workflow.setting.key", k)] = reader.GetString("prilalor.workflow.setting.value", k);
            string? expert = Get("prilalor.workflow.expert");
            string? engine = Get("prilalor.workflow.engine");
            // Expert and Engine go both into the workflow and into its settings set, so the
            // Settings output carries them after a reload.
            _applied = new WorkflowUse(
                reader.GetString("prilalor.workflow.project"),
                Get("prilalor.workflow.product"),
                Get("prilalor.workflow.link"),
                engine,
                expert,
                Get("prilalor.workflow.prompt"),
                new RenderSettingsSet(settings) { Expert = expert, Engine = engine });
            _appliedName = Get("prilalor.workflow.name");
        }
        return base.Read(reader);

        string? Get(string key)
        {
            return reader.ItemExists(key) ? reader.GetString(key) : null;
        }
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        InputLists.AppendMenu(this, menu);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Unhooks the static event so a removed component is not kept alive or expired by later
        // sign-ins.
        Services.SessionChanged -= OnSignedInOrOut;
        // Running listings and applies are cancelled so their results never reach a component no
        // longer in a document.
        _listing.Cancel();
        _using.Cancel();

        base.RemovedFromDocument(document);
    }
}
