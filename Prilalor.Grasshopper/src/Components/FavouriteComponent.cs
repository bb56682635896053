/*
 * Turns a set of connected renders and optional Favorite, Rating, Reasons, Note and Publish inputs
 * into one update, and applies it to each render when Apply is pressed, either on the component or
 * through the wired input. Each solution validates the inputs with Ids and Update and folds them
 * into a single problem message. It picks up any finished background result, and starts new work
 * only on a press with valid inputs. The background run (ApplyAsync) returns one line per render,
 * and those lines and the status survive across solutions in fields until the next run finishes.
 * Removing the component cancels any run in progress.
 */
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Core.Examples;
using Prilalor.Core.Mcp;
using static Prilalor.Core.Services;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;

namespace Prilalor.Grasshopper.Components;

/// <summary>prilalor Favorite, rate or publish: the side effects as a component. Rating takes up or down with its reasons, or clear; Publish shares renders on
/// prilalor's community feed or takes them back down; Favorite marks or unmarks them. Free: changing a render does not run a render.</summary>
public sealed class FavouriteComponent : GH_Component, ICanvasActions
{
    /// <summary>
    /// A press with more ids than this is refused with a problem rather than trimmed to the first
    /// ones.
    /// </summary>
    const int MaxPerPress = 20;
    readonly RunTrigger _apply = new();
    readonly BackgroundWork<IReadOnlyList<string>> _work = new();
    /// <summary>
    /// Holds the lines of the last finished run; it starts empty, so Changes outputs nothing until
    /// a first run completes.
    /// </summary>
    IReadOnlyList<string> _changes = [];
    string? _status;

    public FavouriteComponent() : base(
        "prilalor Favorite",
        "Favorite",
        "Favorite, rate or publish prilalor renders, as in Studio. Free; changes only what is connected, when you click Apply on it.",
        "prilalor",
        " Library")
    {
    }

    public override Guid ComponentGuid => new("e34928b8-46d3-4e0c-93c2-fb2339b7df03");

    public override void CreateAttributes()
    {
        m_attributes = new ActionButtonAttributes(this);
    }

    /// <summary>
    /// While background work is busy the canvas button reads "Changing…".
    /// </summary>
    IReadOnlyList<CanvasAction> ICanvasActions.CanvasActions =>
        CanvasClick.Needs(CanvasClick.Account("apply", _work.Busy, "Changing…", "Apply"), this, "Results");

    /// <summary>
    /// The index is ignored, since the component offers a single canvas action.
    /// </summary>
    void ICanvasActions.ClickAction(int index) => CanvasClick.Press(this, _apply, true);

    protected override Bitmap? Icon => Icons.Load("favourite-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Results", "Results", "The renders to change: prilalor Results (from prilalor Render, prilalor Library …) or render ids.",
            GH_ParamAccess.list);
        p.AddBooleanParameter("Favorite", "Favorite", "Optional: true marks them as favorites, false unmarks them.", GH_ParamAccess.item);
        p.AddTextParameter("Rating", "Rating", "Optional: up or down (a thumbs up or down, as in Studio), or clear to take yours off.",
            GH_ParamAccess.item);
        p.AddTextParameter("Reasons", "Reasons", "Optional, with down: what was wrong — " + string.Join(", ", RatingChange.DownReasons)
                                                 + ".", GH_ParamAccess.list);
        p.AddTextParameter("Note", "Note", "Optional, with down: a sentence on what was wrong (up to " + RatingChange.NoteMax + " characters).",
            GH_ParamAccess.item);
        p.AddBooleanParameter("Publish", "Publish", "Optional: true shares them on prilalor's community feed, false takes them down.",
            GH_ParamAccess.item);
        p.AddBooleanParameter("Apply", "Apply",
            "The Apply button on the component does this; wire a Button here to press it from the definition. Each press changes them once; nothing is spent.",
            GH_ParamAccess.item, false);
        // Every input is optional, so the component still solves with nothing connected and
        // explains what is missing itself.
        for (var i = 0; i < p.ParamCount; i++) p[i].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Changes", "Changes", "What prilalor changed on each render, or why it did not.", GH_ParamAccess.list);
        p.AddTextParameter("Status", "Status", "What the last press did.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var data = new List<IGH_Goo>();
        da.GetDataList(0, data);
        bool favourite = false, publish = false, press = false;
        string? rating = null, note = null;
        var reasons = new List<string>();
        // The return value records whether Favorite had data at all; when it had none, null is
        // passed to Update, so an unconnected input leaves favorites alone rather than unmarking
        // them.
        var shouldFavourite = da.GetData(1, ref favourite);
        da.GetData(2, ref rating);
        da.GetDataList(3, reasons);
        da.GetData(4, ref note);
        var shouldPublish = da.GetData(5, ref publish);
        da.GetData(6, ref press);

        var trigger = _apply.Update(press, DateTime.UtcNow, out var settling);
        // While the trigger is settling, a later solution is scheduled just past RunTrigger.Settle
        // so the press is looked at again.
        if (settling) OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50, _ => ExpireSolution(recompute: false));

        // Takes a finished run's result once; a result replaces Changes, while an error only
        // replaces Status and keeps the earlier lines.
        if (_work.TryTake(out var changes, out var error))
        {
            if (changes is not null)
            {
                _changes = changes;
                _status = $"{changes.Count} render{(changes.Count == 1 ? "" : "s")} done";
            }

            if (error is not null) _status = RenderJob.Explain(error, "Click Apply again");
        }

        var ids = Ids(data, out var problem);
        var update = Update(shouldFavourite ? favourite : null, rating, reasons, note, shouldPublish ? publish : null, out var updateProblem);
        // With no ids, this says whether Results is unconnected or still waiting on upstream data.
        var waiting = ids.Count > 0 ? null
            : Params.Input[0].SourceCount == 0 ? NextStep.Say("Connect Results: the renders to change, from prilalor Render or prilalor Library.")
            : Messages.Waiting(Params.Input[0], "renders", null);
        // An id problem wins; otherwise a next-step hint from Update yields to the Results waiting
        // message, while a real input error beats waiting.
        problem ??= NextStep.Is(updateProblem) ? waiting ?? updateProblem : updateProblem ?? waiting;
        if (problem is null && ids.Count > MaxPerPress) problem = $"At most {MaxPerPress} renders a press; {ids.Count} are connected.";
        // A press while work is running, or with any problem, starts nothing.
        if (trigger && problem is null && update is not null && !_work.Busy)
        {
            // Sign-in is checked before starting, so a signed-out user gets the sign-in step
            // instead of a failed run.
            if (!Store.Load().SignedIn)
            {
                _status = NextStep.SignIn;
            }
            else
            {
                _status = null;
                _work.Start(this, ct => ApplyAsync(ids, update, ct));
            }
        }

        if (problem is not null) Messages.Problem(this, problem);
        else if (_status == NextStep.SignIn) Messages.Problem(this, _status);
        // The warning is raised when a line holds the " not changed: " text that ApplyAsync writes
        // for a failed render.
        if (_status is not null && _changes.Any(c => c.Contains(" not changed: ")))
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Some renders were not changed: see Changes.");
        Message = _work.Busy ? "Changing…" : "free";

        da.SetDataList(0, _changes);
        // Busy wins, then the last run's status, then the problem, then the hint to click Apply.
        da.SetData(1, _work.Busy ? "Changing…" : _status ?? (problem is null ? "Click Apply on this component to change them." : problem));
    }

    /// <summary>The change, one render at a time; a render that could not be changed is a line of Changes, only being signed out is an error.</summary>
    static async Task<IReadOnlyList<string>> ApplyAsync(IReadOnlyList<string> ids, RenderUpdate update, CancellationToken ct)
    {
        var lines = new List<string>();
        foreach (var id in ids)
        {
            // Cancellation is checked between renders, so renders already changed stay changed.
            ct.ThrowIfCancellationRequested();
            // The filter lets a SIGNED_OUT error escape and end the whole run as an error, while
            // any other failure becomes that render's line and the loop goes on.
            try
            {
                var done = await Api.UpdateRenderAsync(id, update, ct).ConfigureAwait(false);
                lines.Add(done.RenderId + ": " + (done.Changes.Count == 0 ? "nothing to change" : string.Join("; ", done.Changes)));
            }
            catch (PrilalorException e) when (e.Code != "SIGNED_OUT")
            {
                lines.Add(id + " not changed: " + e.Message);
            }
        }

        return lines;
    }

    /// <summary>The render ids among the data, trimmed and in order, without repeats; prilalor Results or typed ids.</summary>
    static IReadOnlyList<string> Ids(IEnumerable<IGH_Goo> data, out string? problem)
    {
        problem = null;
        var ids = new List<string>();
        foreach (var goo in data)
        {
            // A Result with no value falls to the discard case and yields "", which is flagged
            // below; a null item yields null and is skipped.
            var id = goo switch
            {
                PrilalorResultGoo { Value: { } outcome } => outcome.RenderId,
                GH_String text => text.Value?.Trim(),
                GH_Integer integer => integer.Value.ToString(CultureInfo.InvariantCulture),
                null => null,
                _ => ""
            };
            if (id is null) continue;
            // Only all-digit ids are kept, so " 42 " trims to "42" and passes, while "abc" is
            // reported; only the first problem is kept, and good ids are still gathered.
            if (id.Length == 0 || !id.All(char.IsDigit))
            {
                problem ??= goo is PrilalorResultGoo
                    ? "An adjusted, flipped or cropped image is a library image, not a render: it has no favorite or rating."
                    : $"Results takes prilalor Results or render ids, not {Messages.Describe(goo)}.";
            }
            else if (!ids.Contains(id)) ids.Add(id);
        }

        return ids;
    }

    /// <summary>What the inputs say as one change, or why they cannot: a rating of up or down optionally with its reasons, or clear; publishing the render or taking it back down.</summary>
    internal static RenderUpdate? Update(bool? favourite, string? rating, IReadOnlyList<string> reasons, string? note, bool? publish,
        out string? problem)
    {
        problem = null;
        // A missing rating becomes "", meaning no rating change, and case is ignored, so "Down"
        // counts as "down".
        var rate = (rating ?? "").Trim().ToLowerInvariant();
        // Reasons are trimmed, lowercased, stripped of blanks and deduplicated, so [" A", "a", ""]
        // becomes ["a"].
        var chosen = reasons.Select(r => (r ?? "").Trim().ToLowerInvariant()).Where(r => r.Length > 0).Distinct().ToList();
        var unknown = chosen.FirstOrDefault(r => !RatingChange.DownReasons.Contains(r));
        // The checks run in order, and only the first failure is reported.
        if (rate is not ("" or "up" or "down" or "clear")) problem = $"Rating \"{rating}\" is not up, down or clear.";
        else if (unknown is not null) problem = $"Reason \"{unknown}\" is not one of: {string.Join(", ", RatingChange.DownReasons)}.";
        else if (rate != "down" && (chosen.Count > 0 || !string.IsNullOrWhiteSpace(note))) problem = "Reasons and Note go with a Rating of down.";
        if (problem is not null) return null;
        // Up or down becomes a RatingChange; clear travels as its own flag; "" gives neither.
        var update = new RenderUpdate(favourite, rate is "up" or "down" ? new RatingChange(rate, chosen, note) : null, rate == "clear", publish);
        if (update.IsEmpty) problem = NextStep.Say("Connect Favorite, Rating or Publish: what to change.");
        return update.IsEmpty ? null : update;
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        InputLists.AppendMenu(this, menu);
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        _work.Cancel();
        base.RemovedFromDocument(document);
    }
}
