using Eto.Drawing;
using Eto.Forms;
using Prilalor.Capture;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Core.Jobs;
using static Prilalor.Core.Services;
using Rhino;
using Rhino.UI;
using System.Globalization;

namespace Prilalor.RhinoPlugin;

public sealed partial class PrilalorPanel : Panel, IPanel, ILargeViewerHost
{
    /// <summary>
    /// Sends a press again: re-checks the sign-in and the keys, and asks again
    /// only when the count changed. Nothing is re-read off the model.
    /// </summary>
    void SendAgain(SentPress sent, int? perRender)
    {
        if (!SignedIn)
        {
            SignIn();
            ShowRenderReady();
            return;
        }

        // Keys from an earlier sign-in session may belong to a press the service is still running,
        // so the user is warned before a second charge and new keys are taken.
        if (!RememberedKeys.Session.Current(sent.Keys))
        {
            if (!Confirm("Before you signed in again, a press of yours may still have been running on prilalor. Look in Result and your prilalor library first. Press again? This may charge again."))
            {
                Say("Not rendered: you said No. Nothing was spent.", fault: false);
                return;
            }

            // Cleared before taking fresh keys so the next send under this session is not asked
            // again.
            RememberedKeys.ClearSessionChange();
            sent = sent with { Keys = RememberedKeys.Session.Fresh() };
        }

        // The bill the press was told about is the one it spends, unless the count was chosen again.
        PressPlan plan = perRender is { } number && number != sent.Plan.PerRender
            ? sent.Plan with { PerRender = number }
            : sent.Plan;

        // The bill is asked about again only when the count differs from the one already
        // confirmed; an unchanged plan stays the same instance, so ReferenceEquals tells the two
        // apart.
        if (!ReferenceEquals(plan, sent.Plan) && plan.NeedsConfirmation && !Confirm(plan.Question))
        {
            Say("Not rendered: you said No. Nothing was spent.", fault: false);
            return;
        }

        // The starting state is set before Send so the panel already shows the press as starting
        // while the capture is turned into a preview.
        _renderSaid = null;
        _starting = true;
        _startingNote = null;
        ShowRenderReady();
        Send(sent with { Plan = plan });
    }

    /// <summary>Sends a press that was captured and asked about.</summary>
    void Send(SentPress sent)
    {
        (CapturedImage grab, RenderBrief brief, PressPlan plan, string folder, PressKeys keys) = sent;
        _starting = true;
        ShowPreview(grab);
        ForgetProblem();
        // Before is attempted first so a capture Eto cannot decode leaves _startingBefore null
        // rather than throwing on the second decode.
        Eto.Drawing.Bitmap? before = Before(grab);
        // The bitmap of the previous press is released before being replaced; _startingBefore
        // holds its own decode, separate from the one handed to the job views.
        _startingBefore?.Dispose();
        _startingBefore = before is null ? null : new Eto.Drawing.Bitmap(grab.Png);

        OpenResultForPress();
        ShowNow();
        // A fresh object per press is the identity token: later callbacks compare it with _press
        // by reference and drop their UI effects once a newer press has replaced it.
        object press = new();
        _press = press;
        CancellationTokenSource remove = new();
        RenderDetails details = new(brief.Prompt, brief.Mode ?? brief.Expert, brief.Engine, grab.ViewName);

        // The worker runs off the UI thread; every panel change inside it goes through Post, so
        // only the captured press token, not the live _press field, says which press it belongs
        // to.
        _ = Task.Run(() => RenderPressAsync(press, sent, remove, before, details));
    }

    /// <summary>Where the wire-time events of this press go: the worker to the panel.</summary>
    Action<IReadOnlyList<long>> PressJobs(CancellationTokenSource? remove, Eto.Drawing.Bitmap? before) =>
        jobs => Post(() =>
        {
            // Called once per batch of job ids; every job of one press shares the same removal
            // source and the same before-image.
            foreach (long id in jobs)
            {
                _pressJobs.Add(id);
                if (remove is not null)
                    _removals[id] = remove;

                // The copy taken before anything changed, for the press's own view.
                if (before is not null)
                    _befores[id] = before;
            }

            ShowProgress();
        });

    void PressEnded(object press, PressResult result, string folder, RenderDetails details)
    {
        if (result.Failed == 0)
        {
            Ended(press, PanelRender.Finished(result), fault: false, retry: null);
            ShowPressResult(press, result);
            return;
        }

        (string text, PressNext next) = PanelProblems.Ended(result);
        if (next == PressNext.TryAgain)
            Ended(press, text, fault: true, retry: RenderClicked);
        else if (next == PressNext.KeepWaiting)
            Ended(press, text, fault: true, retry: () => KeepWaiting(result, folder, details), action: "Keep waiting");
        else
            Ended(press, text, fault: true, retry: null);

        ShowPressResult(press, result);
    }

    /// <summary>Waits on for the jobs a failed press left behind, as a press of its own.</summary>
    void KeepWaiting(PressResult lost, string folder, RenderDetails details)
    {
        // With no job left to resume there is nothing to wait for, and no press is started.
        if (lost.Resume.Count == 0)
            return;

        // A new token, never stored in _press, so this wait cannot take over or reset the starting
        // state of a press the user began meanwhile.
        object press = new();

        _ = Task.Run(async () =>
        {
            try
            {
                PressResult result = await RhinoRender.ResumeAsync(
                    lost.Resume, lost.ResumeNames, folder, details,
                    PressJobs(remove: null, before: null), lost.RetryWouldRepay)
                    .ConfigureAwait(false);
                Post(() => PressEnded(press, result, folder, details));
            }
            catch (Exception error)
            {
                Post(() => Ended(press, PanelProblems.Of(error, false).Text, fault: true, retry: null));
            }
        });

        ShowNow();
    }

    /// <summary>The shown capture as Eto renders it, for the press's own view.</summary>
    static Eto.Drawing.Bitmap? Before(CapturedImage grab)
    {
        try { return new Eto.Drawing.Bitmap(grab.Png); }
        catch (Exception) { return null; }
    }

    void Progressed(object press, PressProgress p)
    {
        // Progress from a press that has been superseded, or that already left the starting state,
        // is ignored so it cannot overwrite the newer press's note.
        if (!ReferenceEquals(press, _press) || !_starting)
            return;

        // Sent: the wait takes over from the preview, which is an attachment.
        if (p.Stage >= Stage.Rendering || p.Stage == Stage.Queued)
        {
            Started(press);
            Say(null, false);
            ShowNow();
            return;
        }

        _startingNote = StageText.Status(p.Stage);
        ShowRenderReady();
        ShowProgress();
    }

    /// <summary>
    /// Re-enables the controls and puts the last outcome in Say.
    /// </summary>
    void Ended(object press, string said, bool fault, Action? retry, string? action = null)
    {
        if (fault)
            Failed(said, retry, fault: true, action: action);

        // A superseded press still reports its failure through Failed above, but must not clear
        // the starting state or the message of the press now running.
        if (!ReferenceEquals(press, _press))
        {
            ShowNow();
            return;
        }

        Started(press);
        // The removed-before-start text is the one non-fault outcome that is still worth saying;
        // any other success clears the message.
        Say(fault || said == "Removed before it started. Nothing was charged." ? PanelProblems.Words(said) : null, fault);
        ShowNow();
    }

    /// <summary>Lands a finished press on the correct Result view.</summary>
    void ShowPressResult(object press, PressResult result)
    {
        // A press with no outcomes has nothing to land on, so the Result view is left where it is.
        if (result.Outcomes.Count == 0)
            return;

        ShowSession();
        // Only the current press scrolls Result, and only when the user is looking at it.
        if (!ReferenceEquals(press, _press) || _tabState.Current != PanelTab.Result)
            return;

        // Scrolling waits for the layout that ShowSession changed; the panel may be disposed by
        // the time it runs.
        SafeEvent.Post("PrilalorPanel.RenderPress", () =>
        {
            if (!_disposed)
                _resultPage.ScrollTop();
        });
    }

    void Started(object press)
    {
        if (!ReferenceEquals(press, _press))
            return;
        _starting = false;
        _startingNote = null;
    }

    /// <summary>Has the service describe the chosen view and puts that in the prompt.</summary>
    void WritePrompt()
    {
        // A second describe while one is running is ignored, since both would write the prompt.
        if (!SignedIn || _describing)
            return;

        PanelRenderRequest request = RenderRequest;
        // A blank or whitespace-only prompt is replaced without asking.
        if (request.Prompt.Trim().Length > 0
            && Dialogs.ShowMessage("Replace your prompt with one prilalor writes from the view?", "prilalor",
                ShowMessageButton.YesNo, ShowMessageIcon.Question) != ShowMessageResult.Yes)
            return;

        if (Doc is not { } doc)
        {
            Say("Open a Rhino model first: prilalor describes one of its views.", true);
            return;
        }

        CapturedImage grab;
        try
        {
            // Captured at a 1024-pixel long edge for describing, larger than the 512 used by the
            // preview.
            grab = RhinoRender.Capture(doc, request, PanelRender.DescribeWidth);
        }
        catch (Exception error)
        {
            Say(error is InvalidOperationException ? error.Message : "Rhino could not capture the view: " + error.Message, true);
            return;
        }

        ShowPreview(grab);
        _describing = true;
        _renderSaid = null;
        ShowRenderReady();
        string expert = PanelRender.DescribeExpert(request);

        Background(async ct =>
        {
            string prompt = await RhinoRender.DescribeAsync(grab, expert, ct).ConfigureAwait(false);
            Post(() =>
            {
                _describing = false;
                _prompt.Value = prompt;
            });
        }, error =>
        {
            _describing = false;
            Say(PanelProblems.Of(error, false).Text, true);
        });
    }

    // =====================================================================
    // The Reference images section of Render: the pictures a render follows,
    // each with the role it plays and a remove button.
    // =====================================================================

    void BuildRenderRefs()
    {
        _addReference.Click += (_, _) => PickReferences();
        _addReference.Dropped += (_, paths) => AddReferencePaths(paths);
        _addReference.Pasted += (_, _) => PasteReference();
        ShowReferences();
    }

    Control ReferencesSection()
    {
        _referenceRows = new Section(_referenceList) { Visible = _references.Count > 0 };
        return Group(
            new TableLayout(new TableRow(
                new TableCell(PanelStyle.Short("Reference images", true), false),
                new TableCell(null, true),
                new TableCell(_referenceCount, false)))
            { Spacing = new Size(8, 0) },
            PanelStyle.Text(
                "Images the render follows: a style, a material, the light or a colour. Pick each one's role.",
                quiet: true),
            _referenceRows,
            _addReference,
            _referenceNote);
    }

    void PickReferences()
    {
        using OpenFileDialog dialog = new() { Title = "Add reference images", MultiSelect = true };
        dialog.Filters.Add(new FileFilter("Images (PNG, JPEG, WebP)", PanelRender.ReferenceExtensions));
        if (dialog.ShowDialog(this) != DialogResult.Ok)
            return;

        // Some platforms leave Filenames empty for a single pick, so FileName is the fallback.
        List<string> chosen = dialog.Filenames?.ToList() is { Count: > 0 } many
            ? many
            : [dialog.FileName];
        AddReferencePaths(chosen);
    }

    /// <summary>
    /// The one place paths from the dialog, a drop and a paste all arrive.
    /// An image that cannot be read is reported by name.
    /// </summary>
    void AddReferencePaths(IEnumerable<string> paths)
    {
        List<string> unreadable = [];
        List<string> candidates = [];
        foreach (string path in paths.Where(p => !string.IsNullOrEmpty(p)))
        {
            if (!PanelRender.IsReferenceFile(path))
            {
                candidates.Add(path);
                continue;
            }
            // Every readable path goes to AddReferences, which decides what is kept.
            try { candidates.Add(ImageFiles.FromFile(path).Path); }
            catch (InvalidOperationException error) { unreadable.Add(Path.GetFileName(path) + ": " + error.Message); }
        }

        // One place decides what a reference set is: duplicates, the guessed
        // role and the engine's cap. An unreadable file is never added, but is
        // reported alongside any the set could not take.
        IReadOnlyList<PanelReference> kept = PanelRender.AddReferences(
            _references, candidates, PanelRender.MaxReferences(_catalog), unreadable);
        // Replaced in place because rows and handlers hold this same list.
        _references.Clear();
        _references.AddRange(kept);
        ShowReferences();
        if (unreadable.Count > 0)
            _referenceNote.Say(string.Join("\n", unreadable), fault: true);
        FormChanged();
    }

    /// <summary>
    /// An image on the clipboard becomes a file in the cache, then is added like any other.
    /// </summary>
    void PasteReference()
    {
        try
        {
            if (new Clipboard().Image is not Bitmap clipboard)
            {
                _referenceNote.Say("The clipboard has no image to paste.", fault: true);
                return;
            }

            // Pasted images need a real file because references are stored and sent by path.
            string folder = Path.Combine(Cache.Root, "references");
            Directory.CreateDirectory(folder);
            // Named to the second, so two pastes within one second write the same file.
            string path = Path.Combine(folder, "pasted-" +
                DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png");
            clipboard.Save(path, ImageFormat.Png);
            AddReferencePaths([path]);
        }
        catch (Exception error)
        {
            _referenceNote.Say("That image could not be pasted: " + error.Message, fault: true);
        }
    }

    /// <summary>Restored references from when the panel last showed this document.</summary>
    void SetReferences(IEnumerable<PanelReference> references)
    {
        _references.Clear();
        _references.AddRange(references);
        ShowReferences();
    }

    void ShowReferences()
    {
        // The row controls are collected before the list is cleared, since clearing drops the
        // references to them.
        List<Control> rows = _referenceList.Items.Select(i => i.Control).Where(c => c is not null).ToList();
        DisposeReferenceThumbs();
        _referenceList.Items.Clear();
        foreach (Control row in rows)
            row.Dispose();

        for (int i = 0; i < _references.Count; i++)
            _referenceList.Items.Add(ReferenceRow(i));

        // Shown only when there is at least one reference, matching the initial visibility.
        _referenceRows.Showing = _references.Count > 0;
        _referenceCount.Text = PanelRender.ReferenceCount(_references.Count, _catalog).TrimEnd('.');

        int maximum = PanelRender.MaxReferences(_catalog);
        _addReference.Enabled = _references.Count < maximum;
        // A cap of zero means this engine takes no references, so the tooltip explains that
        // instead.
        _addReference.ToolTip = maximum <= 0
            ? PanelRender.ReferenceCount(0, _catalog)
            : _references.Count >= maximum
                ? $"This engine takes up to {maximum}."
                : "A PNG, JPEG or WebP whose style, material or light the render follows.";
        ShowReferenceNote();
        ShowMoreHeader();
    }

    Control ReferenceRow(int index)
    {
        PanelReference reference = _references[index];

        ImageView thumbnail = new() { Size = new Size(ThumbSide, ThumbSide) };
        _referenceThumbs.Add(thumbnail);
        // The decode may finish after the row is rebuilt; the disposed check keeps it off a dead
        // view.
        _images.Load("ref", reference.Path, 80, bitmap =>
        {
            if (!thumbnail.IsDisposed)
                thumbnail.Image = bitmap;
        }, false);

        ChoiceDropDown role = new() { ToolTip = "What this image gives the render." };
        role.Fill(PanelRender.Roles, reference.Role, false);
        role.ValueChanged += (_, _) =>
        {
            // A role chosen from an open list may arrive after the row was removed.
            if (index >= _references.Count)
                return;

            _references[index] = _references[index] with { Role = role.Value };
            FormChanged();
        };

        // Removed through the post: the handler runs inside the button's own
        // click, and removing rebuilds the rows the button sits in.
        IconButton remove = new(PanelIcon.Remove, "Remove this reference");
        remove.Click += (_, _) => SafeEvent.Post(GetType().Name + ".RenderRefs", () => RemoveReference(index));

        // A missing file is the one fault worth saying out loud: it would otherwise
        // surface only after the press, as one of the engine's per-reference errors.
        Label name = PanelStyle.AlignLeft(new Label
        {
            Text = PanelText.Short(Path.GetFileName(reference.Path), 32),
            Wrap = WrapMode.Character,
            ToolTip = reference.Path,
            TextColor = PanelStyle.Ink
        });
        if (!File.Exists(reference.Path))
            name.TextColor = PanelStyle.Fault;

        return new TableLayout(new TableRow(
            new TableCell(thumbnail, false),
            new TableCell(new StackLayout
            {
                Spacing = 4,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { name, role }
            }, true),
            new TableCell(remove, false)))
        { Spacing = new Size(8, 0) };
    }

    void RemoveReference(int index)
    {
        if (_disposed || index < 0 || index >= _references.Count)
            return;
        _references.RemoveAt(index);
        _referenceNote.Text = "";
        ShowReferences();
        FormChanged();
    }

    /// <summary>
    /// Restyle copies a picture rather than using it as a reference, so it takes
    /// one image and nothing steers it: say that instead of sending a picture
    /// whose role does nothing.
    /// </summary>
    void ShowReferenceNote()
    {
        // Only the mode part of the parsed pick decides; style_transfer is the restyle mode.
        bool restyle = RenderPress.ParseMode(_modePick.Value) is { Item2: "style_transfer" };
        _referenceNote.TextColor = PanelStyle.Quiet;
        _referenceNote.Text = restyle
            ? _references.Count == 0
                ? "Restyle needs one: the render takes its style from the first image here."
                : "Restyle takes its style from " + Path.GetFileName(_references[0].Path) + "."
            : "";
    }

    void DisposeReferenceThumbs()
    {
        // A row can still hold a decode that started before it was rebuilt; the
        // cache's own disposal runs when this panel closes, after everything else.
        foreach (ImageView thumb in _referenceThumbs)
            thumb.Image = null;
        _referenceThumbs.Clear();
    }

    // =====================================================================
    // The look of the render: the editions of the chosen mode as large tiles on Render.
    // =====================================================================

    void BuildRenderStyle()
    {
        foreach (StyleTile tile in StyleTiles.All)
        {
            StyleTileView view = new(tile);
            view.Click += (_, _) => PickStyle(view.Tile.Id);
            _styleTiles[tile.Id] = view;
        }

        ShowStyleTiles();
    }

    /// <summary>The tiles under the mode, above the style's notes and More.</summary>
    Control StyleSection()
    {
        return Group(_styleGrid, _styleNote);
    }

    void ShowStyleTiles()
    {
        IReadOnlyList<StyleTile> tiles = StyleTiles.ForExpert(_modePick.Value);
        // The tile ids in order form the signature; an unchanged list skips the rebuild.
        string signature = string.Join(",", tiles.Select(t => t.Id));

        _styleNote.Text = tiles.Count == 0
            ? "Restyle takes its look from your first reference image: add it under Reference images."
            : "";

        // Flipping between renderer and editor must not rebuild or repaint the grid:
        // the cells keep their views (and their selection), only the host changes.
        if (signature == _tilesFor && _styleGrid.Content is not null)
            return;

        _tilesFor = signature;
        TableLayout grid = new() { Spacing = new Size(8, 8) };

        // Detach first: a pooled view moving between tables must be unparented
        // before its new parent takes it.
        foreach (StyleTileView view in _styleTiles.Values)
            view.Detach();

        // Two tiles per row, so five tiles make three rows, the last with one tile and one empty
        // cell.
        for (int i = 0; i < tiles.Count; i += TileColumns)
        {
            TableRow row = new();
            for (int column = 0; column < TileColumns; column++)
                row.Cells.Add(i + column < tiles.Count
                    // An empty cell still takes half the width, so an
                    // odd tile stays the size of its tile-pair partner.
                    ? new TableCell(_styleTiles[tiles[i + column].Id], true)
                    : new TableCell(null, true));
            grid.Rows.Add(row);
        }

        Control? previous = _styleGrid.Content;
        _styleGrid.Content = tiles.Count == 0 ? null : grid;
        _styleGrid.Visible = tiles.Count > 0;

        // Disposing the detached layout releases its cells; the pooled views
        // survive it and are reused on the next showing.
        if (previous is TableLayout spent)
        {
            spent.Rows.Clear();
            spent.Dispose();
        }
    }

    /// <summary>Chooses a tile's edition, or back to the mode's default.</summary>
    void PickStyle(string id)
    {
        // Clicking the selected tile again clears it, falling back to the mode's default.
        ShowStyle(_style == id ? null : id);
        FormChanged();
    }

    /// <summary>Marks the tile the edition is, on the pooled tiles.</summary>
    void ShowStyle(string? id)
    {
        // Normalize may map the id to another one, so selection compares with the stored result.
        _style = StyleTiles.Normalize(id);
        foreach (StyleTileView view in _styleTiles.Values)
            view.Selected = view.Tile.Id == _style;
        ShowMoreHeader();
    }

    void DisposeStyleTiles()
    {
        // The grid is usually attached (so there is nothing to do), or detached
        // with a stale layout the next ShowStyleTiles disposes through Rows.
        foreach (StyleTileView view in _styleTiles.Values)
            if (view.Parent is null)
                view.Dispose();
    }

    // =====================================================================
    // The picture of what gets sent: the live Rhino view, the picker and the read-out.
    // =====================================================================

    /// <summary>True while the Render page is the one on screen, the only time the preview reads Rhino.</summary>
    bool RenderShowing => _built && SignedIn && _tabState.Current == PanelTab.Render;

    void BuildRenderView()
    {
        FillViewLists(modes: true);
        _viewPick.ValueChanged += (_, _) => { CapturePreview(); FormChanged(); };
        _displayPick.ValueChanged += (_, _) => { CapturePreview(); FormChanged(); };
        _refreshPreview.Click += (_, _) => { FillViewLists(modes: true); CapturePreview(); };

        // Even when nothing changes a button click repaints nothing, so an unchanging
        // view gives no way to ask once a miss has put the placeholder up.
        _previewView.MouseUp += (_, e) => { e.Handled = true; CapturePreview(); };
        _previewView.Show(null, "The view shows here");
        BuildFrame();
    }

    /// <summary>The View-and-display picker rows and the preview, over the frame-size rows.</summary>
    Control RenderViewSection() => Group(
        _previewView,
        _previewNote,
        Field("View", new TableLayout(new TableRow(new TableCell(_viewPick, true), _refreshPreview)) { Spacing = new Size(8, 0) }),
        FrameRow(),
        Field("Display", _displayPick));

    /// <summary>
    /// Refills the two lists without touching what the user already chose.
    /// </summary>
    void FillViewLists(bool modes)
    {
        try
        {
            _viewPick.Fill(RhinoRender.Views(Doc), _viewPick.Value, true);
            if (modes)
                _displayPick.Fill(RhinoRender.DisplayModes(), _displayPick.Value, true);
        }
        catch (Exception error)
        {
            RhinoApp.WriteLine($"prilalor panel: {error.Message}");
        }
    }

    // =====================================================================
    // The live viewport under the frame on the Render page.
    // =====================================================================

    void RequestPreview() => _watch.Forget();

    /// <summary>Folds what moved or was edited since the last pass into at most one re-capture, well after it stops changing.</summary>
    void WatchPreview(DateTimeOffset now)
    {
        // Nothing is captured while a Rhino command runs, the page is hidden or no view is active.
        if (!_formLoaded || !RenderShowing || Doc is not { Views.ActiveView: not null } doc || Rhino.Commands.Command.InCommand())
            return;

        FillViewLists(modes: false);

        string stamp = Stamp(doc);
        switch (_watch.Look(stamp, now))
        {
            // A reset recaptures at once when there is no image yet or the view is not a named
            // one; otherwise it only marks the picture stale.
            case PreviewNext.Capture when !_previewView.HasImage || !RhinoRender.IsNamedView(doc, RenderRequest.View):
                CapturePreview(stamp);
                return;
            case PreviewNext.Stale:
            case PreviewNext.Capture:
                _previewView.Stale = true;
                return;
            default:
                _previewView.Stale = false;
                return;
        }
    }

    string Stamp(RhinoDoc doc)
    {
        PanelRenderRequest request = RenderRequest;
        return
            $"{ViewTarget.Fingerprint(doc, request.View)}|{request.DisplayMode}|{request.Aspect}|{_modelEdits}";
    }

    /// <summary>
    /// Grabs the view as Rhino draws it, at a smaller long edge than a real capture
    /// so each refresh stays cheap. Nothing is rendered.
    /// </summary>
    /// <remarks>
    /// <paramref name="stamp"/> is the state already measured by the one deciding this
    /// capture, and passing it here spares a fresh fingerprint walk of the whole model.
    /// </remarks>
    void CapturePreview(string? stamp = null)
    {
        if (!RenderShowing)
            return;

        if (Doc is not { } doc)
        {
            ShowPreviewProblem("Open a model to render one of its views.");
            return;
        }

        try
        {
            // A capture requested directly measures its own stamp so the watcher records what it
            // saw.
            stamp ??= Stamp(doc);
            // 512 pixels keeps each refresh cheap compared with a real capture.
            ShowPreview(RhinoRender.Capture(doc, RenderRequest, PanelRender.PreviewWidth));
            _watch.Captured(stamp);
        }
        catch (Exception error)
        {
            ShowPreviewProblem(error is InvalidOperationException ? error.Message : "Rhino could not capture the view: " + error.Message);

            // Marked as seen all the same, so a view that cannot be captured
            // is not tried again on every pass.
            if (stamp is not null)
                _watch.Captured(stamp);
        }
    }

    void ShowPreview(CapturedImage grab)
    {
        Eto.Drawing.Bitmap? bitmap;
        try { bitmap = new Eto.Drawing.Bitmap(grab.Png); }
        catch (Exception) { bitmap = null; }
        _previewView.Show(bitmap, bitmap is null ? "No preview" : "");
        _previewView.ToolTip = grab.ViewName + ", as prilalor is sent it. Click to capture it again.";
        _previewNote.Text = "";
    }

    /// <summary>Replaces the picture with words when no preview can be taken.</summary>
    void ShowPreviewProblem(string text)
    {
        _previewView.Show(null, "No preview");
        _previewNote.Say(text, fault: true);
    }

    // =====================================================================
    // The Result page: the latest result, the session's other results and the empty state.
    // =====================================================================

    /// <summary>The item on Result, for callers outside this partial.</summary>
    internal HistoryItem? ShownItem => _shown;

    void BuildResult()
    {
        _latest.Open += (_, _) => OpenLatest();
        _latestView.Click += (_, _) => OpenLargeViewer();
        _latestPlace.Click += (_, _) => Say(ResultFiles.Place(Doc, _shown));
        _latestSave.Click += (_, _) =>
        {
            if (ResultFiles.Save(this, _shown) is { } saved)
                Say(saved);
        };
        _emptyStart.Click += (_, _) => ShowTab(PanelTab.Render);
        _emptyHistory.Click += (_, _) => ShowTab(PanelTab.History);
        _emptyExamples.Click += (_, _) => ExamplesContext().Show(_emptyExamples);
    }

    /// <summary>
    /// The latest result with its actions, the session's earlier results, and the
    /// empty state; rebuilt whenever it is shown.
    /// </summary>
    Column ResultPage()
    {
        _olderSection = new Section(Group(
            Left(PanelStyle.Short("Earlier this session", false)),
            _sessionGrid))
        { Visible = false };
        _resultBody = new Section(new Column(Between,
            Group(
                _latest,
                new TableLayout(new TableRow(
                    new TableCell(Left(_latestView), true),
                    new TableCell(_latestPlace, false),
                    new TableCell(_latestSave, false)))
                { Spacing = new Size(4, 0) },
                _latestPrompt,
                _latestCaption,
                _resultSaid),
            _olderSection))
        { Visible = false };
        _resultEmpty = new Section(new Column(Side,
            EmptyState.Build(EmptyGlyph.ImagePlus, "Your first render", "Pick a view and a style on Render, then click Render. It takes about a minute, and you can keep modelling.", _emptyStart, _emptyHistory, new StepsStrip(new[] { "View", "Style", "Render" })),
            Left(_emptyExamples),
            _exampleStatus));

        Column page = new(Between,
            ProgressSection(),
            _resultEmpty,
            _resultBody);
        ShowSession();
        return page;
    }

    /// <summary>An Eto context menu filled with the same examples as the empty state's button.</summary>
    ContextMenu ExamplesContext()
    {
        ContextMenu menu = new();

        // Populate by letting ExamplesMenu build it, then moving its items across.
        ButtonMenuItem source = ExamplesMenu();
        // The items are copied to a list and cleared from the source first, since a menu item can
        // belong to only one parent.
        List<MenuItem> items = source.Items.ToList();
        source.Items.Clear();
        foreach (MenuItem item in items)
            menu.Items.Add(item);

        return menu;
    }
}
