/*
 * Lists renders from the signed-in catalogue as Grasshopper output lists and canvas frames,
 * fetching them in the background so solutions never wait on the network. Each solution reads the
 * nine inputs, and Read validates them into a LibraryQuery. Decide then compares the query's key
 * with the last listed and pending keys, so a Refresh press lists at once while a filter change
 * must stay unchanged for the settle window. Start launches the listing job; a later solution's
 * TakeFinishedWork collects it into _entries and launches a second job that fills in thumbnails. A
 * sign-in change clears the keys and re-solves.
 */
using System.Drawing;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Mcp;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;

namespace Prilalor.Grasshopper.Components;

/// <summary>Lists your renders and the community feed, with their thumbnails. Free: the signed-in catalogue is yours.</summary>
public sealed class LibraryComponent : GH_Component, ICanvasActions
{
  // 600 ms: the window the first solution looks through for what the definition will settle on.
  private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(600);

  public LibraryComponent() : base("prilalor Library", "Library",
    "Your prilalor renders, or the community's, with their thumbnails. Free. Wire a Result into prilalor Render's Source to render from it (a community render is remixed).",
    "prilalor", " Library")
  {
    // The event is static, so its delegate keeps this instance reachable until RemovedFromDocument
    // unsubscribes it.
    Prilalor.Core.Services.SessionChanged += OnSessionChanged;
  }

  /// <summary>
  /// Saved definitions find the component by this id, so it must not change.
  /// </summary>
  public override Guid ComponentGuid => new("03790324-375a-486e-b4c5-97310e0a1601");
  protected override Bitmap? Icon => Icons.Load("library-24.png");
  public override GH_Exposure Exposure => GH_Exposure.primary;

  /// <summary>The spaces for what the session last listed: kept from the last solution until a new listing lands, so the frames do not blank out.</summary>
  private List<LibraryEntry> _entries = new();
  /// <summary>
  /// Key of the query most recently started; an equal key on a later solution lists nothing new.
  /// </summary>
  private string? _listedKey;
  /// <summary>
  /// A key seen but not yet listed, and when it was first seen; together they time the settle
  /// window.
  /// </summary>
  private string? _pendingKey;
  private DateTime _pendingSince;
  private readonly RunTrigger _refresh = new();
  private readonly BackgroundWork<IReadOnlyList<LibraryEntry>> _list = new();
  private readonly BackgroundWork<IReadOnlyList<LibraryEntry>> _fill = new();
  private string? _problem;
  /// <summary>
  /// Sign-in state from the last solution, so OnSessionChanged can ignore events that do not flip
  /// it.
  /// </summary>
  private bool _wasSignedIn;

  public override void CreateAttributes() => m_attributes = new LibraryAttributes(this);

  IReadOnlyList<Prilalor.Core.Display.CanvasAction> ICanvasActions.CanvasActions =>
    CanvasClick.Account("see your renders", _list.Busy, "Listing…", "Refresh");

  void ICanvasActions.ClickAction(int index) => CanvasClick.Press(this, _refresh);

  /// <summary>What the frames show: thumbnails where one is ready, full images where not; the ones opened are always full, so a remix gets the sharp source.</summary>
  internal IReadOnlyList<string> ThumbnailPaths =>
    _entries.Select(e => e.Thumb ?? e.Full).ToList();

  internal IReadOnlyList<string> OpenPaths => _entries.Select(e => e.Path).ToList();

  internal string? Stage => _list.Busy ? "Loading…" : null;

  /// <summary>
  /// The order of checks matters: signed out wins over busy, then a failed listing, and a set
  /// _listedKey means a listing finished with no rows.
  /// </summary>
  internal string EmptyText => !Prilalor.Core.Services.Store.Load().SignedIn
    ? "Sign in to see your renders"
    : _list.Busy ? "Loading…"
    : _problem is not null ? "Could not list"
    : _listedKey is not null ? "No renders match"
    : "Nothing listed yet";

  protected override void RegisterInputParams(GH_InputParamManager p)
  {
    p.AddTextParameter("Scope", "Scope", "mine (your renders) or community (published renders to remix).",
      GH_ParamAccess.item, "mine");
    p.AddTextParameter("Sort", "Sort", "latest or trending (trending is for the community).",
      GH_ParamAccess.item, "latest");
    p.AddTextParameter("Mode", "Mode", "Optional: only this kind of render — " + string.Join(", ", LibraryQuery.Modes) + ".",
      GH_ParamAccess.item);
    p.AddTextParameter("Media", "Media", "Optional: image or video (your renders only).", GH_ParamAccess.item);
    p.AddBooleanParameter("Favorites", "Favorites", "Only your favorites (your renders only).",
      GH_ParamAccess.item, false);
    p.AddTextParameter("Search", "Search", "Optional: words to find in the prompt (your renders only, up to 200 characters).",
      GH_ParamAccess.item);
    p.AddTextParameter("Project", "Project", "Optional: only renders in this Studio project (its id; your renders only).",
      GH_ParamAccess.item);
    p.AddIntegerParameter("Count", "Count", "How many to list, 1–20.", GH_ParamAccess.item, 12);
    p.AddBooleanParameter("Refresh", "Refresh", "The Refresh button on the component does this; wire a Button here to press it from the definition. Each press lists again. Changing a filter lists by itself.",
      GH_ParamAccess.item, false);
    // All nine inputs are optional; the bound must match the number registered above.
    for (var i = 0; i < 9; i++) p[i].Optional = true;
  }

  protected override void RegisterOutputParams(GH_OutputParamManager p)
  {
    p.AddParameter(new PrilalorResultParam(), "Results", "Results",
      "The renders, newest (or trending) first: id, file on this computer and link. Wire into prilalor Render's Source, prilalor Viewer or prilalor Favorite.",
      GH_ParamAccess.list);
    p.AddTextParameter("Prompts", "Prompts", "Each render's prompt (a community render's: the prompt its remix takes).", GH_ParamAccess.list);
    p.AddTextParameter("Links", "Links", "Each render on prilalor.ai (filled in for the first few as they load; a community render links to the feed).", GH_ParamAccess.list);
    p.AddTimeParameter("Created", "Created", "When each of your renders was made (empty for a community render).", GH_ParamAccess.list);
  }

  protected override void SolveInstance(IGH_DataAccess da)
  {
    string? scope = null, sort = null, mode = null, media = null, words = null, project = null;
    bool favourites = false;
    var count = 12;
    var refresh = false;
    // Return values are ignored: an input without data leaves its local at the value set above,
    // and Read treats a null text as the default.
    _ = da.GetData(0, ref scope);
    _ = da.GetData(1, ref sort);
    _ = da.GetData(2, ref mode);
    _ = da.GetData(3, ref media);
    _ = da.GetData(4, ref favourites);
    _ = da.GetData(5, ref words);
    _ = da.GetData(6, ref project);
    _ = da.GetData(7, ref count);
    _ = da.GetData(8, ref refresh);

    var now = DateTime.UtcNow;
    // When the trigger asks for a recheck, another solution is scheduled after its own settle
    // span.
    var fire = _refresh.Update(refresh, now, out var recheck);
    if (recheck) Schedule(RunTrigger.Settle);

    // Finished work is collected before Decide, so a listing that has arrived is applied before a
    // new one can start in this solution.
    TakeFinishedWork();
    var query = Read(scope, sort, mode, media, favourites, words, project, count, out var problem);
    var signedIn = Prilalor.Core.Services.Store.Load().SignedIn;
    _wasSignedIn = signedIn;
    // Signing out drops the rows, so the previous account's renders do not stay on the outputs.
    if (!signedIn && _entries.Count > 0) _entries = new List<LibraryEntry>();
    if (query is not null && signedIn) Decide(query, fire, now);
    if (query is not null)
      foreach (var name in query.Ignored())
        AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, name + " is not used for this listing.");
    if (problem is not null)
      AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, problem);
    else if (_problem is not null) Messages.Problem(this, _problem);
    if (!signedIn)
      AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, NextStep.SignIn);
    // A Count outside the range is reported with the clamped value, which is the same value Read
    // passes into the query.
    if (count != PrilalorApi.ClampLimit(count))
      AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
        "prilalor lists 1–20 at a time; " + PrilalorApi.ClampLimit(count) + " it is.");
    Message = _list.Busy ? "Listing…" : _fill.Busy ? "Loading…" : "free";

    // A render with no local file gets an empty path rather than null.
    da.SetDataList(0, _entries.Select(e => new PrilalorResultGoo(
      new RenderOutcome(e.Item.RenderId, e.Path ?? "", e.Path ?? "", e.Link, 0))));
    da.SetDataList(1, _entries.Select(e => e.Item.Prompt ?? e.Item.Title));
    da.SetDataList(2, _entries.Select(e => e.Link));
    // A missing creation time yields a null item, so this list stays index-aligned with Results.
    da.SetDataList(3, _entries.Select(e => e.Item.CreatedAt is { } when ? new GH_Time(when.LocalDateTime) : null));
  }

  /// <summary>Fires the listing when the Refresh button is pressed; otherwise waits for the definition to settle on new filters.</summary>
  private void Decide(LibraryQuery query, bool fire, DateTime now)
  {
    // Trace: filters change to key K at t=0, so K becomes pending and a solution is scheduled 600
    // ms later. At t=300 the same K has waited 300 ms, so another solution is scheduled 300 ms on.
    // At t=650 it has waited 650 ms, so Start runs. A different key at t=400 restarts the wait.
    var listKey = query.Key;
    if (fire)
    {
      // Refresh relists even when the key equals the one already listed.
      Start(query, listKey);
      return;
    }
    if (listKey == _listedKey) return; // nothing new: keep the rows we have
    if (listKey != _pendingKey)
    {
      _pendingKey = listKey; // a new target: it must stay put before we go and list it
      _pendingSince = now;
      Schedule(Settle);
      return;
    }
    var waited = now - _pendingSince;
    if (waited >= Settle) Start(query, listKey);
    else Schedule(Settle - waited);
  }

  private void Start(LibraryQuery query, string key)
  {
    // The key is recorded before the job finishes, so solutions while it runs see an equal key and
    // do not start it again.
    _listedKey = key;
    _pendingKey = null;
    _problem = null;
    // A thumbnail fill still running belongs to the old rows and is dropped.
    _fill.Cancel();
    _list.Start(this, ct => LibraryFetch.ListAsync(Prilalor.Core.Services.Api, Prilalor.Core.Services.Cache, query, ct));
  }

  /// <summary>Takes the listing's outcome, then fills the thumbnail paths of whatever lacks one (a few at a time), as a second job so the browser shows its frames from the first result.</summary>
  private void TakeFinishedWork()
  {
    if (_list.TryTake(out var arrived, out var listProblem))
    {
      // On failure _entries is left untouched, so the previous rows remain on the outputs.
      if (listProblem is not null) _problem = RenderJob.Explain(listProblem, "Click Refresh to list again"); // the last rows stay on screen
      else if (arrived is not null)
      {
        _entries = arrived.ToList();
        if (_entries.Count > 0)
        {
          // The lambda captures this list instance, so the fill works on the rows as they arrived
          // even if _entries is replaced later.
          var snapshot = _entries;
          _fill.Start(this, ct => LibraryFetch.FillAsync(Prilalor.Core.Services.Api, Prilalor.Core.Services.Cache, snapshot, ct));
        }
      }
    }

    // A fill result is accepted only when it has the same render ids in the same order as the
    // current rows. If a newer listing replaced them while the fill ran, the stale result is
    // discarded.
    if (_fill.TryTake(out var filled, out _)
        && filled is not null && filled.Count == _entries.Count
        && filled.Select(e => e.Item.RenderId).SequenceEqual(_entries.Select(e => e.Item.RenderId)))
      _entries = filled.ToList(); // only if the list has not moved on since
  }

  /// <summary>Turns the inputs into the catalogue's vocabulary, or a word on the tooltip and nothing is listed. Blank inputs take the component's defaults.</summary>
  private static LibraryQuery? Read(string? scope, string? sort, string? mode, string? media, bool favourites, string? words, string? project, int count, out string? problem)
  {
    problem = null;
    var normalizedScope = (scope ?? "").Trim().ToLowerInvariant();
    var normalizedSort = (sort ?? "").Trim().ToLowerInvariant();
    var normalizedMode = LibraryQuery.NormalizeMode(mode, out var modeOk);
    var normalizedMedia = LibraryQuery.NormalizeMedia(media, out var mediaOk);
    var normalizedProject = LibraryQuery.NormalizeProject(project, out var projectOk);
    // Checks run in order, and only the first bad input is reported.
    if (normalizedScope is not ("" or "mine" or "community")) problem = "Scope \"" + scope + "\" is not mine or community.";
    else if (normalizedSort is not ("" or "latest" or "trending")) problem = "Sort \"" + sort + "\" is not latest or trending.";
    else if (!modeOk) problem = "Mode \"" + mode + "\" is not one of: " + string.Join(", ", LibraryQuery.Modes) + ".";
    else if (!mediaOk) problem = "Media \"" + media + "\" is not image or video.";
    else if (!projectOk) problem = "Project \"" + project + "\" is not a Studio project id.";
    if (problem is not null) return null;
    return new LibraryQuery(normalizedScope == "community", normalizedSort == "trending",
      PrilalorApi.ClampLimit(count), normalizedMode, normalizedMedia, favourites, words, normalizedProject);
  }

  private void Schedule(TimeSpan after)
  {
    var document = OnPingDocument();
    if (document is null) return; // a component with no document to answer could never check on itself
    // Rounding up and adding 50 ms makes the next solution land after the window has passed. For
    // example, 300.2 ms becomes 351 ms. The callback only expires the component, because the
    // scheduled solution then recomputes it.
    document.ScheduleSolution(
      (int)Math.Ceiling(after.TotalMilliseconds) + 50,
      _ => ExpireSolution(false));
  }

  private void OnSessionChanged(object sender, EventArgs e)
  {
    // The event may come from any thread, so the check and the expiry run on the UI thread.
    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
    {
      if (Prilalor.Core.Services.Store.Load().SignedIn == _wasSignedIn) return; // a key reloading is not a session change
      // Clearing both keys makes the current query count as new, so it lists again after the
      // settle window.
      _listedKey = null;
      _pendingKey = null;
      _problem = null;
      // Passing true starts a solution now instead of waiting for other input.
      ExpireSolution(true);
    }));
  }

  protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
  {
    base.AppendAdditionalComponentMenuItems(menu);
    InputLists.AppendMenu(this, menu);
  }

  public override void RemovedFromDocument(GH_Document document)
  {
    // Both background jobs are cancelled along with the unsubscription, so nothing keeps running
    // after the component leaves the document.
    Prilalor.Core.Services.SessionChanged -= OnSessionChanged;
    _list.Cancel();
    _fill.Cancel();
    base.RemovedFromDocument(document);
  }
}
