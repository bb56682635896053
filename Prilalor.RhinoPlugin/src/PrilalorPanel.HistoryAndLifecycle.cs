using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Prilalor.RhinoPlugin;

public sealed partial class PrilalorPanel : Panel, IPanel, ILargeViewerHost
{
    // ---------- Welcome ----------

    private void SignIn()
    {
        // Signing in again while waiting cancels the wait.
        if (_signInCts is { } waiting)
        {
            // A second click while a sign-in is pending only cancels it; SignInEnded then clears
            // the source and restores the row, so no new sign-in starts here.
            waiting.Cancel();
            return;
        }

        // Linked to the panel's lifetime, so disposing the panel also cancels a pending sign-in.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        _signInCts = cts;
        // Start of the wait that WatchSignIn measures against SignInPatience.
        _signInSince = DateTimeOffset.UtcNow;
        _signInSlow = false;
        ShowSignIn(null);
        Background(
            async ct =>
            {
                await Services.Auth.SignInAsync(cts.Token).ConfigureAwait(false);
                Post(() => SignInSucceeded(cts));
            },
            e => SignInFailed(cts, e));
    }

    private void SignInEnded(string problem)
    {
        // Clearing the source marks the end of the sign-in, so the next SignIn starts afresh
        // instead of cancelling.
        _signInCts?.Dispose();
        _signInCts = null;
        ShowSignIn(problem);
        ShowRenderReady();
    }

    /// <summary>
    /// Once signing in has taken longer than <see cref="SignInPatience"/>,
    /// the sign-in row is shown again, once.
    /// </summary>
    private void WatchSignIn(DateTimeOffset now)
    {
        // Runs on every tick; _signInSlow keeps the row from being shown again on each later tick.
        if (!SigningIn || _signInSlow || now - _signInSince < SignInPatience)
        {
            return;
        }

        _signInSlow = true;
        ShowSignIn(null);
    }

    private void SignOut()
    {
        try
        {
            Services.Auth.SignOut();
        }
        catch (Exception e)
        {
            // On failure the cached account stays as it was and no session change is raised.
            Hint("prilalor could not sign out on this computer: " + e.Message);
            return;
        }

        _accountInfo = null;
        _accountProblem = null;
        // Listeners, this panel's OnSessionChanged among them, reload for the signed-out state.
        Services.NotifySessionChanged();
    }

    #region History

    // The History tab is a grid of every render prilalor has made for this
    // person, however it was made.

    private void BuildHistory()
    {
        _seeAllOnline.Click += (_, _) => OpenLink("https://renderhub.example/library");
        _historyGoRender.Click += (_, _) => ShowTab(PanelTab.Render);
        _historyStudio.Click += (_, _) => OpenLink("https://renderhub.example/library");
    }

    /// <summary>The History tab.</summary>
    private Column HistoryPage()
    {
        _historyBody = new Section(
            new Column(Side, _grid, Left(_seeAllOnline)))
        { Visible = false };

        _historyEmpty = new Section(EmptyState.Build(
            EmptyGlyph.Grid,
            "No renders yet",
            "Every render you make, here, in Grasshopper or on renderhub.example, collects here, newest first.",
            _historyGoRender,
            _historyStudio,
            null))
        { Visible = false };
        _historyProblem.Retry += (_, _) => LoadHistory();
        _historyProblem.Dismissed += (_, _) => _historyProblem.Say(null, false);

        var page = new Column(Side,
            _historyStatus, _historyProblem, _historyEmpty, _historyBody);

        ShowHistory();
        return page;
    }

    /// <summary>
    /// Ask prilalor for the library.
    /// </summary>
    private void LoadHistory()
    {
        if (!SignedIn)
        {
            ShowHistory();
            return;
        }

        // Each load takes a new number; a failure is reported only if no later load has started
        // since.
        var load = ++_historyLoad;
        _historyStatus.Say(
            Services.History.Items.Count == 0 ? "Loading your renders…" : null, false);

        Background(ct => LoadHistoryAsync(ct, load),
            // A request that has been replaced is not a failure to report.
            e => { if (load == _historyLoad) { _historyProblem.Say(PanelProblems.Of(e).Text, true); _historyStatus.Say(null, false); } });
    }

    /// <summary>Rebuilds the grid from the shared history list.</summary>
    private void ShowHistory()
    {
        var items = Services.History.Items;

        // Makes sure every item has a tile before BuildGrid looks tiles up by id, and refreshes
        // each tooltip.
        foreach (var item in items)
        {
            Tile(item);
        }

        var ids = items.Select(i => i.RenderId).ToList();

        var width = HistoryWidth();
        // HistoryColumns is given the full width, sides included; TileWidth the width inside them.
        var columns = PanelTabs.HistoryColumns(width + Side * 2);
        var tileHeight = PanelTabs.TileHeight(PanelTabs.TileWidth(width, columns, 8));

        // The table is rebuilt only when the order of renders or the column count changed; a
        // height change alone just resizes the tiles.
        if (!ids.SequenceEqual(_gridIds) || columns != _gridColumns)
        {
            BuildGrid(ids, columns);
        }

        if (tileHeight != _tileHeight)
        {
            _tileHeight = tileHeight;
            foreach (var tile in _tiles.Values)
            {
                tile.Height = tileHeight;
            }
        }

        // Thumbnails are fetched only after LoadVisibleThumbs has run once, so nothing downloads
        // before the grid has been seen.
        if (_historySeen)
        {
            LoadVisibleThumbs();
        }

        ShowSections();
    }

    /// <summary>
    /// What the History tab has left of its row. The panel edge costs
    /// the scrollbar on WPF (18) and the tab's own sides (16 each).
    /// </summary>
    private int HistoryWidth()
    {
        var usable = _historyPage?.Scroll.ClientSize.Width ?? 0;
        if (Eto.Platform.Instance.IsWpf)
        {
            // WPF takes its scrollbar width out of the client area.
            usable -= 18;
        }

        // A width of 80 or less means the scroll is not laid out yet; 206 stands in for it. With
        // Side 16, 206 leaves 174 for tiles.
        return (usable > 80 ? usable : 206) - Side * 2;
    }

    /// <summary>Puts the tiles in a grid of the given number of columns.</summary>
    private void BuildGrid(List<string> ids, int columns)
    {
        _gridIds = ids;
        _gridColumns = columns;

        var table = new TableLayout { Spacing = new Size(8, 8) };
        // Rows of columns ids each; for example 7 ids in 3 columns make rows of 3, 3 and 1.
        for (var index = 0; index < ids.Count; index += columns)
        {
            var row = new TableRow();
            for (var column = 0; column < columns; column++)
            {
                if (index + column >= ids.Count)
                {
                    // Empty cells pad the last row so its tiles keep the same width as the rows
                    // above.
                    row.Cells.Add(new TableCell(null, scaleWidth: true));
                    continue;
                }

                var tile = _tiles[ids[index + column]];
                tile.Detach(); // Out of the old table before it joins the new one.
                row.Cells.Add(new TableCell(tile, scaleWidth: true));
            }

            table.Rows.Add(row);
        }

        // The old table is disposed only after the new one is in place and the tiles have left it,
        // so tiles still in use are not disposed with it.
        var old = _grid.Content;
        _grid.Content = table;

        // Tiles that left the library go too. A tile still in the list stays.
        foreach (var id in _tiles.Keys.Except(ids).ToList())
        {
            _tiles.Remove(id);
        }

        old?.Dispose();
    }

    /// <summary>Rebuilds the grid when the panel is wider or narrower than last time.</summary>
    private void ResizeHistory()
    {
        var width = HistoryWidth();
        var columns = PanelTabs.HistoryColumns(width + Side * 2);
        var tileHeight = PanelTabs.TileHeight(PanelTabs.TileWidth(width, columns, 8));

        // Called on resize; nothing is rebuilt unless the layout would actually change.
        if (columns != _gridColumns || tileHeight != _tileHeight)
        {
            ShowHistory();
        }
    }

    private ImageTile Tile(HistoryItem item)
    {
        // Keyed on the render, not the item object.
        var id = item.RenderId;
        if (!_tiles.TryGetValue(id, out var tile))
        {
            // Before the first layout _tileHeight is 0, so new tiles start 64 high until
            // ShowHistory sets the real height.
            tile = new ImageTile(id) { Height = _tileHeight > 0 ? _tileHeight : 64 };
            tile.Click += (_, _) =>
                ShowFromHistory(Services.History.Find(id) ?? item);
            tile.MenuRequested += (_, _) =>
                TileMenu(Services.History.Find(id) ?? item).Show(tile);
            _tiles[id] = tile;
        }

        // The prompt, when there is one, then the caption.
        var prompt = PromptText.ForDisplay(item.Prompt);
        // The prompt line is limited to 120 characters, to keep the tooltip short.
        tile.ToolTip = (prompt is { Length: > 0 } ? PanelText.Short(prompt, 120) + "\n" : "")
            + PanelText.Caption(item)
            + "\nClick to view it full size.";
        return tile;
    }

    /// <summary>
    /// Opens a render from History full size.
    /// </summary>
    private void ShowFromHistory(HistoryItem item)
    {
        LargeViewer.Open(this, item);
    }

    private static ButtonMenuItem MenuItem(string text, bool enabled, Action click)
    {
        var menuItem = new ButtonMenuItem { Text = text, Enabled = enabled };
        // The click runs through SafeEvent.Wrap rather than being attached directly.
        menuItem.Click += SafeEvent.Wrap<EventArgs>((_, _) => click());
        return menuItem;
    }

    /// <summary>The right-click menu of a tile, filled for this render.</summary>
    private ContextMenu TileMenu(HistoryItem item)
    {
        // One shared menu is refilled on each right-click, so its items always belong to the tile
        // that asked.
        _tileMenu.Items.Clear();
        _tileMenu.Items.Add(MenuItem("View full size", true, () => ShowFromHistory(item)));
        _tileMenu.Items.Add(UseSettingsItem(item));
        _tileMenu.Items.Add(MenuItem("Open in prilalor", CanOpenInPrilalor(item), () => OpenInPrilalor(item)));
        return _tileMenu;
    }

    private ButtonMenuItem UseSettingsItem(HistoryItem item)
    {
        // Disabled when the settings are not remembered for this document.
        var known = item is not null && HasSettingsOf(item.RenderId);
        var menuItem = MenuItem("Use these settings", known, () =>
        {
            // Checked again at click time, since the settings may be gone by then; the tab only
            // switches when they were applied.
            if (item is null || !UseSettingsOf(item.RenderId))
            {
                return;
            }

            ShowTab(PanelTab.Render);
        });
        menuItem.ToolTip = known
            ? "The view, prompt, style and settings that made this render, back on the Render tab."
            : "Only renders made from this panel remember their settings.";
        return menuItem;
    }

    /// <summary>Asks for the thumbnails of the tiles in the grid that have none yet.</summary>
    private void LoadVisibleThumbs()
    {
        _historySeen = true;
        foreach (var id in _gridIds)
        {
            // Tiles that already have an image, or whose render has left the list, are skipped.
            if (_tiles.TryGetValue(id, out var tile) && tile.Image is null &&
                Services.History.Find(id) is { } item)
            {
                LoadThumb(tile, item);
            }
        }
    }

    private void LoadThumb(ImageTile tile, HistoryItem item)
    {
        // A cached thumbnail first; without one, the render's picture on disk is used only when the
        // item has no thumbnail address.
        var path = Services.Cache.FindThumb(item.RenderId)
            ?? (item.ThumbnailUrl is null ? ResultFiles.PictureOf(item) : null);
        _images.Load("thumb", path, ThumbPixels, bitmap =>
        {
            // The tile may have been disposed with its grid before the image arrived.
            if (bitmap is not null && !tile.IsDisposed)
            {
                tile.Image = bitmap;
            }
        }, false);
    }

    private void DisposeHistory()
    {
        _tiles.Clear();
    }

    #endregion

    #region Panel life

    /// <summary>
    /// Runs once for the type, before the first panel; a failure is only written to the command
    /// line so the panel still opens.
    /// </summary>
    static PrilalorPanel()
    {
        try
        {
            RenderSettingsMemory.Start();
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine("prilalor could not start remembering render settings: " + e.Message);
        }
    }

    private void OpenLargeViewer()
    {
        LargeViewer.Open(this, _shown);
    }

    /// <summary>The Rhino document this panel renders for.</summary>
    public uint DocumentSerialNumber => _docSerial;

    /// <summary>Lets the large viewer keep working until the panel is disposed.</summary>
    bool ILargeViewerHost.Alive => !_disposed;

    /// <summary>Whether the settings that made this render are remembered for this document.</summary>
    internal bool HasSettingsOf(string renderId) =>
        RenderSettingsMemory.Find(renderId, RhinoRender.Doc(DocumentSerialNumber)) is not null;

    /// <summary>Puts the remembered settings of a render back on the Render tab.</summary>
    internal bool UseSettingsOf(string renderId)
    {
        var request = RenderSettingsMemory.Find(renderId, RhinoRender.Doc(DocumentSerialNumber));
        if (request is null)
        {
            return false;
        }

        ApplyRenderRequest(request);
        return true;
    }

    bool ILargeViewerHost.HasSettingsOf(string renderId) => HasSettingsOf(renderId);

    bool ILargeViewerHost.UseSettingsOf(string renderId)
    {
        // The Render tab is shown only when settings were found and applied.
        if (!UseSettingsOf(renderId))
        {
            return false;
        }

        ShowTab(PanelTab.Render);
        return true;
    }

    void ILargeViewerHost.PressFromViewer(
        IPressWork work,
        IReadOnlyList<PressSource> sources,
        string verb,
        Action<string> say,
        Action settled)
    {
        Press(work, sources.ToList(), verb, say, settled);
    }

    /// <summary>
    /// The panel for the active document, or else any panel this plugin made.
    /// </summary>
    internal static PrilalorPanel Current => Find(RhinoDoc.ActiveDoc);

    internal static PrilalorPanel Find(RhinoDoc doc)
    {
        try
        {
            // The panel is looked up for the document first; if that throws or gives a disposed
            // panel, the weak list below is searched.
            if (doc is not null && Panels.GetPanel<PrilalorPanel>(doc) is { _disposed: false } found)
            {
                return found;
            }
        }
        catch (Exception)
        {
            // The scan below still finds it.
        }

        // Fall back to every panel this plugin made, attached ones first.
        lock (Live)
        {
            // Weak references keep this list from holding disposed or collected panels alive.
            var panels = Live
                .Select(w => w.TryGetTarget(out var p) ? p : null)
                .Where(p => p is { _disposed: false })
                .ToList();
            // A panel currently listening is preferred over one Rhino has hidden.
            return panels.FirstOrDefault(p => p._attached) ?? panels.FirstOrDefault();
        }
    }

    private static void Remember(PrilalorPanel panel)
    {
        lock (Live)
        {
            // Dead references are pruned on each add so the list does not grow.
            Live.RemoveAll(w => !w.TryGetTarget(out _));
            Live.Add(new WeakReference<PrilalorPanel>(panel));
        }
    }

    private static void Forget(PrilalorPanel panel)
    {
        lock (Live)
        {
            Live.RemoveAll(w => !w.TryGetTarget(out var p) || ReferenceEquals(p, panel));
        }
    }

    public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
    {
        // A serial of 0 keeps the document already known.
        if (documentSerialNumber != 0)
        {
            _docSerial = documentSerialNumber;
        }

        PanelTheme.Refresh();
        Restyle();

        Listen();
        ShowNow();
        ShowLatestFinished();
        ShowHistory();
        // History is loaded once per session; OnSessionChanged clears _historyKnown to load it
        // again.
        if (SignedIn && !_historyKnown)
        {
            LoadHistory();
        }
        RenderShown();
        ShowSections();
    }

    public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
    {
        StopListening();
    }

    /// <inheritdoc />
    public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
    {
        StopListening();
    }

    // Re-skin every page when the theme changes.
    private void OnThemeChanged(object sender, PanelPalette old) => Restyle();

    private void Restyle()
    {
        var previous = _palette;
        // Skipped when the palette is unchanged, so a repeated theme event restyles nothing.
        if (_disposed || previous == PanelStyle.Palette)
        {
            return;
        }

        _palette = PanelStyle.Palette;
        PanelTheme.Restyle(this, previous);
        foreach (var page in new[] { _welcomePage, _renderPage, _resultPage, _historyPage })
        {
            PanelTheme.Restyle(page.Scroll, previous);
        }
    }

    private void Listen()
    {
        // _attached guards against subscribing twice when the panel is shown again without being
        // hidden.
        if (_attached || _disposed)
        {
            return;
        }

        _attached = true;
        Services.Events.Raised += OnRenderEvent;
        Services.SessionChanged += OnSessionChanged;
        PanelSettings.Changed += OnRenderSettingsChanged;
        RhinoDoc.EndOpenDocument += OnDocumentOpened;
        RhinoDoc.ActiveDocumentChanged += OnDocumentOpened;
        RhinoView.Create += OnViewsChanged;
        RhinoView.Destroy += OnViewsChanged;
        RhinoView.Rename += OnViewsChanged;
        RhinoDoc.AddRhinoObject += OnModelEdited;
        RhinoDoc.DeleteRhinoObject += OnModelEdited;
        RhinoDoc.ReplaceRhinoObject += OnModelReplaced;
        RhinoDoc.ModifyObjectAttributes += OnModelAttributes;
        PanelTheme.Changed += OnThemeChanged;
        // An interval of 1 second drives the sign-in watch, progress lines, account refresh and
        // preview.
        _tick = new UITimer { Interval = 1 };
        _tick.Elapsed += (_, _) => Tick();
        _tick.Start();
        // One tick is posted now so the panel is current without waiting for the first interval.
        SafeEvent.Post(nameof(PrilalorPanel) + ".Lifecycle", Tick);
    }

    private void StopListening()
    {
        // Every handler added in Listen must be removed here, or a hidden panel keeps reacting to
        // events.
        if (!_attached)
        {
            return;
        }

        _attached = false;
        Services.Events.Raised -= OnRenderEvent;
        Services.SessionChanged -= OnSessionChanged;
        PanelSettings.Changed -= OnRenderSettingsChanged;
        RhinoDoc.EndOpenDocument -= OnDocumentOpened;
        RhinoDoc.ActiveDocumentChanged -= OnDocumentOpened;
        RhinoView.Create -= OnViewsChanged;
        RhinoView.Destroy -= OnViewsChanged;
        RhinoView.Rename -= OnViewsChanged;
        RhinoDoc.AddRhinoObject -= OnModelEdited;
        RhinoDoc.DeleteRhinoObject -= OnModelEdited;
        RhinoDoc.ReplaceRhinoObject -= OnModelReplaced;
        RhinoDoc.ModifyObjectAttributes -= OnModelAttributes;
        PanelTheme.Changed -= OnThemeChanged;

        // Cards stop animating while Rhino hides the panel.
        foreach (var card in _flightCards.Values)
        {
            card.Running = false;
        }

        _tick?.Stop();
        _tick?.Dispose();
        _tick = null;
    }

    // A document finished opening, or another one became active.
    private void OnDocumentOpened(object sender, DocumentEventArgs e)
    {
        // Rhino events may arrive off the UI thread; the work is posted to it.
        Post(() =>
        {
            // The active document is adopted only when this panel's is gone.
            if (RhinoDoc.FromRuntimeSerialNumber(_docSerial) is null &&
                RhinoDoc.ActiveDoc is { } active)
            {
                _docSerial = active.RuntimeSerialNumber;
            }

            FillViewLists(modes: true);

            RequestPreview();
        });
    }

    // A view appeared, went away or was renamed.
    private void OnViewsChanged(object sender, ViewEventArgs e) =>
        Post(() => FillViewLists(modes: false));

    /// <summary>Counts edits to the model.</summary>
    private void OnModelEdited(object sender, RhinoObjectEventArgs e) => _modelEdits++;

    private void OnModelReplaced(object sender, RhinoReplaceObjectEventArgs e) => _modelEdits++;

    private void OnModelAttributes(object sender, RhinoModifyObjectAttributesEventArgs e) => _modelEdits++;

    private void Tick()
    {
        if (_disposed || !_attached)
        {
            return;
        }

        try
        {
            var now = DateTimeOffset.UtcNow;

            // Progress lines are redrawn only while some run is active.
            if (Services.Events.Active.Count > 0)
            {
                ShowProgressLines(now);
            }

            if (_accountDebounce.Due(now))
            {
                RefreshAccount();
            }

            // The preview is only watched while the panel is on screen.
            if (IsShownInRhino())
            {
                WatchPreview(now);
            }

            // Exceptions are caught so one failing step does not throw out of the timer handler;
            // the next tick tries again.
            WatchSignIn(now);
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine("prilalor panel: " + e.Message);
        }
    }

    private static bool IsShownInRhino()
    {
        try
        {
            return Panels.IsPanelVisible(typeof(PrilalorPanel).GUID);
        }
        catch
        {
            // When visibility cannot be read, the panel is taken as shown.
            return true;
        }
    }

    /// <summary>
    /// A render that finished appears in the session once.
    /// </summary>
    private void ShowLatestFinished()
    {
        var finished = Services.Events.LastFinished?.Outcome;
        // The same finished render is never shown twice, whether it arrived here or through
        // OnRenderEvent.
        if (finished is null || finished.RenderId == _lastFinishedSeen)
        {
            return;
        }

        _lastFinishedSeen = finished.RenderId;
        _tabState.Finished(count: 1);
        ShowSession();

        _accountDebounce.Poke(DateTimeOffset.UtcNow);
    }

    private void OnRenderEvent(object sender, RenderEvent e)
    {
        Post(() =>
        {
            // A new run clears any problem card: it is about a run that is over.
            if (e.Kind is RenderEventKind.Queued) ForgetProblem();

            // A run starting or succeeding clears the hint.
            if (e.Kind is RenderEventKind.Queued or RenderEventKind.Finished)
            {
                _hint = null;
            }

            // A failed run this panel did not press is reported here.
            if (e.Kind == RenderEventKind.Failed && !_pressJobs.Contains(e.State.Job))
            {
                Failed(e.Message ?? "The render failed.");
            }

            if (e?.Kind is RenderEventKind.Finished &&
                e.Outcome is { } outcome)
            {
                // Recorded so ShowLatestFinished does not show the same
                // render a second time.
                _lastFinishedSeen = outcome.RenderId;

                _tabState.Finished(count: 1);
                ShowHistory();
                ShowSession();
                _accountDebounce.Poke(DateTimeOffset.UtcNow);
            }

            ShowNow();
        });
    }

    private void OnSessionChanged(object sender, EventArgs e)
    {
        Post(() =>
        {
            // A different person sees different renders.
            _historyKnown = false;
            RefreshAll();
            RenderSessionChanged();
            ShowSections();
        });
    }

    /// <summary>One path for every button that charges: Preview, texture, environment, Render.</summary>
    private void Press(
        IPressWork work,
        IReadOnlyList<PressSource> sources,
        string verb,
        Action<string> say,
        Action settled = null,
        RhinoDoc doc = null)
    {
        // settled runs at most once, however the press ends.
        settled = Once(settled);

        var again = "Click " + verb + " again";
        if (!SignedIn)
        {
            say("Sign in at the top of this panel first. Nothing is spent until you click a price.");
            settled?.Invoke();
            return;
        }

        // Cheapest checks first: no point asking prilalor for a price on a setup the work
        // already refuses. Each work says in its own words what it needs.
        var missing = work.Check(sources);
        // Nothing is priced or charged when the work refuses the setup.
        if (missing is not null)
        {
            say(missing);
            settled?.Invoke();
            return;
        }

        // The folder is worked out now, while the document is still at hand.
        var folder = RenderJob.Folder((doc ?? Doc)?.Path);

        Background(async ct =>
        {
            var price = await work.PriceAsync(Services.Api, ct).ConfigureAwait(false);

            Post(() =>
            {
                var plan = work.Plan(sources.Count, price.Credits);

                // Whether the same press was made before and may still be running.
                var now = DateTimeOffset.UtcNow;
                var identity = work is BriefWork
                    ? null
                    : RememberedKeys.Identity(work, sources);
                // Asked again only when this exact press is not held but another one for the same
                // target is.
                var pressedBefore =
                    identity is not null
                    && !RememberedKeys.Session.Holds(identity, now)
                    && RememberedKeys.Session.HoldsOther(identity, RememberedKeys.Target(work, sources), now);
                var heldAtChange = RememberedKeys.HeldAtSessionChange;

                // The sign-in question takes precedence over the pressed-before question.
                var question = heldAtChange
                    ? "Before you signed in again, a press of yours may still have been running on prilalor. " +
                      "Look in Result and your prilalor library first. Press again? This may charge again."
                    : pressedBefore
                        ? PressQuestions.ActAgain(plan.Verb)
                        : null;
                if (PressQuestions.Ask(question, plan, work is IPressQuestion asker ? asker.Question(plan) : plan.Question) is { } warning && !Confirm(warning))
                {
                    say(PanelActionText.SaidNo);
                    settled?.Invoke();
                    return;
                }

                // Cleared only after the person agreed, so declining keeps the warning for the
                // next press.
                if (heldAtChange)
                {
                    RememberedKeys.ClearSessionChange();
                }

                Run(work, sources, plan.PerRender, folder, verb, again, say, settled);
            });
        }, e =>
        {
            say(PanelProblems.Of(e).Text);
            settled?.Invoke();
        });
    }

    private void Run(
        IPressWork work, IReadOnlyList<PressSource> sources,
        int perRender, string folder,
        string verb, string again, Action<string> say, Action settled)
    {
        // Remember this press, so pressing it again can be questioned.
        var identity = work is BriefWork ? null : RememberedKeys.Identity(work, sources);
        // BriefWork never gets remembered keys.
        var keys = identity is null
            ? new PressKeys() // an actor nothing is remembered for: nothing holds or confirms
            : RememberedKeys.Session.Begin(
                identity,
                RememberedKeys.Target(work, sources),
                DateTimeOffset.UtcNow);

        // Detached: nothing here is the panel's own work, so nothing in it
        // should stop because the window it was asked from went away.
        var run = new PressRun(this, work, sources, perRender, folder, verb, keys, identity, say, settled);
        Detached(run.RunAsync, run.Failed);
    }

    /// <summary>
    /// Wraps <paramref name="settled"/> so it runs once, and keeps it until
    /// then so <see cref="SettleAll"/> can run it.
    /// </summary>
    private Action Once(Action settled)
    {
        if (settled is null)
        {
            return null;
        }

        var done = false;
        Action once = null;
        // once refers to itself so it can take itself out of _unsettled.
        once = () =>
        {
            if (done)
            {
                return;
            }

            done = true;
            _unsettled.Remove(once);
            settled();
        };
        _unsettled.Add(once);
        return once;
    }

    /// <summary>What to say when capturing a view failed.</summary>
    internal static string CaptureProblem(Exception e) =>
        e is InvalidOperationException ? e.Message : "Rhino could not capture the view: " + e.Message;

    private void SettleAll()
    {
        // Copied first, because each action removes itself from _unsettled while the loop runs.
        foreach (var action in _unsettled.ToArray())
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("prilalor panel: " + e.Message);
            }
        }
    }

    private static bool Confirm(string question) =>
        Dialogs.ShowMessage(question, "prilalor", ShowMessageButton.YesNo, ShowMessageIcon.Question)
        == ShowMessageResult.Yes;

    #endregion
}
