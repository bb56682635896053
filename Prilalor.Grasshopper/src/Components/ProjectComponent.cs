namespace Prilalor.Grasshopper.Components;

using System.Drawing;
using Drawing = System.Drawing;

using GH_IO.Serialization;

using global::Grasshopper.Kernel;

using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;

using Rhino;

/// <summary>The Studio project the definition's renders go to: named, created, or pinned.</summary>
/// <remarks>
/// Asking for a project by name makes nothing. Create only makes one on a press, and a press after
/// the project exists refreshes it instead of making a second one. Among the project components in
/// a definition, the shared project board decides whose project the renders go to.
/// Saving a definition writes the answer with it, so reopening it keeps saying which project its
/// renders go to and which of its renders are saved here, until the next look-up refreshes it.
/// </remarks>
public sealed class ProjectComponent : GH_Component, ICanvasActions
  {
  DefinitionProject? _project;
  string? _key;
  int _count;
  string? _problem;
  string? _note;
  bool _missing;
  string? _asked;
  bool _creating;
  bool _refreshed;
  bool _stale;
  readonly RunTrigger _create = new();
  readonly BackgroundWork<Fetched> _work = new();
  List<RenderOutcome> _results = [];

  public ProjectComponent()
    : base("prilalor Project", "Project", "The Studio project every prilalor render in this definition goes to: picked by name, made on a press of Create, or pinned by id. Free.", "prilalor", " Library")
    {
    Services.SessionChanged += OnSessionChanged;
    Services.Events.Raised += OnRender;
    }

  public override Guid ComponentGuid => new("70c980da-4791-42c2-85cc-23537f7d740b");

  public override void CreateAttributes() => m_attributes = new ActionButtonAttributes(this);

  public override GH_Exposure Exposure => GH_Exposure.primary;
  protected override Drawing.Bitmap Icon => Icons.Load("project-24.png");

  protected override void RegisterInputParams(GH_InputParamManager p)
    {
    p.AddTextParameter("Name", "Name", $"The project to render into, as Studio names it (any case). If you have none of that name yet, click Create project to make it (up to {PrilalorApi.MaxProjectName} characters).", GH_ParamAccess.item);
    p.AddBooleanParameter("Create", "Create", $"The Create project button on the component does this; wire a Button here to press it from the definition. A press makes the project named in Name when there is none yet (free, {PrilalorApi.MaxProjectsCreatedPerDay} a day); with one, it refreshes it.", GH_ParamAccess.item, false);
    p.AddTextParameter("Project id", "Project id", "Optional: pin one exact project — its id, or its Studio link. Name is then not used.", GH_ParamAccess.item);
    for (var i = 0; i < 3; i++) p[i].Optional = true;
    }

  protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
    p.AddTextParameter("Project id", "Project id", "The project's id on prilalor.", GH_ParamAccess.item);
    p.AddTextParameter("Name", "Name", "The project's name in Studio.", GH_ParamAccess.item);
    p.AddTextParameter("Link", "Link", "The project in prilalor Studio, with every render in it.", GH_ParamAccess.item);
    p.AddParameter(new PrilalorResultParam(), "Renders", "Renders", $"The project's newest finished renders (up to {PrilalorApi.MaxProjectRenders}), newest first, each saved on this computer. Free.", GH_ParamAccess.list);
    p.AddIntegerParameter("Count", "Count", "How many renders the project holds.", GH_ParamAccess.item);
    p.AddTextParameter("Status", "Status", "Where this definition's renders go, or why not.", GH_ParamAccess.item);
    }

  protected override void SolveInstance(IGH_DataAccess da)
    {
    string? name = null, pinned = null;
    var press = false;
    da.GetData(0, ref name);
    da.GetData(1, ref press);
    da.GetData(2, ref pinned);
    press = _create.Update(press, DateTime.UtcNow, out var recheck);
    // The trigger reports when a press has not settled yet; a solution is scheduled just past the settle
    // window (plus 50 ms) so the released state is solved, not left on the pressed one.
    if (recheck) OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50, _ => ExpireSolution(false));

    // Taken before deciding whether to fetch, so a reply that just finished sets _key and the
    // checks below compare against it instead of starting the same look-up again.
    TakeFinished();

    var key = ProjectLookup.Key(name, pinned);
    var problem = InputProblem(name, pinned);
    var signedIn = Services.Store.Load().SignedIn;
    if (problem == null && key != null && signedIn)
      {
      // Create is only asked for by name; a pinned id names one exact project, so a press with it
      // only refreshes.
      if (press)
        Fetch(key, name, pinned, ProjectLookup.PinnedId(pinned) == null); // a press asks again whether anything else changed or not
      else if (key != _key && key != _asked) Fetch(key, name, pinned, false);
      else if (key == _key && (!_refreshed || _stale) && !_work.Busy) Fetch(key, name, pinned, false);
      }
    else if (press && problem == null && key != null) _problem = NextStep.SignIn; // asked without a session: say how

    // The kept project is shown only while it answers the current input, so editing Name hides the
    // old answer at once instead of reporting it for the new one.
    var mine = key != null && key == _key && problem == null ? _project : null;
    Claim(mine);
    Report(da, key, name, pinned, problem, mine, signedIn);
    }

  /// <summary>Why the inputs are unusable, or null: a pinned id that is not a project's, or a new
  /// project name longer than 120 characters.</summary>
  static string? InputProblem(string? name, string? pinned)
    {
    // Checked before the name length, so a pinned id that does not parse is reported even when
    // Name is also too long.
    if (!string.IsNullOrWhiteSpace(pinned) && ProjectLookup.PinnedId(pinned) == null)
      return "Project id is not a Studio project's id. Copy it from a Project id output, or paste the project's Studio link.";
    if (string.IsNullOrWhiteSpace(pinned) && name is string n && n.Trim().Length > PrilalorApi.MaxProjectName)
      return $"A project name is at most {PrilalorApi.MaxProjectName} characters.";
    return null;
    }

  void Fetch(string key, string? name, string? pinned, bool create)
    {
    // All flags are set before starting, so the next solution sees the request as sent and does
    // not start it again.
    _asked = key;
    _refreshed = true;
    _stale = false;
    _creating = create;
    _problem = null;
    _note = null;
    _work.Start(this, ct => FetchAsync(key, name, pinned, create, ct));
    }

  /// <summary>Resolve the name or look the pinned id up, creating the project when asked to, and
  /// gather its finished renders on this computer.</summary>
  static async Task<Fetched> FetchAsync(string key, string? name, string? pinned, bool create, CancellationToken ct)
    {
    var answer = await ProjectLookup.ResolveAsync(Services.Api, name, pinned, create, ct).ConfigureAwait(false);
    // With no answer there is nothing to gather, so no second call is made.
    IReadOnlyList<RenderOutcome> results = answer == null
      ? []
      : await ProjectLookup.ResultsAsync(Services.Api, Services.Cache, answer.Renders, answer.Project.Link, ct).ConfigureAwait(false);
    return new Fetched(key, answer, results);
    }

  void TakeFinished()
    {
    if (!_work.TryTake(out var f, out var error)) return;

    // A null reply without an error is left silent; the earlier answer stays on display either
    // way.
    if (error != null || f == null)
      {
      // Keep what was shown: a failed look-up is not a project being gone.
      _problem = error == null ? null : RenderJob.Explain(error, "Click Create project to try again");
      return;
      }

    // Recorded even when nothing was found, so the status can tell that "missing" is the reply for
    // this input.
    _key = f.Key;
    if (f.Answer is not { } answer)
      {
      // Nothing to show, but not as a failure of any kind.
      _project = null;
      _missing = true;
      _results = [];
      _count = 0;
      return;
      }

    _missing = false;
    _project = new(answer.Project.ProjectId, answer.Project.Name, answer.Project.Link);
    _results = [.. f.Results];
    _count = answer.Count;
    if (answer.Created) _note = $"Created \"{answer.Project.Name}\" in Studio. ";
    }

  /// <summary>Tell the shared project board which project this component's definition asks renders
  /// to go to, null when it is none. When the board reports that this changed what it says, every
  /// other project component is re-run too.</summary>
  void Claim(DefinitionProject? project)
    {
    var root = DefinitionProjects.Root(OnPingDocument());
    if (root == null) return;
    // Only a change on the board re-runs the others, which keeps the components from re-running
    // each other without end.
    if (ProjectBoard.Shared.Set(root, InstanceGuid, project)) Others(root);
    }

  /// <summary>Re-run every other project component in the definition, so whichever the board now
  /// decides acts on its answer without waiting for its own inputs to change again.</summary>
  void Others(GH_Document root) => root.ScheduleSolution(1, doc =>
    {
    foreach (var peer in doc.Objects.OfType<ProjectComponent>())
      if (!ReferenceEquals(peer, this)) peer.ExpireSolution(false);
    });

  void Report(IGH_DataAccess da, string? key, string? name, string? pinned, string? problem, DefinitionProject? mine, bool signedIn)
    {
    var winner = DefinitionProjects.Winner(OnPingDocument());
    // Having an answer is not enough: only the component the board picks sends renders to its
    // project.
    var won = mine != null && winner?.Item1 == InstanceGuid;
    // An input problem takes precedence over the last fetch's problem.
    problem ??= _problem;

    string status;
    if (_work.Busy) status = _creating ? "Looking for the project on prilalor, and creating it if there is none…" : "Opening the project on prilalor…";
    else if (problem != null) status = problem;
    else if (key == null) status = "Give a Name: the Studio project this definition's renders go to. Click Create project to make it if you have none of that name.";
    else if (mine != null && won) status = _note + $"Renders in this definition go to {mine.Name}.";
    else if (mine != null) status = $"Another prilalor Project in this definition sets the project: renders go to {winner?.Item2.Name ?? "it"}.";
    else if (!signedIn) status = NextStep.SignIn;
    else if (_missing && key == _key) status = $"No project called \"{name?.Trim()}\" on your prilalor account yet. Click Create project to make it (free, {PrilalorApi.MaxProjectsCreatedPerDay} a day).";
    else status = "Opening the project on prilalor…";

    // Why nothing goes there is a problem, shown on the component; the ordinary in-between reads
    // are the status. A component whose answer is shown but whose definition sends renders
    // somewhere else still shows it (the status above says so), and a notice, not an error: there
    // is nothing left for this component to fix.
    if (!_work.Busy && problem != null) Messages.Problem(this, problem);
    else if (mine != null && !won) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, status);
    else if (!_work.Busy && _missing && key == _key && mine == null)
      AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, status); // a ready missing project is not a failure of any kind

    // Only said when the pinned project's name differs from Name; a matching Name is not ignored
    // in any visible way.
    if (!string.IsNullOrWhiteSpace(pinned) && !string.IsNullOrWhiteSpace(name) && mine != null && !PrilalorApi.SameName(mine.Name, name))
      AddRuntimeMessage(GH_RuntimeMessageLevel.Blank, "Project id is set, so Name is not used.");

    Message = _work.Busy ? "Opening…" : mine?.Name ?? "";
    da.SetData(0, mine?.ProjectId);
    da.SetData(1, mine?.Name);
    da.SetData(2, mine?.Link);
    da.SetDataList(3, mine != null ? _results.Select(r => new PrilalorResultGoo(r)) : Enumerable.Empty<PrilalorResultGoo>());
    // Null rather than zero without a project, so a downstream reader can tell "no project" from
    // "empty project".
    da.SetData(4, mine == null ? null : _count);
    da.SetData(5, status);
    }

  // A render finishing anywhere may add to this project and nothing pushes that here, so ask again
  // a couple of seconds later. ScheduleSolution schedules a solution instead of rewinding this one.
  void OnRender(object? sender, RenderEvent e)
    {
    // Only a finished render can change what this shows, and only once a project is known.
    if (e.Kind != RenderEventKind.Finished || _project == null) return;
    RhinoApp.InvokeOnUiThread(() =>
      {
      // Set on the UI thread, where SolveInstance reads it, so the flag and the scheduled solution
      // arrive together.
      _stale = true;
      OnPingDocument()?.ScheduleSolution(2000, _ => ExpireSolution(false));
      });
    }

  // The store is the sign-in state; when it changes, ask again rather than keep a stale look-up.
  void OnSessionChanged(object? sender, EventArgs e) => RhinoApp.InvokeOnUiThread(() =>
    {
    // Cleared so the same input counts as not yet asked and is fetched again under the new
    // session.
    _asked = null;
    _refreshed = false;
    _problem = null;
    ExpireSolution(true);
    });

  /// <summary>Listens again whenever the component is added to a document, without subscribing twice.</summary>
  public override void AddedToDocument(GH_Document document)
    {
    // Removing first makes the add idempotent: the constructor already subscribed, and a document
    // can add the component again after removing it.
    Services.SessionChanged -= OnSessionChanged;
    Services.SessionChanged += OnSessionChanged;
    Services.Events.Raised -= OnRender;
    Services.Events.Raised += OnRender;
    base.AddedToDocument(document);
    }

  /// <summary>Leaves whatever it was listening to when the definition stops being open here: the
  /// session changing, prilalor's one event stream. A busy fetch is abandoned too, and this component's
  /// project claim is withdrawn, re-running the other project components when that changes anything.</summary>
  public override void RemovedFromDocument(GH_Document document)
    {
    Services.SessionChanged -= OnSessionChanged;
    Services.Events.Raised -= OnRender;
    // A reply arriving after removal would otherwise update a component no longer on the canvas.
    _work.Cancel();
    var root = DefinitionProjects.Root(document);
    // The claim is cleared against the document being left, since OnPingDocument may no longer
    // give it.
    if (root != null && ProjectBoard.Shared.Set(root, InstanceGuid, null)) Others(root);
    base.RemovedFromDocument(document);
    }

  public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
    // Only an answer together with the input it was for.
    if (_project is { } project && _key is { } key)
      {
      writer.SetString("prilalor.project.id", project.ProjectId);
      writer.SetString("prilalor.project.name", project.Name);
      // An empty string stands for no link; Read turns it back into null.
      writer.SetString("prilalor.project.link", project.Link ?? "");
      writer.SetString("prilalor.project.for", key);
      writer.SetInt32("prilalor.project.count", _count);
      // The count is written first so Read knows how many indexed pairs to expect.
      writer.SetInt32("prilalor.project.renders", _results.Count);
      for (var i = 0; i < _results.Count; i++)
        {
        writer.SetString("prilalor.project.render", i, _results[i].RenderId);
        writer.SetString("prilalor.project.file", i, _results[i].Path);
        }
      }
    return base.Write(writer);
    }

  public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
    if (reader.ItemExists("prilalor.project.id") && reader.ItemExists("prilalor.project.for"))
      {
      var link = reader.ItemExists("prilalor.project.link") ? reader.GetString("prilalor.project.link") : "";
      _project = new(reader.GetString("prilalor.project.id"), reader.GetString("prilalor.project.name"), string.IsNullOrEmpty(link) ? null : link);
      _key = reader.GetString("prilalor.project.for");
      // Older files without these items read as zero rather than failing.
      _count = reader.ItemExists("prilalor.project.count") ? reader.GetInt32("prilalor.project.count") : 0;
      var saved = reader.ItemExists("prilalor.project.renders") ? reader.GetInt32("prilalor.project.renders") : 0;
      _results = [];
      for (var i = 0; i < saved; i++)
        {
        // A missing or moved file is skipped rather than failing the load.
        if (reader.ItemExists("prilalor.project.render", i) && reader.ItemExists("prilalor.project.file", i))
          {
          var path = reader.GetString("prilalor.project.file", i);
          // Only files still on this computer are kept; the same path fills both path fields, and
          // the last value is 0.
          if (System.IO.File.Exists(path)) _results.Add(new(reader.GetString("prilalor.project.render", i), path, path, _project.Link, 0));
          }
        }
      }
    return base.Read(reader);
    }

  protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
    base.AppendAdditionalComponentMenuItems(menu);
    // Greyed out, not hidden, when there is no link to open.
    Menu_AppendItem(menu, "Open in prilalor", OnOpen, _project?.Link != null);
    }

  void OnOpen(object? sender, EventArgs e)
    {
    if (_project?.Link is not { } link) return;
    try { Desktop.Open(link); }
    catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
      { AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Could not open {link}: {error.Message}"); }
    }

  /// <summary>Until there is a project (or while fetching one, or signed out) the account's own step
  /// with Create project; once ready, opening the project in Studio.</summary>
  IReadOnlyList<CanvasAction> ICanvasActions.CanvasActions =>
    _project == null || _work.Busy || !CanvasClick.SignedIn
      ? CanvasClick.Account("create projects", _work.Busy, "Opening…", "Create project")
      : [CanvasAction.Secondary("Open in Studio")];

  /// <summary>With a project ready and signed in, opens it; otherwise presses Create.</summary>
  void ICanvasActions.ClickAction(int index)
    {
    // Signed-in state is checked again at click time, as it may have changed since the actions
    // were drawn.
    if (_project is { } project && !_work.Busy && CanvasClick.SignedIn)
      {
      CanvasDraw.Open(project.Link);
      return;
      }
    // A press through the same trigger as the Create input, so a canvas click and a wired button
    // settle the same way.
    CanvasClick.Press(this, _create, true);
    }

  /// <summary>One reply to a fetch: which input it was for, plus whatever Studio said.</summary>
  sealed record Fetched(string Key, ProjectAnswer? Answer, IReadOnlyList<RenderOutcome> Results);
  }
