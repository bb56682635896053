/*
 * Turns an image into a render prompt and keywords into a design concept by calling prilalor on a
 * background worker, and outputs the most recent answers. Each solve reads the inputs, passes the
 * Run value to the run trigger, collects any finished answer or failure from the worker, adds
 * messages about mode, length and keywords, and then starts new work. New work starts only on a
 * fresh press, when no work is running and the mode is recognised. The prompt, concept and problem
 * live in fields between solves. The prompt and concept are also saved with the document, so the
 * outputs keep their last values until a new answer replaces them. Removing the component cancels
 * any running work.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Catalog;
using Prilalor.Core.Display;
using Prilalor.Core.Mcp;
using static Prilalor.Core.Services;
using Prilalor.Grasshopper.Display;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Writes a prompt from an image and a concept from keywords, through the Studio's own free
/// queries (60 an hour, shared with the Studio). Two routes through one component, one API.
/// </summary>
public sealed class PromptHelperComponent : GH_Component, ICanvasActions
{
    /// <summary>
    /// Last written prompt and concept; an answer that lacks one of them leaves the earlier value
    /// in place.
    /// </summary>
    string? _prompt;
    string? _concept;
    /// <summary>
    /// Message reported on every solve until a successful answer or a new start clears it.
    /// </summary>
    string? _problem;
    /// <summary>
    /// Combines the Run input and canvas clicks into single presses.
    /// </summary>
    readonly RunTrigger _run = new();
    /// <summary>
    /// Holds at most the one running request and hands its result to the next solve.
    /// </summary>
    readonly BackgroundWork<Answer> _work = new();

    public PromptHelperComponent()
        : base("prilalor Prompt Helper", "Prompt Helper",
               "Write a render prompt from an image, and a design concept from keywords, with prilalor. Free (60 an hour, shared with Studio); runs when you click Write prompt on it.",
               "prilalor", "     Render") { }

    public override Guid ComponentGuid => new("6134c881-412c-4193-9c15-b09b3f03cb54");
    public override void CreateAttributes() => m_attributes = new ActionButtonAttributes(this);
    private const string PromptKey = "prilalor.helper.prompt";
    private const string ConceptKey = "prilalor.helper.concept";
    /// <summary>
    /// While work is busy the canvas button shows "Writing…" instead of the write label.
    /// </summary>
    IReadOnlyList<CanvasAction> ICanvasActions.CanvasActions => CanvasClick.Account("write prompts", _work.Busy, "Writing…", "Write prompt (free)");
    /// <summary>
    /// The index is ignored, so every canvas action presses the same run trigger.
    /// </summary>
    void ICanvasActions.ClickAction(int index) => CanvasClick.Press(this, _run, true);
    protected override System.Drawing.Bitmap Icon => Icons.Load("prompt-helper-24.png");
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager p)
    {
        p.AddGenericParameter("Image", "Image", "Optional: an image to describe as a prompt — a captured view, a sketch, a photo, a render (a file path, an prilalor image, or an https link).", GH_ParamAccess.item);
        p.AddTextParameter("Keywords", "Keywords", $"Optional: what a concept should draw on — site, program, materials, ideas (up to {PrilalorApi.KeywordsMax} characters).", GH_ParamAccess.item);
        p.AddTextParameter("Mode", "Mode", $"The kind of render, which steers the wording: {string.Join(", ", RenderCatalog.Modes)}. Interior writes as an interior designer, landscape as a landscape architect.", GH_ParamAccess.item, "exterior");
        p.AddIntegerParameter("Length", "Length", "About how many words the concept is: 100, 150 or 250.", GH_ParamAccess.item, 100);
        p.AddBooleanParameter("Run", "Run", "The Write prompt button on the component does this; wire a Button here to press it from the definition. Each press asks prilalor once; nothing is spent.", GH_ParamAccess.item, false);
        // Only the first four inputs are made optional; Run keeps its default of false.
        for (var i = 0; i < 4; i++) p[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager p)
    {
        p.AddTextParameter("Prompt", "Prompt", "A render prompt written from the Image, for prilalor Render's Prompt.", GH_ParamAccess.item);
        p.AddTextParameter("Concept", "Concept", "A design concept written from the Keywords.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var image = default(IGH_Goo);
        var keywords = default(string);
        var mode = default(string);
        var length = 100;
        var run = false;

        da.GetData(0, ref image);
        da.GetData(1, ref keywords);
        da.GetData(2, ref mode);
        da.GetData(3, ref length);
        da.GetData(4, ref run);

        // When the trigger is armed, a solve is scheduled 50 ms after its settle time, so the
        // press is re-checked even if no input changes.
        var fresh = _run.Update(run, DateTime.UtcNow, out var armed);
        if (armed)
        {
            OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50, _ => ExpireSolution(false));
        }

        // A finished result is taken once. For example, a keywords-only run returns a null prompt,
        // so the old prompt stays on the output.
        if (_work.TryTake(out var answer, out var failure))
        {
            if (answer?.Prompt is { } wrotePrompt) _prompt = wrotePrompt;
            if (answer?.Concept is { } wroteConcept) _concept = wroteConcept;
            _problem = failure is null ? null : RenderJob.Explain(failure, "Click Write prompt again");
        }

        // An unknown mode gives a null, which warns here and also blocks a new start below.
        var wanted = RenderCatalog.NormalizeMode(mode);
        if (wanted is null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Mode \"{mode}\" is not one of: {string.Join(", ", RenderCatalog.Modes)}.");
        // ConceptLength snaps to a length prilalor writes; a difference means the asked length was
        // changed, so say what is used.
        if (length != PrilalorApi.ConceptLength(length))
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"prilalor writes 100, 150 or 250 words; {PrilalorApi.ConceptLength(length)} it is.");
        // This is only a remark; the keywords are passed on untrimmed to length.
        if (keywords is { Length: > PrilalorApi.KeywordsMax })
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Only the first {PrilalorApi.KeywordsMax} characters of Keywords are used.");

        // A press that arrives while writing is still busy is dropped, not queued.
        if (fresh && !_work.Busy && wanted is not null) Start(image, keywords, wanted, length);
        if (_problem is { } message) Messages.Problem(this, message);

        // "free" shows when idle, including after a failure.
        Message = _work.Busy ? "Writing…" : "free";
        da.SetData(0, _prompt);
        da.SetData(1, _concept);
    }

    /// <summary>Write what the inputs asked for, on a background thread.</summary>
    void Start(IGH_Goo? image, string? keywords, string mode, int length)
    {
        // Sign-in is checked before the inputs, so a signed-out user sees only that step.
        if (!Store.Load().SignedIn) { _problem = NextStep.SignIn; return; }

        // An https link takes precedence; a file path is looked for only when the image is not a
        // link.
        string? source = LinkOf(image);
        string? file = source is null ? ImageInput.PathOf(image) : null;
        string? words = string.IsNullOrWhiteSpace(keywords) ? null : keywords.Trim();
        // At least one of a link, a file or non-blank keywords is needed.
        if (source is null && file is null && words is null)
        { _problem = NextStep.Say("Connect an Image to describe, or Keywords for a concept."); return; }
        // A missing local file is reported here rather than failing later on the worker.
        if (file is not null && !File.Exists(file)) { _problem = $"Not found on this computer: {file}"; return; }

        _problem = null;
        // The worker supplies the cancellation token, which removing the component cancels.
        _work.Start(this, ct => AskAsync(source, file, words, mode, length, ct));
    }

    /// <summary>Through Api, the same queries the Studio makes and gets free.</summary>
    static async Task<Answer> AskAsync(string? link, string? file, string? keywords, string mode, int length, CancellationToken ct)
    {
        // The prompt and concept requests run one after the other, prompt first, and each only
        // when its input was given.
        string? prompt = null;
        if (link is not null || file is not null)
        {
            // A link is sent as is; a local file is first uploaded, and the upload result goes in
            // the first slot.
            var source = link is not null
                ? new DescribeSource(null, null, link)
                : new DescribeSource(await Api.UploadAsync(File.ReadAllBytes(file!), ct, false).ConfigureAwait(false), null, null);
            prompt = await Api.DescribeImageAsync(source, mode, ct).ConfigureAwait(false);
        }
        string? concept = keywords is null
            ? null
            : await Api.WriteConceptAsync(keywords, PrilalorApi.DesignerFor(mode), length, ct).ConfigureAwait(false);
        return new Answer(prompt, concept);
    }

    /// <summary>The goo's remote link, null unless it is one.</summary>
    static string? LinkOf(IGH_Goo? image) => image is GH_String { Value: { } s } && s.Trim() is { } t && t.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? t : null;

    /// <summary>
    /// Only answers that exist are saved, and Read restores only keys that are present, so an
    /// unsaved answer stays null.
    /// </summary>
    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        if (_prompt is not null) writer.SetString(PromptKey, _prompt);
        if (_concept is not null) writer.SetString(ConceptKey, _concept);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        if (reader.ItemExists(PromptKey)) _prompt = reader.GetString(PromptKey);
        if (reader.ItemExists(ConceptKey)) _concept = reader.GetString(ConceptKey);
        return base.Read(reader);
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        InputLists.AppendMenu(this, menu);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        // Cancel the running request before the component leaves the document.
        _work.Cancel();
        base.RemovedFromDocument(document);
    }

    /// <summary>
    /// Either part is null when its input was not given.
    /// </summary>
    private sealed record Answer(string? Prompt, string? Concept);
}
