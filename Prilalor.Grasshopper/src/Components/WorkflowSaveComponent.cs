/*
 * Collects a project id, renders, a name and a public flag, checks them, and on a settled Save
 * press starts a background call that saves those renders as a workflow. Each solve reads the
 * inputs, feeds Save to the press trigger, collects any finished background result, then validates
 * and shows messages. Work starts only when a press arrives, nothing is running and no input
 * problem was found. The latest saved workflow is held in _saved, written into the document and
 * read back so the outputs survive reopening, and running work is cancelled when the component is
 * removed.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Prilalor.Grasshopper.Display;
using Prilalor.Core;
using Prilalor.Core.Mcp;
using static Prilalor.Core.Services;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Saves renders of a project, with their settings, as a workflow to apply again later. Private unless Public.
/// </summary>
public sealed class WorkflowSaveComponent : GH_Component, ICanvasActions
{
    public WorkflowSaveComponent() : base(
        "prilalor Save Workflow", "Save Workflow",
        "Save renders of an prilalor project, with their settings, as a workflow to apply again with prilalor " +
        "Workflows. Private unless Public. Free; runs when you click Save workflow on it (20 a day).",
        "prilalor", " Library")
    { }

    public override Guid ComponentGuid => new Guid("5b9c1e47-d2a8-4c63-8f1e-a06d3b72e594");

    public override void CreateAttributes() => m_attributes = new ActionButtonAttributes(this);
    /// <summary>
    /// Expression-bodied, so this is rebuilt on every read and the button text follows _work.Busy
    /// at that moment.
    /// </summary>
    IReadOnlyList<Prilalor.Core.Display.CanvasAction> ICanvasActions.CanvasActions =>
        CanvasClick.Needs(CanvasClick.Account("save workflows", _work.Busy, "Saving…", "Save workflow"),
                          this, "Project id", "Results", "Name");
    /// <summary>
    /// Every button index presses the same _save trigger; the index is ignored.
    /// </summary>
    void ICanvasActions.ClickAction(int index) => CanvasClick.Press(this, _save, true);

    protected override global::System.Drawing.Bitmap Icon => Icons.Load("save-workflow-24.png");
    public override GH_Exposure Exposure => GH_Exposure.tertiary;

    /// <summary>
    /// Indices match the order the inputs are registered in RegisterInputParams, so reordering
    /// those registrations means changing these too.
    /// </summary>
    private const int ProjectIn = 0, ResultsIn = 1, NameIn = 2, PublicIn = 3, SaveIn = 4;
    private WorkflowSaved _saved;          // persisted, so it survives save and reopen
    /// <summary>
    /// Problem from the last background run or sign-in check; it persists across solves until a
    /// later run is collected or a new one starts.
    /// </summary>
    private string _problem;
    private readonly RunTrigger _save = new();
    private readonly BackgroundWork<WorkflowSaved> _work = new();

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("Project id", "Project id",
            "The prilalor project the renders are in (prilalor Project's Project id).", GH_ParamAccess.item);
        p.AddGenericParameter("Results", "Results",
            $"The renders to save, up to {PrilalorApi.MaxWorkflowRenders}: prilalor results or render ids. Renders " +
            "outside the project are left out.", GH_ParamAccess.list);
        p.AddTextParameter("Name", "Name",
            $"The workflow's name (up to {PrilalorApi.MaxWorkflowName} characters).", GH_ParamAccess.item);
        p.AddBooleanParameter("Public", "Public",
            "List it in prilalor's public gallery, where anyone can see it. Default: private.",
            GH_ParamAccess.item, false);
        p.AddBooleanParameter("Save", "Save",
            "The Save workflow button on the component does this; wire a Button here to press it from " +
            "the definition. Each press saves one workflow (free, 20 a day).", GH_ParamAccess.item, false);

        // Makes Project id, Results, Name and Public optional, so a missing value reaches
        // SolveInstance and gets this component's own message; Save, at index 4, stays required
        // though it defaults to false.
        for (var i = 0; i < 4; i++) p[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Workflow id", "Workflow id", "The saved workflow, for prilalor Workflows' Use.",
            GH_ParamAccess.item);
        p.AddTextParameter("Link", "Link", "The workflow on prilalor.ai.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string project = null, name = null;
        var resultsInputs = new List<IGH_Goo>();
        var isPublic = false;
        var saveGo = false;
        da.GetData(ProjectIn, ref project);
        da.GetDataList(ResultsIn, resultsInputs);
        da.GetData(NameIn, ref name);
        da.GetData(PublicIn, ref isPublic);
        da.GetData(SaveIn, ref saveGo);

        // A press that is still settling: solve again once it has.
        var save = _save.Update(saveGo, DateTime.UtcNow, out var settling);
        // The delay is the settle window plus a 50 ms margin, so the re-solve lands after the
        // press has settled and _save.Update can report it.
        if (settling) OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50,
            _ => ExpireSolution(false));

        // A finished run is collected once; a failure leaves any earlier _saved in place, and a
        // success clears _problem because its error is null.
        if (_work.TryTake(out var done, out var error))
        {
            if (done is not null) _saved = done;
            _problem = error == null ? null : RenderJob.Explain(error, "Click Save workflow again");
        }

        var ids = DownloadRenderIds.Read(resultsInputs, out var images, out var ignored);
        if (ignored != null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ignored);
        if (images > 0) AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, images +
            $" library {(images == 1 ? "image is" : "images are")} left out: a workflow is made of renders.");

        // A wired but empty Project id means upstream has not produced a value yet, so it reports
        // waiting rather than asking for a connection.
        var problem = string.IsNullOrWhiteSpace(project) && Params.Input[ProjectIn].SourceCount > 0
            ? Messages.Waiting(Params.Input[ProjectIn], "project id")
            : InputProblem(project, ids);
        // With no ids, unwired Results asks for a connection, while wired Results whose items gave
        // no render ids reports waiting.
        if (problem == null && ids.Count == 0)
            problem = Params.Input[ResultsIn].SourceCount == 0
                ? NextStep.Say("Connect Results: the project's renders to save.")
                : Messages.Waiting(Params.Input[ResultsIn], "renders");
        if (problem == null && string.IsNullOrWhiteSpace(name))
            problem = NextStep.Say("Give the workflow a Name.");
        if (problem != null) Messages.Problem(this, problem);
        if (isPublic) AddRuntimeMessage(GH_RuntimeMessageLevel.Blank,
            "Public: the workflow is listed where anyone can see it.");

        // A press that arrives while a save is running is dropped, not queued; the values are
        // trimmed because validation accepted padded text.
        if (save && !_work.Busy && problem == null)
            Start(project.Trim(), ids, name.Trim(), isPublic);

        // Added after any input problem, so both can show at once.
        if (_problem != null) Messages.Problem(this, _problem);
        // Shows "Saving…" while running, else the saved workflow's visibility, else "free" when
        // nothing has been saved yet.
        Message = _work.Busy ? "Saving…" : _saved is { } saved ? saved.Visibility : "free";

        // Outputs stay empty until a workflow has been saved or read back from the file.
        if (_saved is { } s)
        {
            da.SetData(0, s.WorkflowId);
            da.SetData(1, s.OpenInPrilalor);
        }
    }

    /// <summary>What keeps the project id and renders from being saved, or null when nothing does.</summary>
    private static string InputProblem(string project, IReadOnlyList<string> ids)
    {
        // Checks run in order, so only the first problem found is returned: missing id, then an id
        // that is not a GUID, then too many renders.
        if (string.IsNullOrWhiteSpace(project))
            return NextStep.Say("Connect Project id: the prilalor project the renders are in (from prilalor " +
                "Project or prilalor Workflows).");
        if (!Guid.TryParse(project.Trim(), out _))
            return "Project id is not an prilalor project's id: take it from prilalor Project's or prilalor " +
                   "Workflows' Project id.";
        // For example, with a limit of 10 and 12 ids the message ends "12 are connected."; exactly
        // 10 returns null.
        return ids.Count <= PrilalorApi.MaxWorkflowRenders ? null
            : $"A workflow takes up to {PrilalorApi.MaxWorkflowRenders} renders; {ids.Count} are connected.";
    }

    private void Start(string project, IReadOnlyList<string> ids, string name, bool isPublic)
    {
        // Sign-in is checked when the save starts, not during validation, so a signed-out press
        // sets _problem and starts nothing.
        if (!Store.Load().SignedIn)
        {
            _problem = NextStep.SignIn;
            return;
        }
        _problem = null;
        // The token passed in lets _work.Cancel stop the request.
        _work.Start(this, ct => Api.SaveWorkflowAsync(project, ids, name, isPublic, ct));
    }

    public override bool Write(GH_IWriter writer)
    {
        // Only the id and visibility are always written; the link is skipped when null.
        if (_saved is { } s)
        {
            writer.SetString("prilalor.workflow.saved", s.WorkflowId);
            writer.SetString("prilalor.workflow.visibility", s.Visibility);
            if (s.OpenInPrilalor != null) writer.SetString("prilalor.workflow.savedLink", s.OpenInPrilalor);
        }
        return base.Write(writer);
    }

    public override bool Read(GH_IReader reader)
    {
        // Nothing is restored unless the id key exists; a missing visibility falls back to
        // "private" and a missing link to null.
        if (reader.ItemExists("prilalor.workflow.saved"))
            _saved = new WorkflowSaved(reader.GetString("prilalor.workflow.saved"),
                reader.ItemExists("prilalor.workflow.visibility")
                    ? reader.GetString("prilalor.workflow.visibility") : "private",
                reader.ItemExists("prilalor.workflow.savedLink")
                    ? reader.GetString("prilalor.workflow.savedLink") : null);
        return base.Read(reader);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Cancels any running save so it does not finish against a component that is no longer in
        // the document.
        _work.Cancel();
        base.RemovedFromDocument(document);
    }
}
