using System;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Prilalor.Core;
using Prilalor.Core.Jobs;
using Prilalor.Core.Capture;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// <b>prilalor Render</b>, the one-shot: seven inputs and four outputs.
///
/// <para>It shows the price the moment the inputs are set; `Run` is a button, and only a press
/// spends. Capturing, uploading, polling and downloading run on background threads,
/// and a solve never blocks.</para>
/// </summary>
[System.Obsolete("prilalor Render 0.2: upgraded to PrilalorRenderComponent (Solution → Upgrade Components).")]
public sealed class RenderComponent : GH_Component
{
    private const string Prefix = "prilalor.render.";

    private readonly RunTrigger _run = new();
    private readonly BackgroundWork<Prilalor.Core.Mcp.Price> _price = new();
    private readonly BackgroundWork<RenderOutcome> _render = new();

    private Prilalor.Core.Mcp.Price? _knownPrice;
    private RenderOutcome? _last;
    private string? _lastInputs;
    private string? _problem;
    private string? _priceProblem;
    private Stage? _stage;
    private string _priceKey = "";
    private string? _runningInputs;

    // What is still running with prilalor. Saved in the file, so reopening the document picks the render
    // back up instead of charging the credits twice.
    private volatile string? _pendingId;
    private string? _pendingView;
    private string? _pendingFolder;
    private bool _pickedUp;

    public RenderComponent()
        : base("prilalor Render (0.2)", "Render",
            "Render a Rhino view with prilalor, Grasshopper preview included. Shows the price first; renders only when Run is pressed.",
            "prilalor", "     Render")
    {
        Prilalor.Core.Services.SessionChanged += OnSessionChanged;
    }

    public override Guid ComponentGuid => new("4b2e9d1c-0f6a-4c3e-8d7b-5a1f2e3d4c92");
    protected override Bitmap Icon => Icons.Load("render-24.png");
    public override GH_Exposure Exposure => GH_Exposure.hidden;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("Prompt", "Prompt", "What to render, e.g. \"dusk exterior, brick and timber, wet street\".", GH_ParamAccess.item);
        p.AddTextParameter("View", "View", "A view (\"Perspective\") or a named view. Empty: the active view.", GH_ParamAccess.item);
        p.AddTextParameter("Mode", "Mode", "exterior, interior, masterplan, landscape, plan or product.", GH_ParamAccess.item, "exterior");
        p.AddTextParameter("Engine", "Engine", "An prilalor engine, e.g. \"v4.6\". Empty: prilalor's default.", GH_ParamAccess.item);
        p.AddIntegerParameter("Width", "Width", $"Captured width in pixels ({Capture.ViewGrab.MinWidth}–{Capture.ViewGrab.MaxWidth}). The height follows the view.", GH_ParamAccess.item, CaptureSize.DefaultWidth);
        p.AddIntegerParameter("Seed", "Seed", "Optional: the same seed repeats a look across design options.", GH_ParamAccess.item);
        p.AddBooleanParameter("Run", "Run", "Connect a Button. Each press renders once and spends the price shown.", GH_ParamAccess.item, false);
        // Inputs 1 to 5 (View, Mode, Engine, Width, Seed) are optional; Prompt and Run must be
        // connected for the solve to go ahead.
        for (var i = 1; i <= 5; i++) p[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Image", "Image", "The finished render, saved next to this definition.", GH_ParamAccess.item);
        p.AddTextParameter("Link", "Link", "The render on renders.example, saved in your library.", GH_ParamAccess.item);
        p.AddIntegerParameter("Price", "Credits", "Credits one render costs with this mode and engine.", GH_ParamAccess.item);
        p.AddTextParameter("Status", "Status", "What the component is doing, or why it stopped.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string? prompt = null, view = null, mode = null, engine = null;
        int width = CaptureSize.DefaultWidth;
        int seedValue = 0;
        bool runPressed = false;
        da.GetData(0, ref prompt);
        da.GetData(1, ref view);
        da.GetData(2, ref mode);
        da.GetData(3, ref engine);
        da.GetData(4, ref width);
        bool seeded = da.GetData(5, ref seedValue);
        da.GetData(6, ref runPressed);

        // The trigger turns the raw Run value into a single press. waitQuietly asks for one more
        // solve after the settle time, plus a 50 ms margin.
        var press = _run.Update(runPressed, DateTime.UtcNow, out var waitQuietly);
        // The button is held for a beat after the press, and a Grasshopper Button re-fires on every solve
        // while it is held. Re-solving once it settles reads its true state and spends only once.
        if (waitQuietly)
            OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50,
                _ => ExpireSolution(false));

        // Finished work is taken before anything is read, so the status and outputs of this solve
        // already show a price or render that just completed.
        TakeFinishedWork();

        var signedIn = Prilalor.Core.Services.Store.Load().SignedIn;
        var canon = RenderJob.NormalizeMode(mode);
        engine = string.IsNullOrWhiteSpace(engine) ? null : engine.Trim();

        // Resuming needs a session; it is tried again on each solve until signed in, because it
        // only marks itself done once it actually runs.
        if (signedIn) PickUpSaved();

        string? inputProblem = null;
        if (canon is null)
            inputProblem = $"Mode \"{mode}\" is not one of: {string.Join(", ", RenderJob.Modes)}.";
        else if (signedIn)
            RefreshPrice(canon, engine);

        // A press with an invalid mode spends nothing; the mode problem is reported instead.
        if (press && canon is not null)
            StartRender(prompt, view, canon, engine, width, seeded ? seedValue : null, signedIn);

        // The hash only exists with a valid mode and a prompt; without it the result is never
        // marked stale.
        string? currentInputs = canon is not null && !string.IsNullOrWhiteSpace(prompt)
            ? RenderJob.InputsHash(new RenderSettings(prompt.Trim(), canon, engine, seeded ? seedValue : null), view, width)
            : null;

        Report(da, signedIn, inputProblem, currentInputs);
    }

    /// <summary>Takes the finished work off the request threads.</summary>
    private void TakeFinishedWork()
    {
        if (_price.TryTake(out var price, out var priceError))
        {
            _knownPrice = price;
            // A finished price request replaces both the price and its problem, so a good answer
            // clears an earlier price error.
            _priceProblem = priceError is null ? null : RenderJob.Explain(priceError);
        }

        if (_render.TryTake(out var r, out var e))
        {
            _stage = null;
            if (e is null)
            {
                _last = r;
                // The hash recorded when this render started, not the current inputs, is what the
                // result is compared against later.
                _lastInputs = _runningInputs;
                _problem = null;
                // The render is only cleared as pending once it succeeded; on failure the saved id
                // stays so a reopened file can still resume it.
                ClearPending();
            }
            else
            {
                _problem = RenderJob.Explain(e);
                // The validation error knows the real price. Show it, so the next look at the canvas
                // agrees with the bill.
                if (e is Prilalor.Core.Mcp.PrilalorException { Code: "VALIDATION_FAILED", Credits: { } validated } && _knownPrice is not null)
                    _knownPrice = _knownPrice with { Credits = validated };
            }
        }
    }

    private void RefreshPrice(string mode, string? engine)
    {
        // Example: mode "interior" with no engine gives key "interior|". Price is asked again only
        // when mode or engine changes.
        var key = mode + "|" + engine;
        // While a request runs, a new key is not recorded; the next solve after it finishes asks
        // again for the latest key.
        if (key == _priceKey || _price.Busy) return;
        _priceKey = key;
        _knownPrice = null;
        _price.Start(this, ct => Prilalor.Core.Services.Api.PriceAsync(mode, engine, ct));
    }

    private void StartRender(string? prompt, string? view, string mode, string? engine, int width, int? seed, bool signedIn)
    {
        // Presses during a running render are ignored, so one render at a time is ever charged.
        if (_render.Busy) return;
        if (!signedIn) { _problem = NextStep.SignIn; return; }
        if (string.IsNullOrWhiteSpace(prompt)) { _problem = NextStep.Say("Add a Prompt: say what to render."); return; }

        var price = _knownPrice;
        if (price is null)
        {
            // Clearing the key forces a new price request even if the same mode and engine were
            // asked for before.
            _priceKey = "";
            RefreshPrice(mode, engine);
            _problem = NextStep.Say("The price is still loading: press Run again in a moment.");
            return;
        }

        // The view is captured here, on the solving thread; everything after it runs in the background.
        CapturedImage grab;
        try
        {
            var doc = Rhino.RhinoDoc.ActiveDoc;
            if (doc is null) throw new InvalidOperationException("Open a Rhino document first.");
            grab = Prilalor.Capture.ViewGrab.Capture(doc, view, width);
        }
        catch (InvalidOperationException ex)
        {
            _problem = ex.Message;
            return;
        }

        _problem = null;
        _stage = Stage.Starting;
        var folder = RenderJob.Folder(OnPingDocument()?.FilePath);
        var settings = new RenderSettings(prompt.Trim(), mode, engine, seed);
        // The inputs are hashed at start, so edits made while rendering show the result as stale
        // afterwards.
        _runningInputs = RenderJob.InputsHash(settings, view, width);

        _render.Start(this, ct => RenderJob.RunAsync(
            Prilalor.Core.Services.Api, Prilalor.Core.Services.Queue, Prilalor.Core.Services.Cache, grab, settings, price.Credits, folder,
            Progress, id => MarkPending(id, grab.ViewName, folder), ct));
    }

    private void Progress(Stage stage)
    {
        // Stages are reported from the request thread; they are applied on the UI thread while the render runs.
        Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            // Stages that arrive after the render finished are dropped, so a late stage cannot
            // overwrite the cleared stage.
            if (!_render.Busy) return;
            _stage = stage;
            ExpireSolution(true);
        });
    }

    private void Report(IGH_DataAccess da, bool signedIn, string? inputProblem, string? currentInputs)
    {
        // Order of precedence: a bad input beats a render problem, which beats a price problem.
        var problem = inputProblem ?? _problem ?? _priceProblem;
        // Stale needs all three: a result, the hash it was made from, and a current hash that
        // differs.
        var stale = _last is not null && _lastInputs is not null && currentInputs is not null && currentInputs != _lastInputs;

        string status;
        if (_render.Busy) status = StageText.Status(_stage ?? Stage.Queued);
        else if (problem is not null) status = problem;
        else if (!signedIn) status = NextStep.SignIn;
        else if (stale) status = $"The inputs changed since this render. Press Run to render them for {_knownPrice?.Credits.ToString() ?? "the shown"} credits.";
        else if (_last is not null) status = $"Done: {_last.Credits} credits spent.";
        else if (_knownPrice is not null) status = $"Ready. Press Run to render for {_knownPrice.Credits} credits.";
        else status = "Loading the price…";

        if (problem is not null && !_render.Busy) Messages.Problem(this, problem);
        else if (stale && !_render.Busy) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "The inputs changed since the last render.");

        Message = _render.Busy ? StageText.Label(_stage ?? Stage.Queued)
            : _knownPrice is not null ? $"{_knownPrice.Credits} credits" : "";

        var shown = _last is null ? null : ShownFile(_last);
        ShowOnCanvas(shown, stale, _render.Busy ? StageText.Label(_stage ?? Stage.Queued) : null);
        da.SetData(0, shown);
        da.SetData(1, _last?.Link);
        da.SetData(2, _knownPrice?.Credits);
        da.SetData(3, status);
    }

    /// <summary>
    /// The session changed: the price and the problems are read again on the next solve.
    /// </summary>
    private void OnSessionChanged(object? sender, EventArgs e) =>
        Rhino.RhinoApp.InvokeOnUiThread(() =>
        {
            // Clearing the key makes the next solve ask for the price again under the new session.
            _priceKey = "";
            _problem = null;
            _priceProblem = null;
            ExpireSolution(true);
        });

    public override void RemovedFromDocument(GH_Document document)
    {
        // Unsubscribing matters because the session event is static and would otherwise keep this
        // component alive and expiring.
        Prilalor.Core.Services.SessionChanged -= OnSessionChanged;
        _price.Cancel();
        _render.Cancel();
        base.RemovedFromDocument(document);
    }

    // --- on the canvas ----------------------------------------------------------------------------
    //
    // The result is drawn on the component's surface by its attributes.

    /// <summary>The picture painted on the canvas, or null until there is a result to show. Read by the attributes.</summary>
    internal string? ThumbnailPath { get; private set; }

    /// <summary>A render is shown but the inputs changed since it was made.</summary>
    internal bool ThumbnailStale { get; private set; }

    /// <summary>A render is running: the name of the stage, over the existing image if there is one.</summary>
    internal string? ThumbnailStage { get; private set; }

    public override void CreateAttributes()
        => m_attributes = new Prilalor.Grasshopper.Display.ThumbnailAttributes(this);

    private void ShowOnCanvas(string? path, bool stale, string? stage)
    {
        ThumbnailPath = path;
        ThumbnailStale = stale;
        ThumbnailStage = stage;
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendItem(menu, "Open the prilalor panel", OnOpenPanel);
    }

    private static void OnOpenPanel(object? sender, EventArgs e) => Rhino.RhinoApp.RunScript("_prilalor", false);

    /// <summary>The latest render.</summary>
    internal RenderOutcome? LastRender => _last;

    /// <summary>The render still running with prilalor.</summary>
    internal (string? Id, string? View, string? Folder) PendingRender => (_pendingId, _pendingView, _pendingFolder);

    // --- persistence --------------------------------------------------------------------------------

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // A result's keys are written only when there is one, and Read treats a missing or empty
        // id as no result.
        if (_last is { } l)
        {
            writer.SetString(Prefix + "id", l.RenderId);
            writer.SetString(Prefix + "path", l.Path);
            writer.SetString(Prefix + "cache", l.CachePath);
            writer.SetString(Prefix + "link", l.Link ?? "");
            writer.SetInt32(Prefix + "credits", l.Credits);
            writer.SetString(Prefix + "inputs", _lastInputs ?? "");
        }
        if (_pendingId is { } pending)
        {
            writer.SetString(Prefix + "pending", pending);
            writer.SetString(Prefix + "pending.view", _pendingView ?? "");
            writer.SetString(Prefix + "pending.folder", _pendingFolder ?? "");
            writer.SetString(Prefix + "pending.inputs", _runningInputs ?? "");
        }
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        var id = Str("id");
        if (!string.IsNullOrEmpty(id))
        {
            // Files without a credits entry read as 0 credits.
            var credits = reader.ItemExists(Prefix + "credits") ? reader.GetInt32(Prefix + "credits") : 0;
            _last = new RenderOutcome(id, Str("path") ?? "", Str("cache") ?? "", NullIfEmpty(Str("link")), credits);
            _lastInputs = NullIfEmpty(Str("inputs"));
        }
        var pending = Str("pending");
        if (!string.IsNullOrEmpty(pending))
        {
            _pendingId = pending;
            _pendingView = Str("pending.view");
            _pendingFolder = Str("pending.folder");
            // The inputs hash of the pending render comes back too, so a resumed result can be
            // checked for staleness.
            _runningInputs = NullIfEmpty(Str("pending.inputs"));
        }
        return base.Read(reader);

        string? Str(string key) => reader.ItemExists(Prefix + key) ? reader.GetString(Prefix + key) : null;
    }

    /// <summary>The file the canvas shows: the copy next to the definition, else prilalor's cache, else what prilalor still holds.</summary>
    private static string ShownFile(RenderOutcome r)
    {
        if (File.Exists(r.Path)) return r.Path;
        if (File.Exists(r.CachePath)) return r.CachePath;
        // If no file is found anywhere, the definition-side path is still returned so the Image
        // output keeps its intended location.
        return Prilalor.Core.Services.Cache.Find(r.RenderId) ?? r.Path;
    }

    // --- a render that outlived the document --------------------------------------------------------

    /// <summary>
    /// Resumes the render that was running when the document was last saved. Runs once, from the first
    /// solve the document allows; everything it needs arrived in <see cref="Read"/>.
    /// </summary>
    private void PickUpSaved()
    {
        if (_pickedUp || _render.Busy) return;
        // Set before any early return below, so even a document with nothing to resume never
        // checks again.
        _pickedUp = true;

        // An id without the rest still finishes: it pays by id and lands wherever prilalor put the copy.
        // Failing instead would leave a credited image nothing on this machine points at.
        var id = _pendingId;
        var viewName = _pendingView ?? "view";
        var folder = _pendingFolder;
        // A completed result whose image is missing on this machine is fetched again by its id,
        // into the folder it was saved to.
        if (id is null && _last is { } last && !HasLocalCopy(last))
        {
            id = last.RenderId;
            folder = Path.GetDirectoryName(last.Path);
            _runningInputs = _lastInputs;
        }
        if (id is null) return;

        // Without a saved folder the render lands in the folder for the current definition.
        var target = string.IsNullOrEmpty(folder) ? RenderJob.Folder(OnPingDocument()?.FilePath) : folder;

        // Resuming pays with the id alone: no price and no capture to match.
        _stage = Stage.Queued;
        _render.Start(this, ct => RenderJob.ResumeAsync(
            Prilalor.Core.Services.Api, Prilalor.Core.Services.Queue, Prilalor.Core.Services.Cache, id, viewName, target, Progress, ct));
    }

    /// <summary>A result that already has a file here needs nothing resumed.</summary>
    private static bool HasLocalCopy(RenderOutcome r) =>
        File.Exists(r.Path) || File.Exists(r.CachePath) || Prilalor.Core.Services.Cache.Find(r.RenderId) is not null;

    private void MarkPending(string renderId, string view, string folder)
    {
        _pendingView = view;
        _pendingFolder = folder;
        // The id is written last: it is the volatile field read from other threads, so view and
        // folder are already set when it appears.
        _pendingId = renderId;
    }

    private void ClearPending()
    {
        _pendingId = null;
        _pendingView = null;
        _pendingFolder = null;
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;
}
