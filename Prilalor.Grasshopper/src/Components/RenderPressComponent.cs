using System.Windows.Forms;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;
using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Prilalor.Core.Capture;

namespace Prilalor.Grasshopper.Components;

public abstract class RenderPressComponent : GH_Component, ICanvasActions
{
    private Price? _knownPrice;
    private readonly RunTrigger _run = new RunTrigger();
    private readonly BackgroundWork<Price> _price = new BackgroundWork<Price>();
    private readonly BackgroundWork<PressResult> _press = new BackgroundWork<PressResult>();
    private string _priceKey = "";
    private string? _lastInputs;
    private string? _problem;
    private string? _priceProblem;
    private PressProgress? _progress;
    private List<RenderOutcome?> _results = [];
    private bool _asking;
    private readonly RememberedKeys _mayRun = RememberedKeys.Listening(new RememberedKeys());
    private (string Identity, PressKeys Keys)? _sent;

    // the finished photo, shown on the component's face; see ResultsAttributes
    internal IReadOnlyList<string> ThumbnailPaths { get; private set; } = Array.Empty<string>();
    internal bool ThumbnailStale { get; private set; }
    internal string? ThumbnailStage { get; private set; }

    private readonly object _pendingGate = new object();
    private List<PendingWork> _pending = new List<PendingWork>();
    private List<string> _pendingNames = new List<string>();
    private const string Prefix = "prilalor.press.";
    // the folder pending work writes into is written down too,
    // so finishing it after the file reloads saves to the same place.
    private string? _pendingFolder;
    private string? _runningInputs;
    private bool _pickedUp;
    private IReadOnlyList<CanvasAction> _canvasActions = [CanvasAction.Secondary("Render")];

    protected RenderPressComponent(string name, string nickname, string description)
        : this(name, nickname, description, "     Render") { }

    protected RenderPressComponent(string name, string nickname, string description, string subcategory)
        : base(name, nickname, description, "prilalor", subcategory)
    {
        // the account changed: put back what this component does not legitimately know.
        Services.SessionChanged += OnSessionChanged;
    }

    /// <summary>What each kind of component reads from its inputs.</summary>
    internal abstract PressInputs Gather(IGH_DataAccess da);

    /// <summary>The input list (index 0). Wiring a source here overrides the View and
    /// Width inputs below, which exist so the component can capture the
    /// active view when nothing is wired.</summary>
    protected static void SourceInput(GH_InputParamManager p, string description)
    {
        p.AddGenericParameter("Source", "Source", description, GH_ParamAccess.list);
    }

    /// <summary>The two inputs behind capturing the active view when no source is wired.</summary>
    protected static void ViewAndWidthInputs(GH_InputParamManager p)
    {
        p.AddTextParameter("View", "View",
            "When Source is empty: a view (\"Perspective\") or a named view to capture. Empty: the active view.",
            GH_ParamAccess.item);
        p.AddIntegerParameter("Width", "Width",
            "When Source is empty: the captured width in pixels (512–4096). The height follows the view.",
            GH_ParamAccess.item, CaptureSize.DefaultWidth);
    }

    /// <summary>
    /// The Run input: a Button wired here does what the component's own button does.
    /// A plain value (`True` once) is read as asking for one press too, since it is
    /// an input like any other.
    /// </summary>
    protected static void RunInput(GH_InputParamManager p)
    {
        p.AddBooleanParameter("Run", "Run",
            "The Render button on the component does this; wire a Button here to press it from the definition. Each press renders once and spends the price shown; a big press asks first.",
            GH_ParamAccess.item, false);
    }

    protected sealed override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddParameter(new PrilalorResultParam(), "Results", "Results",
            "The finished renders, in source order: file, link, id and credits. " +
            "Wire into prilalor Viewer or Bake Picture.", GH_ParamAccess.list);
        p.AddTextParameter("Images", "Images",
            "The finished renders' files, saved next to this definition, in source order.",
            GH_ParamAccess.list);
        p.AddTextParameter("Links", "Links", "The renders on prilalor.ai, saved in your library.", GH_ParamAccess.list);
        p.AddIntegerParameter("Price", "Credits", "Credits this press costs in all: the price of one render × the renders.", GH_ParamAccess.item);
        p.AddTextParameter("Status", "Status", "What the component is doing, or why it stopped.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var inputs = Gather(da);

        // The trigger turns a Run value or a canvas click into at most one press; recheck
        // means a rise of Run is held until the settle window passes.
        bool fired = _run.Update(inputs.Run, DateTime.UtcNow, out var recheck);
        if (recheck)
        {
            // a rise of Run still settling: solve once more when the window passes
            OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50,
                _ => ExpireSolution(false));
        }

        // Finished price and press answers are applied first so the rest of this solve reports
        // them.
        TakeFinishedWork();

        var signedIn = Services.Store.Load().SignedIn;
        // Pending work is resumed only once signed in; PickUpSaved itself runs at most once per
        // component.
        if (signedIn) PickUpSaved();

        var sources = PressSources.Read(inputs.Sources, out var problem);
        // a source is wired but nothing came through yet: say it is waiting.
        if (sources.Count == 0 && problem is null && Params.Input[0].SourceCount > 0)
            problem = Messages.Waiting(Params.Input[0], "image",
                inputs.Work?.CapturesView == false || inputs.Locked ? null : "or disconnect it to render the View");
        var inputProblem = inputs.Problem ?? problem;

        var work = inputProblem is null ? inputs.Work : null;
        if (work is not null && signedIn)
            RefreshPrice(work);

        // At least one render: with nothing wired the captured view is the single source, e.g. 0
        // sources gives 1 and 3 sources give 3.
        var total = Math.Max(1, sources.Count);
        var plan = work is null || _knownPrice is null
            ? null
            : work.Plan(total, _knownPrice.Credits);
        // With no source and a work that captures the view, the check runs against a placeholder,
        // since the capture only happens at press time.
        var workProblem = work?.Check(sources.Count > 0 || work.CapturesView == false
            ? sources : PressSources.ViewPlaceholder);
        inputProblem ??= workProblem;

        // A fired trigger is dropped, not kept, when there is a problem; the Status output says
        // why.
        if (fired && work is not null && workProblem is null)
            Press(sources, inputs, work, plan, signedIn);

        var keys = work?.InputsHash(PressSources.Keys(sources, inputs.View, inputs.Width));
        Report(da, signedIn, inputProblem, plan, keys, inputs.Locked);
        ShowAction(plan, signedIn, inputProblem, inputs.Locked);
    }

    /// <summary>The word on this component's button.</summary>
    private protected virtual string DefaultVerb => "Render";

    /// <summary>One button only: the word this component presses with.</summary>
    private void ShowAction(PressPlan? plan, bool signedIn, string? inputProblem, bool locked)
    {
        string? note = null;
        if (Working)
        {
            note = RenderPress.Label(_progress ?? new PressProgress(Stage.Queued, 0, plan?.Renders ?? 1));
        }
        else if (!signedIn && CanvasSignIn.Busy) note = "Signing in…";

        _canvasActions = [CanvasActionText.Press(DefaultVerb, plan, signedIn, note, inputProblem is not null, locked)];
    }

    private protected bool CanvasClickPending => _run.ClickPending;

    IReadOnlyList<CanvasAction> ICanvasActions.CanvasActions => _canvasActions;

    void ICanvasActions.ClickAction(int index)
    {
        if (!Services.Store.Load().SignedIn) CanvasSignIn.Start();
        else _run.Click();
        ExpireSolution(true);
    }

    // the component draws its renders and its button; see ResultsAttributes
    public override void CreateAttributes()
    {
        m_attributes = new ResultsAttributes(this);
    }

    // The lists are read by the canvas draw, so only names and flags are handed over.
    private void ShowOnCanvas(IReadOnlyList<string?> paths, bool stale, string? stage)
    {
        ThumbnailPaths = paths;
        ThumbnailStale = stale;
        ThumbnailStage = stage;
    }

    /// <summary>
    /// The finished renders, in source order; an entry is null where no render was kept.
    /// </summary>
    internal IReadOnlyList<RenderOutcome?> Results => _results;

    /// <summary>
    /// Takes over the last answer of another component, and the render it was still
    /// running, to be picked up the same way as a saved one.
    /// </summary>
    internal void CarryOver(RenderOutcome? last, string? pendingRenderId, string? viewName, string? folder)
    {
        // Only one outcome carries over, and the cleared inputs key keeps it from being reported
        // as stale.
        _results = last is null ? [] : [last];
        _lastInputs = null;
        if (pendingRenderId is null) return;
        lock (_pendingGate)
        {
            // One render under that id, resumed by PickUpSaved the same way as a saved one.
            _pending = [new PendingWork("render", pendingRenderId, 1)];
            _pendingNames = [viewName ?? "view"];
            _pendingFolder = folder;
        }
    }

    /// <summary>Whether any press is running, for the draw loop and the trigger text.</summary>
    internal bool Working => _press.Busy || _asking;

    /// <summary>The button's word, for the trigger text beside it.</summary>
    internal string ButtonVerb => DefaultVerb;

    #region persistence
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // Null entries are written as empty strings and read back as null, keeping each result at
        // its source index.
        writer.SetInt32(Prefix + "count", _results.Count);
        for (var i = 0; i < _results.Count; i++)
        {
            var o = _results[i];
            writer.SetString(Prefix + "id", i, o?.RenderId ?? "");
            writer.SetString(Prefix + "path", i, o?.Path ?? "");
            writer.SetString(Prefix + "cache", i, o?.CachePath ?? "");
            writer.SetString(Prefix + "link", i, o?.Link ?? "");
            writer.SetInt32(Prefix + "credits", i, o?.Credits ?? 0);
        }
        writer.SetString(Prefix + "inputs", _lastInputs ?? "");
        List<PendingWork> pending;
        List<string> names;
        string? folder;
        lock (_pendingGate)
        {
            // Copies taken under the lock, since the running press adds pending work from another
            // thread.
            pending = _pending.ToList();
            names = _pendingNames.ToList();
            folder = _pendingFolder;
        }
        writer.SetInt32(Prefix + "pending.count", pending.Count);
        for (var i = 0; i < pending.Count; i++)
            writer.SetString(Prefix + "pending", i, pending[i].ToString());
        writer.SetInt32(Prefix + "pending.names", names.Count);
        for (var i = 0; i < names.Count; i++)
            writer.SetString(Prefix + "pending.name", i, names[i]);
        writer.SetString(Prefix + "pending.folder", folder ?? "");
        // The running inputs key is only written while work is pending, and Read only restores it
        // then.
        writer.SetString(Prefix + "pending.inputs", pending.Count > 0 ? _runningInputs ?? "" : "");
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        string Text(string key, int i) =>
            reader.ItemExists(Prefix + key, i) ? reader.GetString(Prefix + key, i) : "";
        string? Value(string key) => reader.ItemExists(Prefix + key) ? reader.GetString(Prefix + key) : null;
        int Int(string key) => reader.ItemExists(Prefix + key) ? reader.GetInt32(Prefix + key) : 0;

        var n = reader.ItemExists(Prefix + "count") ? reader.GetInt32(Prefix + "count") : 0;
        var results = new List<RenderOutcome?>();
        for (var i = 0; i < n; i++)
        {
            var id = Text("id", i);
            var credits = reader.ItemExists(Prefix + "credits", i) ? reader.GetInt32(Prefix + "credits", i) : 0;
            // An empty id marks an entry with no render kept.
            results.Add(id.Length == 0 ? null : new RenderOutcome(id, Text("path", i), Text("cache", i), NullIfEmpty(Text("link", i)), credits));
        }
        _results = results;
        _lastInputs = NullIfEmpty(Value("inputs"));
        var pending = new List<PendingWork>();
        for (var i = 0; i < Int("pending.count"); i++)
        {
            var work = PendingWork.Parse(Text("pending", i));
            if (work is not null) pending.Add(work);
        }
        var names = new List<string>();
        for (var i = 0; i < Int("pending.names"); i++) names.Add(Text("pending.name", i));
        lock (_pendingGate)
        {
            _pending = pending;
            _pendingNames = names;
            _pendingFolder = NullIfEmpty(Value("pending.folder"));
        }
        // Restored only with pending work, so finished results are compared against _lastInputs
        // alone.
        if (pending.Count > 0)
            _runningInputs = NullIfEmpty(Value("pending.inputs"));
        return base.Read(reader);
    }

    /// <summary>
    /// Where a render is to be shown: the file when it was saved in this
    /// definition's render folder, otherwise the panel's cached copy, then a search
    /// of that cache (the cached copy can have gone).
    /// </summary>
    internal static string ShownFile(RenderOutcome r)
    {
        if (File.Exists(r.Path)) return r.Path;
        if (File.Exists(r.CachePath)) return r.CachePath;
        return Services.Cache.Find(r.RenderId) ?? r.Path;
    }

    private static bool HasLocalCopy(RenderOutcome r) =>
        File.Exists(r.Path) || File.Exists(r.CachePath) || Services.Cache.Find(r.RenderId) is not null;

    /// <summary>
    /// Reopening a file keeps the wire values but not the off-thread work they came
    /// from, so a render started in the old session was left unassigned. The render
    /// ids from the serialized values continue that work.
    /// </summary>
    private void PickUpSaved()
    {
        // Not while a press runs: its own pending record is still being written.
        if (_pickedUp || _press.Busy) return;
        _pickedUp = true;
        List<PendingWork> pending;
        List<string> names;
        string? folder;
        lock (_pendingGate)
        {
            pending = _pending.ToList();
            names = _pendingNames.ToList();
            folder = _pendingFolder;
        }
        // With no pending record, every kept render is resumed when any one of them has no local
        // copy, and the folder is taken from the first saved path that has one.
        if (pending.Count == 0 && _results.Count > 0)
        {
            // no pending record (an older file kept only the finished
            // renders): resume whichever finished renders are gone from this machine.
            if (_results.Any(r => r is not null && !HasLocalCopy(r)))
            {
                pending = _results.Where(r => r is not null)
                    .Select(r => new PendingWork("render", r!.RenderId, 1)).ToList();
                names = _results.Where(r => r is not null).Select(r => SavedName(r!)).ToList();
                folder = _results.Where(r => r is not null)
                    .Select(r => Path.GetDirectoryName(r!.Path))
                    .FirstOrDefault(d => !string.IsNullOrEmpty(d));
                _runningInputs = _lastInputs;
            }
        }
        if (pending.Count == 0) return;
        // With no saved folder, the render folder is worked out from where the definition is saved
        // now.
        var target = string.IsNullOrEmpty(folder)
            ? RenderJob.Folder(OnPingDocument()?.FilePath)
            : folder!;
        // Progress counts renders to check, e.g. two pending entries of 1 and 3 give 4.
        var checking = pending.Sum(p => p.Count);
        _progress = new PressProgress(Stage.Rendering, 0, checking);
        // Resumed work was not sent from this session, so it has no keys to settle.
        _sent = null;
        _press.Start(this, ct => RenderPress.ResumeAsync(
            Services.Api, Services.Queue, Services.Cache,
            pending, names, target, Progress, ct));
    }

    /// <summary>
    /// The list starts empty and fills through AddPending as the press hands back each started
    /// render.
    /// </summary>
    private void StartPending(List<string> names, string? folder)
    {
        lock (_pendingGate)
        {
            _pending = new List<PendingWork>();
            _pendingNames = names;
            _pendingFolder = folder;
        }
    }

    private void AddPending(PendingWork work)
    {
        lock (_pendingGate)
        {
            _pending.Add(work);
        }
    }

    /// <summary>
    /// Only the unfinished work stays; the folder is left as it was so a reload saves beside the
    /// earlier renders.
    /// </summary>
    private void SettlePending(PressResult result)
    {
        if (result.Resume.Count == 0)
        {
            ClearPending();
            return;
        }
        lock (_pendingGate)
        {
            _pending = result.Resume.ToList();
            _pendingNames = result.ResumeNames.ToList();
        }
    }

    private void ClearPending()
    {
        lock (_pendingGate)
        {
            _pending = new List<PendingWork>();
            _pendingNames = new List<string>();
            _pendingFolder = null;
        }
    }

    private static string SavedName(RenderOutcome r)
    {
        var stem = Path.GetFileNameWithoutExtension(r.Path);
        var tail = "-" + r.RenderId;
        // Drops the render id the saved file ends with, e.g. "view-r42" with id "r42" gives
        // "view"; a stem without it is kept whole.
        return stem.EndsWith(tail, StringComparison.Ordinal) ? stem[..^tail.Length] : stem;
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
    #endregion

    #region network
    private void TakeFinishedWork()
    {
        if (_price.TryTake(out var price, out var priceError))
        {
            _knownPrice = price;
            // Clearing the key lets RefreshPrice ask again, and the solve 20 seconds later makes
            // that happen without user input.
            if (priceError is PrilalorException { Code: "RATE_LIMITED" })
            {
                _priceProblem = NextStep.Say("prilalor is busy for a moment: the price loads by itself in a few seconds.");
                _priceKey = "";
                OnPingDocument()?.ScheduleSolution(20000, _ => ExpireSolution(false));
            }
            else
            {
                _priceProblem = priceError is null ? null : RenderJob.Explain(priceError, "Click " + DefaultVerb + " again");
            }
        }

        if (!_press.TryTake(out var result, out var error)) return;
        _progress = null;
        // Only a press started from this component records its keys; resumed work sets _sent to
        // null and so settles nothing.
        if (_sent is { } sent)
            _mayRun.Settle(sent.Identity, sent.Keys, error is null ? result : null, error, DateTimeOffset.UtcNow);
        _sent = null;

        if (error is null && result is not null)
        {
            // A press that returns no outcomes keeps the earlier results and their inputs key, so
            // the canvas still shows the last renders.
            if (result.Outcomes.Count > 0)
            {
                _results = result.Items.Select(i => i.Outcome).ToList();
                _lastInputs = _runningInputs;
            }
            _problem = result.Problem;
            SettlePending(result);
            return;
        }

        _problem = error is null ? null : RenderJob.Explain(error, "Click " + DefaultVerb + " again");
        // The price change may arrive wrapped one level deep; the known per-render price is
        // updated so the next plan shows what the server now asks.
        var changed = error as PriceChangedException ?? error?.InnerException as PriceChangedException;
        if (changed is not null && _knownPrice is not null)
            _knownPrice = _knownPrice with { Credits = changed.PerRender };
    }

    /// <summary>Asks the server for the price again only when the work's price key changes.</summary>
    private void RefreshPrice(IPressWork work)
    {
        // Also skipped while a request is running, so the key is left unchanged and the next solve
        // after it finishes asks for the newer key.
        if (work.PriceKey == _priceKey) return;
        if (_price.Busy) return;
        _priceKey = work.PriceKey;
        _knownPrice = null;
        _price.Start(this, ct => work.PriceAsync(Services.Api, ct));
    }

    /// <summary>Called at most once per solution, and only with a plan the panel can afford.</summary>
    private void Press(IReadOnlyList<PressSource> sources, PressInputs inputs, IPressWork work, PressPlan? plan, bool signedIn)
    {
        if (_press.Busy || _asking) return;
        if (!signedIn)
        {
            _problem = NextStep.SignIn;
            return;
        }

        if (plan is null)
        {
            // no price yet: ask for it again
            _priceKey = "";
            RefreshPrice(work);
            _problem = NextStep.Say("The price is still loading: click " + DefaultVerb + " again in a moment.");
            return;
        }

        _problem = null;
        // Set before the idle hop so Working is true and a second press in the meantime returns at
        // the top of Press instead of asking twice.
        _asking = true;
        // the folder is captured now: the confirmation may wait for a dialog to close,
        // by which time the document may have been saved somewhere else.
        var folder = RenderJob.Folder(OnPingDocument()?.FilePath);
        var view = inputs.View;
        var width = inputs.Width;
        // a dialog is not shown from inside a solve: wait for Rhino to be idle.
        WhenIdle(() =>
        {
            _asking = false;
            // The component may have been removed, or a resumed press started, while waiting for
            // Idle; nothing is asked or spent then.
            if (OnPingDocument() is null || _press.Busy) return;
            var project = DefinitionProjects.For(OnPingDocument())?.ProjectId;
            var identity = RememberedKeys.RunIdentity(work, sources, view, width, project);
            var now = DateTimeOffset.UtcNow;
            var repeated = _mayRun.Repeat(identity, sources.Count == 0 && work.CapturesView, now);

            // A press held when the account changed may still have been running:
            // HeldAtSessionChange marks it.
            var doubt = RememberedKeys.HeldAtSessionChange && repeated != RepeatPress.SameKeys;
            if (doubt && !Confirm("Before you signed in again, a press of yours may still have been running on prilalor. Look in Result and your prilalor library first. Press again? This may charge again."))
            {
                _problem = NextStep.Say("Not " + (plan.Verb == "Render" ? "rendered" : "started") + ": you said No. Nothing was spent.");
                ExpireSolution(true);
                return;
            }
            if (doubt) RememberedKeys.ClearSessionChange();

            if (repeated == RepeatPress.Ask && !doubt && !Confirm(RenderPress.RunAgainQuestion(plan)))
            {
                _problem = NextStep.Say("Not " + (plan.Verb == "Render" ? "rendered" : "started") + ": you said No. Nothing was spent.");
                ExpireSolution(true);
                return;
            }

            // A caught repeat reuses the keys remembered for this identity, so the server can
            // treat it as the same press; anything else sends fresh keys.
            var keys = repeated == RepeatPress.SameKeys ? _mayRun.For(identity, now) : _mayRun.Fresh();

            if (plan.NeedsConfirmation && !Confirm(work is IPressQuestion asking ? asking.Question(plan) : plan.Question))
            {
                _problem = NextStep.Say("Not " + (plan.Verb == "Render" ? "rendered" : "started") + ": you said No. Nothing was spent.");
                ExpireSolution(true);
                return;
            }

            var captureSources = sources;
            // The view is captured here, on the UI thread and after the questions, so a No never
            // costs a capture and the picture matches the moment of the press.
            if (captureSources.Count == 0 && work.CapturesView)
            {
                try
                {
                    var doc = RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("Open a Rhino document first.");
                    captureSources = [PressSource.FromCapture(Capture.ViewGrab.Capture(doc, view, width))];
                }
                catch (InvalidOperationException ex)
                {
                    _problem = ex.Message;
                    ExpireSolution(true);
                    return;
                }
            }

            // Hashed from the wired sources, not the captured picture, so it can be compared with
            // the key Report builds from the same inputs.
            _runningInputs = work.InputsHash(PressSources.Keys(sources, view, width));
            // One source rendered several times gets one saved name per render, e.g. a single
            // "view" with 3 renders gives ["view", "view", "view"]; several sources give one name
            // each.
            StartPending(captureSources.Count == 1
                ? Enumerable.Repeat(captureSources[0].Name, plan.Renders).ToList()
                : captureSources.Select(s => s.Name).ToList(), folder);
            _progress = new PressProgress(Stage.Queued, 0, plan.Renders);
            // A Doubt repeat the user agreed to clears the remembered press, so the next one
            // starts without the old record.
            if (repeated == RepeatPress.Ask) _mayRun.Clear();
            _sent = (identity, keys);
            _press.Start(this, ct => ProjectScope.RunAsync(project, () => work.RunAsync(Services.Api, Services.Queue, Services.Cache,
                captureSources, plan.PerRender, folder, Progress, AddPending, ct, keys)));
            ExpireSolution(true);
        });
    }

    /// <summary>One modal answer.</summary>
    private static bool Confirm(string question) =>
        Rhino.UI.Dialogs.ShowMessage(question, "prilalor",
            Rhino.UI.ShowMessageButton.YesNo, Rhino.UI.ShowMessageIcon.Question) == Rhino.UI.ShowMessageResult.Yes;

    /// <summary>
    /// Runs the action once, the next time Rhino is idle.
    /// </summary>
    private static void WhenIdle(Action action)
    {
        // The handler takes itself off Idle before the action runs, so it runs once even if the
        // action shows a modal dialog that pumps Idle again.
        EventHandler? once = null;
        once = (_, _) =>
        {
            Rhino.RhinoApp.Idle -= once!;
            action();
        };
        Rhino.RhinoApp.Idle += once;
    }

    /// <summary>Called from the running press; hops to the UI thread before touching the component.</summary>
    private void Progress(PressProgress progress)
    {
        Rhino.RhinoApp.InvokeOnUiThread((Action)(() =>
        {
            // Progress hops can still be queued after TakeFinishedWork cleared _progress; the Busy
            // check keeps a late one from bringing back a stage the press already left.
            if (!_press.Busy) return; // the final answer arrived before this hop back; writing would overtake it
            _progress = progress;
            ExpireSolution(true);
        }));
    }

    /// <param name="currentInputs">The inputs key for what is wired now, or null while it reads.</param>
    private void Report(IGH_DataAccess da, bool signedIn, string? inputProblem, PressPlan? plan, string? currentInputs, bool locked = false)
    {
        var working = _press.Busy || _asking;
        var problem = inputProblem ?? _problem ?? _priceProblem;
        var hasResults = _results.Any(r => r is not null);
        // Stale only when both keys are known and differ; a null current key, while inputs still
        // read, never marks results stale.
        var stale = hasResults && _lastInputs is not null && currentInputs is not null && currentInputs != _lastInputs;
        var progress = _progress ?? new PressProgress(Stage.Queued, 0, plan?.Renders ?? 1);
        var busyStatus = RenderPress.Status(progress);

        var status =
            working ? busyStatus :
            problem is not null ? problem :
            !signedIn ? NextStep.SignIn :
            stale ? $"The inputs changed since these results. Click {plan?.Verb ?? DefaultVerb} on this component to make them again: {plan?.Label ?? "price loading"}." :
            hasResults ? "Done: " + Done(_results) + "." :
            plan is not null ? $"Ready. Click {plan.Verb} on this component: {plan.Label}." + (plan.NeedsConfirmation ? " prilalor asks once before it starts." : "") :
            "Loading the price…";

        // && binds tighter than ||, so this reads (locked && problem == inputProblem) ||
        // NextStep.Is(problem): a locked component's own input problem and any next-step message
        // are shown as remarks, not warnings.
        var nextStep = locked && problem == inputProblem || NextStep.Is(problem);
        if (problem is not null && !working) AddRuntimeMessage(nextStep ? GH_RuntimeMessageLevel.Remark : GH_RuntimeMessageLevel.Warning, problem);
        else if (stale && !working) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "The inputs changed since the last renders.");

        // The face message shows progress while working, otherwise the plan's label, or nothing
        // before a price is known.
        Message = working ? RenderPress.Label(progress) : plan?.Label ?? "";

        var paths = _results.Select(r => r is null ? null : ShownFile(r)).ToList();
        ShowOnCanvas(paths, stale, working ? RenderPress.Label(progress) : null);
        // All three list outputs keep source order and null entries, so index i means the same
        // render in each.
        da.SetDataList(0, _results.Select(r => r is null ? null : new PrilalorResultGoo(r)));
        da.SetDataList(1, paths);
        da.SetDataList(2, _results.Select(r => r?.Link));
        // the total in all, not one render's price.
        da.SetData(3, plan?.Total);
        da.SetData(4, status);
    }

    private static string Done(IReadOnlyList<RenderOutcome?> results)
    {
        var done = results.Where(r => r is not null).ToList();
        var spent = done.Sum(r => r!.Credits);
        var what = spent == 0 ? "nothing spent" : $"{CreditsText.Of(spent)} spent";
        // A single render shows only what was spent, e.g. "nothing spent"; several show the count
        // too, e.g. "3 renders, ...".
        return done.Count == 1 ? what : $"{done.Count} renders, {what}";
    }

    /// <summary>
    /// The account changed: the remembered repeat, the held press, the old price and the
    /// old problems are dropped, and the component solves again. Work already running is
    /// left to finish.
    /// </summary>
    private void OnSessionChanged(object? sender, EventArgs e)
    {
        // The session event may be raised off the UI thread, so the fields are reset on it.
        RhinoApp.InvokeOnUiThread((Action)(() =>
        {
            _mayRun.Reset();
            _sent = null;
            _priceKey = "";
            _problem = null;
            _priceProblem = null;
            ExpireSolution(true);
        }));
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Unsubscribed here, since the constructor subscribed to a static event that would
        // otherwise keep this component alive.
        Services.SessionChanged -= OnSessionChanged;
        _price.Cancel();
        _press.Cancel();
        base.RemovedFromDocument(document);
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendItem(menu, "Open the prilalor panel", OnOpenPanel);
        InputLists.AppendMenu(this, menu);
    }

    private static void OnOpenPanel(object? sender, EventArgs e)
    {
        RhinoApp.RunScript("_prilalor", false);
    }
    #endregion
}
