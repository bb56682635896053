using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;
using Prilalor.Core.Downloads;
using Prilalor.Core.Jobs;
using static Prilalor.Core.Services;
using Rhino;
using Rhino.UI;

namespace Prilalor.RhinoPlugin;

/// <summary>prilalor's panel: the prompt boxes, the models, the options with prices, and the one real "what will I get" picture.</summary>
public sealed partial class PrilalorPanel : Panel, IPanel, ILargeViewerHost
{
    /// <summary>
    /// Mirrors the results downloaded in this Rhino session into the panel's grid. New items go to the front;
    /// old ones may drop off the space prilalor keeps. A run that stops in progress is removed, not shown as failed;
    /// its own card at the bottom of the panel says what it is doing.
    /// </summary>
    private void ShowSession()
    {
        // Only results that succeeded or already have a local file make it into the list; the
        // first of them is the newest.
        var results = Session.Items(History).Where(i => i.Succeeded || i.LocalPath is not null).ToList();
        var newest = results.FirstOrDefault();
        // The top block is refreshed when the newest id changes, and also when the same id arrives
        // as a new record, for example once its local path has been filled in.
        if (newest?.RenderId != _shown?.RenderId || (newest is not null && !ReferenceEquals(newest, _shown))) ShowLatest(newest);

        // The grid below the latest image is results only: the no-longer-in-progress run stays in History, not here.
        var tiles = results.Skip(1).ToList();
        // The key is the ordered list of tile ids. When the same tiles come back in the same
        // order, the grid is left alone, so repeated refreshes do not rebuild every tile.
        var key = string.Join(",", tiles.Select(i => i.RenderId));
        // The older section's visibility is set before the early return, so it stays in step even
        // when the grid itself does not change.
        _olderSection.Showing = tiles.Count > 0;
        if (key == _sessionKey) return;
        _sessionKey = key;

        // The new grid is built in full before it replaces the old one, and the old content is
        // disposed only after the swap.
        var grid = new TableLayout { Spacing = new Size(8, 8) };
        var old = _sessionGrid.Content;
        _sessionTiles.Clear();
        // Tiles are laid out two to a row, so five tiles make three rows.
        for (var i = 0; i < tiles.Count; i += SessionColumns)
        {
            var row = new TableRow();
            for (var c = 0; c < SessionColumns; c++)
            {
                // An odd tile count leaves the last row with one tile. An empty, stretching cell
                // fills the second slot so the single tile keeps the same width as the others.
                if (i + c >= tiles.Count) { row.Cells.Add(new TableCell(null, true)); continue; }
                var item = tiles[i + c];
                var tile = new ImageTile(item.RenderId) { Height = 72 };
                var shown = PromptText.ForDisplay(item.Prompt);
                tile.ToolTip = (shown is { Length: > 0 } ? PanelText.Short(shown, 120) + "\n" : "")
                             + ResultFiles.Caption(item) + "\nClick to view it full size.";
                // Each tile is copied into a fresh local for the lambdas below, so every handler
                // keeps its own tile and id.
                var current = tile;
                var id = item.RenderId;
                // The freshest copy of the item: its Local path may have been filled since it was shown.
                current.Click += (_, _) => LargeViewer.Open(this, History.Find(id) ?? item);
                current.MenuRequested += (_, _) => TileMenu(History.Find(id) ?? item).Show(current);
                // A cached thumbnail is tried before the full picture. The callback checks for
                // disposal because the grid may have been rebuilt before the bitmap arrives.
                _images.Load("thumb", Cache.FindThumb(item.RenderId) ?? ResultFiles.PictureOf(item), ThumbPixels,
                    bitmap => { if (bitmap is not null && !current.IsDisposed) current.Image = bitmap; }, false);
                _sessionTiles.Add(tile);
                row.Cells.Add(new TableCell(tile, true));
            }
            grid.Rows.Add(row);
        }
        _sessionGrid.Content = grid;
        // Disposing the old grid also disposes its tiles, which is why the list of tiles was
        // cleared above instead of disposing each tile itself.
        old?.Dispose();
    }

    /// <summary>The newest prilalor result for the panel's top block: always displayed, never an empty banner-box.</summary>
    private void ShowLatest(HistoryItem item)
    {
        // This has to be worked out before _shown is overwritten, because it compares against the
        // item that was on screen before.
        var sameImage = item is not null && item.RenderId == _shown?.RenderId;
        _shown = item;
        // Each call takes a new sequence number. A load that finishes after a newer call has begun
        // sees a different number and drops its bitmap.
        var load = ++_showLoad;
        // With no item, the block is cleared with an empty placeholder, and nothing further is
        // loaded.
        if (item is null) { _latest.Show(null, ""); return; }
        var local = ResultFiles.FileOf(item);
        var video = PanelActions.IsVideo(item, local);
        var picture = ResultFiles.PictureOf(item);
        _latestPrompt.Text = PromptText.ForDisplay(item.Prompt) is { Length: > 0 } p ? PanelText.Short(p, 160) : "";
        _latestPrompt.Visible = _latestPrompt.Text.Length > 0;
        _latestCaption.Text = ResultFiles.Caption(item) + (video ? " · Animation" : "");
        _latest.Playable = video;
        _latestPlace.Enabled = PanelActions.WhyNot(ResultAction.Place, item, local) is null;
        _latestSave.Enabled = local is not null;
        _latestSave.ToolTip = video ? "Save animation…" : "Save image…";
        _latest.ToolTip = video && local is not null ? "Play the animation in your video player" : "View full size (double-click)";
        // An animation without a picture asks for its poster.
        if (video && picture is null) Poster(item);
        // Only a new result shows its what-this-is here; a THUMB arriving late keeps the words.
        if (!sameImage) _latest.Show(null, PanelText.ResultPlaceholder(item, local is not null, video));
        _images.Load("result", picture, ResultSide(), b =>
        {
            // Compared with the sequence number taken at the start, so only the newest call writes
            // into the block.
            if (load != _showLoad) return;
            _latest.Show(b, PanelText.ResultPlaceholder(item, local is not null, video));
            // The loader is told which result key is in use, so other keys can be released.
            // Without a picture there is no key, and null is passed.
            _images.InUse(picture is null ? null : PanelImages.Key("result", picture, ResultSide()), null);
        }, true);
        // A result not kept on this machine yet: fetch it from the image address.
        if (local is null && item.Succeeded && item.ImageUrl is { } picked) Download(item, picked);
    }

    /// <summary>
    /// The latest block's picture, opened by the computer: an animation asks the operating system to play it;
    /// everything else opens fullscreen. There is a command for both.
    /// </summary>
    private void OpenLatest()
    {
        // When the block has not been marked playable yet, the item on display is also checked, so
        // an animation is still played rather than opened as a still image.
        if (_latest.Playable || (_shown is { } s && PanelActions.IsVideo(s, ResultFiles.FileOf(s)))) Say(ResultFiles.Play(_shown));
        else OpenLargeViewer();
    }

    /// <summary>Downloads a result's animation's middle frame in the background, so the latest block can show
    /// one owned image before the video downloads and the small stays a single request.</summary>
    private void Poster(HistoryItem item)
    {
        var id = item.RenderId;
        // Only finished renders have one, i.e. ids worth a request; and only once.
        if (!DownloadRun.IsRenderId(id) || !_postersAsked.Add(id)) return;
        Background(ct => PosterThenShowAsync(id, item, ct), _ => { });
    }

    /// <summary>Downloads the result's image in the background and records where it was kept.</summary>
    private void Download(HistoryItem item, string url)
    {
        var id = item.RenderId;
        Background(ct => DownloadThenShowAsync(id, url, item, ct), e => DownloadFailed(id, e));
    }

    /// <summary>
    /// The square the one big picture is decoded at: a square of it, so nothing below the fit is ever loaded and the
    /// editor renders this panel with its height = width setting anyway. Twice the physical width of the space the
    /// panel is actually in, so a scaled display is still sharp; never below the minimum tile width, never above what a
    /// PNG is asked to be.
    /// </summary>
    private int ResultSide()
    {
        // The result picture under the controls, so the space is the window's plus some. LogicalPixelSize rather than the editor's scale:
        // often null in the editor, and always null in the plain WebView test host.
        var scale = Math.Max(1f, ParentWindow?.LogicalPixelSize ?? Screen.PrimaryScreen?.LogicalPixelSize ?? 1f);
        // The width never goes below 320, so a panel that has not been laid out yet, with a width
        // of 0, still asks for a usable size.
        var width = Math.Max(320, _latest.Width);
        // The width is rounded up to a whole number of ThumbPixels and capped at 2048. For
        // example, if ThumbPixels were 256, a width of 400 at scale 1.5 gives 600, which rounds up
        // to 768.
        return Math.Min(Prilalor.Core.Display.DisplayLayout.MaxDecodeWidth, (int)Math.Ceiling(width * scale / ThumbPixels) * ThumbPixels);
    }

    /// <summary>True when prilalor has a view of the item to open: a stored link, or a finished render.</summary>
    private static bool CanOpenInPrilalor(HistoryItem item) => item is not null && (item.Link is not null || DownloadRun.IsRenderId(item.RenderId));

    /// <summary>Opens prilalor's view of the result: the library for a library image, the render's own screen for a finished render.</summary>
    private void OpenInPrilalor(HistoryItem which = null)
    {
        // A tile passes its own item; the latest block's menu passes nothing and means what is on the bar.
        var item = which ?? _shown;
        if (item is null) return;
        // A stored link is opened directly, without a request.
        if (item.Link is { } link) { Act(() => Desktop.Open(link)); return; }
        // Anything that is not a render id cannot be looked up, so the panel explains why instead
        // of sending a request.
        if (!DownloadRun.IsRenderId(item.RenderId))
        {
            Say("This is a library image (a crop, a flip or a look): open it from your library on prilalor.ai.");
            return;
        }
        var id = item.RenderId;
        Background(async ct =>
        {
            var found = await Api.LinkAsync(id, ct).ConfigureAwait(false);
            Post(() =>
            {
                if (found is null) { Say("prilalor did not give a link for this render."); return; }
                // The link is stored in History, so the next open of this result takes the direct
                // path above.
                History.Update(id, h => h with { Link = found });
                Act(() => Desktop.Open(found));
            });
        }, e => Say(PanelProblems.Of(e).Text));
    }

    /// <summary>Says something on the Result page, and on the command line when that page is not in view.</summary>
    private void Say(string text)
    {
        _resultSaid.Say(text, false);
        // Empty text only clears the message on the Result page, and nothing is written to the
        // command line.
        if (text.Length > 0 && _tabState.Current != PanelTab.Result) RhinoApp.WriteLine("prilalor: " + text);
    }

    /// <summary>Runs something the panel chose and reports a clear problem instead of leaving it silent.</summary>
    private void Act(System.Action action)
    {
        try { action(); }
        catch (Exception ex) { Say("That did not work: " + ex.Message); }
    }

    private void DisposeResult()
    {
        // The page is gone and Eto disposes its children too: holding a reference to each picture here and disposing it again is
        // the crash. Dropping the references is all that is left to do.
        _sessionTiles.Clear();
    }

    /// <summary>Creates the three pages. Each is the same width as the others; which is shown is whichever tab is current.</summary>
    private void BuildTabs()
    {
        // The remembered tab may be null or unknown; PanelTabs.Remembered turns it into a tab the
        // panel can use.
        _tabState = new PanelTabState(PanelTabs.Remembered(LoadTab()));
        // Seeding _savedTab with the starting tab means opening the panel does not write the same
        // tab straight back to settings.
        _savedTab = _tabState.Current;
        _tabBar.Selected = _tabState.Current;
        _tabBar.SelectedChanged += (_, _) => ShowTab(_tabBar.Selected);
        // The history columns follow the width of their page's window.
        _historyPage.Scroll.SizeChanged += (_, _) => ResizeHistory();
    }

    /// <summary>Switches to the named tab, for a soft button elsewhere that names one.</summary>
    internal void ShowTab(string tab)
    {
        // A name that does not parse is ignored, and the tab stays as it is.
        if (PanelTabs.Parse(tab) is { } named) ShowTab(named);
    }

    /// <summary>Shows one tab: hides the other two, shows the named page, and puts its scroll position back where it was.</summary>
    private void ShowTab(PanelTab tab)
    {
        // Posted callbacks and timers can still arrive after disposal; this return keeps them from
        // touching disposed controls.
        if (_disposed) return;
        // The tab badge clears when, and only when, its own tab has been looked at.
        _tabState.Select(tab);
        SaveTab(tab);
        _tabBar.Selected = tab;
        ShowPage();
        ShowSections();
        if (tab == PanelTab.History) LoadVisibleThumbs();
        if (tab == PanelTab.Render) RequestPreview();
    }

    /// <summary>The page that should be on screen. Signing in owns this tab until someone is signed in.</summary>
    private Page CurrentPage => !SignedIn ? _welcomePage : _tabState.Current switch
    {
        PanelTab.Result => _resultPage,
        PanelTab.History => _historyPage,
        _ => _renderPage,
    };

    /// <summary>
    /// Puts the current page in the window, remembering where each one was scrolled so that changing tab does not
    /// lose the place on any of them. Only a page the window holds is remembered: until one is shown there is
    /// nothing to remember, and overwriting the kept position with today's reset position is exactly what costs
    /// the user their place. Asked to show the page already there, this does NOTHING at all: re-assigning the same
    /// Content makes Eto remove it and add it again, and a Result tab with a generated picture in it was seen to
    /// crash that way on Rhino for Mac.
    /// </summary>
    private void ShowPage()
    {
        var page = CurrentPage;
        // Showing the page that is already there must not reassign Content; the summary above
        // explains why.
        if (ReferenceEquals(_host.Content, page.Scroll)) return;
        foreach (var shown in new[] { _welcomePage, _renderPage, _resultPage, _historyPage })
            if (ReferenceEquals(_host.Content, shown.Scroll)) shown.Kept = shown.Scroll.ScrollPosition;
        _host.Content = page.Scroll;
        // Never synchronously in the layout pass that just added it, and not after the panel has been
        // disposed either: that is the difference between a scroll position and opening on a cold panel.
        SafeEvent.Post("PrilalorPanel.Tabs", () =>
        {
            // The content may have changed again before the posted call runs. In that case this
            // page's position is not applied to another page.
            if (_disposed || !ReferenceEquals(_host.Content, page.Scroll)) return;
            page.Fit();
            page.Scroll.ScrollPosition = page.Kept;
        });
    }

    /// <summary>Puts the count of what is happening now on the Result tab, and the count of results this session it does not have sight of on History, so neither has to be opened to know.</summary>
    private void ShowBadges()
    {
        // Only the queue's live count, clear of the pleasant lie (a queue that says 7 is not ahead of anyone).
        var live = Events.Active.Count + (_starting ? 1 : 0);
        // A state rather than a number, and only the ones the eye sorts by hue: the tab it is already on says nothing.
        // Only this page's tab has its badge cleared, by PanelTabState.Select, and by the row changing state;
        // the other tab's row is untouched.
        _tabBar.SetBadge(PanelTab.Render, TabBadge.None, "");
        var result = _tabState.Badge(PanelTab.Result, live);
        // A number is shown on the Result badge only when more than one item is live; a single
        // item gets a plain badge.
        if (result == TabBadge.Count && live > 1)
            _tabBar.SetBadge(PanelTab.Result, TabBadge.Count, PanelTabState.CountText(live));
        else
            _tabBar.SetBadge(PanelTab.Result, result, "");
        _tabBar.SetBadge(PanelTab.History, _tabState.Badge(PanelTab.History, live), PanelTabState.CountText(_tabState.HistoryNew));
    }

    /// <summary>
    /// The panel's whole job done: take the sighting off that Result already had, then put the page on screen and
    /// its place back. The badge work that puts a count on the Result tab while it is behind
    /// is spent in <see cref="ShowBadges"/>, and after the flight: it has to see what is there by then.
    /// </summary>
    private void OpenResultForPress()
    {
        // RenderPressed picks the tab to open and updates the tab state; ShowTab then applies it.
        ShowTab(_tabState.RenderPressed());
        // The stored scroll position is reset, so the posted ShowPage restore puts the Result page
        // at the top and not where it was last left.
        _resultPage.Kept = default;
        // Eto refuses to move while the window hands the page back; the wait is 0 ms but it is the handoff
        // itself that has to be out of the way.
        SafeEvent.Post("PrilalorPanel.Tabs", () => { if (!_disposed) _resultPage.ScrollTop(); });
    }

    /// <summary>Which tab the panel opened on last time, set and not yet read.</summary>
    private static string LoadTab()
    {
        // Any failure while reading settings becomes null, which Remembered then treats as no
        // saved tab.
        try { return PrilalorPlugIn.Instance?.Settings.GetString("panelTab", ""); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Remembers the tab just chosen. Any tab change means the user has seen what was on the others, so their badges
    /// are cleared and their sightings with them. Saved only when the choice is new:
    /// clicking the tab already current costs nothing.
    /// </summary>
    private void SaveTab(PanelTab tab)
    {
        // _savedTab is updated even if the write below fails, so a failing store is not retried on
        // every click.
        if (_savedTab == tab) return;
        _savedTab = tab;
        try
        {
            var plugin = PrilalorPlugIn.Instance;
            if (plugin is null) return;
            plugin.Settings.SetString("panelTab", PanelTabs.Id(tab));
        }
        catch (Exception ex) { RhinoApp.WriteLine("prilalor could not remember the panel's tab: " + ex.Message); }
    }

    /// <summary>
    /// Starts the panel's request from the scripting side: the same capture and the same press the button makes,
    /// down to prilalor's own piece of the guide. Returns false when there is nothing to render from yet (no prompt,
    /// no catalog, wrong pick) so the command can say that instead of running nothing.
    /// </summary>
    internal bool RenderViewsFromCommand(RhinoDoc doc, PanelRenderRequest request, IReadOnlyList<string> views)
    {
        // With no views, nothing has been captured or shown, and false tells the command that
        // nothing was started.
        if (views.Count == 0) return false;
        if (!PanelRender.HasBrief(request)) { Hint("Type a prompt, then click Render."); FocusPromptBox(); return false; }
        if (!SignedIn) { Hint("Sign in at the top of this panel first. Nothing is spent until you click a price."); return false; }
        var brief = BriefFor(request, out var problem);
        if (brief is null) { Hint(problem ?? "Type a prompt, then click Render."); return false; }
        var sources = new List<PressSource>();
        try
        {
            // Every view is captured before anything is sent. If any capture fails, the press does
            // not start at all.
            foreach (var v in views)
                sources.Add(PressSource.FromCapture(RhinoRender.Capture(doc, request with { View = v }, request.Width)));
        }
        catch (Exception ex) { Hint(CaptureProblem(ex)); return false; }
        // The hint and the last failure are cleared only after every check has passed.
        Hint(null);
        _lastFailure = null;
        OpenResultForPress();
        Press(new BriefWork(brief), sources, "Render", CommandSaid, null, doc);
        return true;
    }

    /// <summary>The panel's current model as a brief; null (with the reason) when it is missing something to go on. Shared with the watcher.</summary>
    internal static RenderBrief BriefFor(PanelRenderRequest request, out string problem)
    {
        var q = PanelRender.CatalogQuery(request);
        // Only the cached catalog is read, so this stays synchronous. Without a query or a cached
        // catalog, Brief gets null and reports the problem.
        var catalog = q is { } cq ? Api.CachedCatalog(cq.Item1, cq.Item2) : null;
        return PanelRender.Brief(request, catalog, out problem);
    }

    /// <summary>The first page: one honest description of what prilalor does and what it costs, one action, and nothing else until the user is in.</summary>
    private Column WelcomeSection()
    {
        _welcomeSignIn.Click += (_, _) => SignIn();
        return new Column(8, new Control[] { new Card(new Column(Side,
            PanelStyle.AlignLeft(new Label { Text = "Render this view in about a minute", Wrap = WrapMode.Word, Font = PanelStyle.Title(), TextColor = PanelStyle.Ink }),
            PanelStyle.Text("prilalor turns the Rhino view you are looking at into a finished render. Each render shows its price on the button: nothing is spent until you click it."),
            _welcomeSignIn,
            _welcomeNote)) });
    }

    private ButtonMenuItem ExamplesMenu()
    {
        var examples = new ButtonMenuItem { Text = "Open Grasshopper examples" };
        foreach (var (number, title, note) in PanelWelcome.Examples())
        {
            var item = Item(title, () => InsertExample(number));
            item.ToolTip = note;
            examples.Items.Add(item);
        }
        examples.Items.Add(new SeparatorMenuItem());
        examples.Items.Add(Item("Open Grasshopper", OpenGrasshopper));
        return examples;
    }

    /// <summary>
    /// The welcome page's sign-in control and the note under it. While the browser step is out, the same control is
    /// the way out: pressing it again cancels, which closes the prompt and stops the waiting.
    /// </summary>
    private void ShowSignIn(string problem)
    {
        var signing = SigningIn;
        _welcomeSignIn.Text = signing ? "Cancel sign-in" : "Sign in to prilalor";
        _welcomeSignIn.Primary = !signing;
        // A problem message always takes the place of the usual note, and the second argument
        // marks it as an error.
        _welcomeNote.Say(problem ?? (signing
            ? (_signInSlow ? "Still waiting for the browser. Cancel and sign in again if its page was closed." : "Finish signing in in your browser…")
            : "Opens prilalor.ai in your browser. New to prilalor? You can create a free account there."), problem is not null);
    }

    /// <summary>Shows the right page, tab strip and footer for the state; whatever is on the page stays where it is, at its own size.</summary>
    private void ShowSections()
    {
        // This is called from events that can fire while the controls are still being built; until
        // then there is nothing to show or hide.
        if (!_built) return;
        var signedIn = SignedIn;
        var sections = PanelLayout.For(signedIn, _tabState.Current, Events.Active.Count > 0, _starting,
            _hint is not null, _lastFailure is not null, Session.Count > 0, History.Items.Count, _historyKnown);
        _headerLine.Visible = !sections.Tabs;
        _tabBar.Visible = sections.Tabs;
        ShowPage();
        _progressSection.Showing = sections.Progress;
        _resultEmpty.Showing = sections.ResultEmpty;
        _resultBody.Showing = sections.Result;
        _historyEmpty.Showing = sections.HistoryEmpty;
        _historyBody.Showing = sections.History;
        _nowBox.Visible = sections.Now;
        _footer.Visible = sections.Footer;
        _footerLine.Visible = sections.Now || sections.Footer;
        if (!signedIn) _credits.Visible = false;
        ShowProgress();
        ShowSession();
        ShowBadges();
        ShowRenderReady();
    }

    private static void OpenGrasshopper() => RhinoApp.RunScript("_Grasshopper", false);

    /// <summary>
    /// Grasshopper is asked to open and the insert is retried for as long as it takes Grasshopper's own load
    /// (several seconds on a cold start, and version-dependent): one early attempt that loses the race is what
    /// used to land nothing and say nothing.
    /// </summary>
    private void InsertExample(int number)
    {
        ExampleSaid("Opening Grasshopper…");
        OpenGrasshopper();
        // If Grasshopper is already loaded, the insert works on the first try and no timer is
        // started.
        if (TryInsert(number)) return;
        // Any earlier wait is stopped first, so only one timer is ever retrying at a time.
        StopWaiting();
        var deadline = DateTime.UtcNow + GrasshopperWait;
        var timer = new UITimer { Interval = 0.25 };
        timer.Elapsed += (_, _) =>
        {
            // The timer also stops once the panel is disposed, so it never writes into a panel
            // that is gone.
            if (_disposed || TryInsert(number)) { timer.Stop(); return; }
            if (DateTime.UtcNow < deadline) return;
            timer.Stop();
            ExampleSaid("Grasshopper opened without prilalor. Check that prilalor is installed (Package Manager), restart Rhino, and try again.");
        };
        _waitForGrasshopper = timer;
        timer.Start();
    }

    /// <summary>True when the insert went through or failed with a reason; either way the outcome has been said.</summary>
    private bool TryInsert(int number)
    {
        // When no insert hook is registered yet, false is returned, which the caller reads as
        // "keep waiting".
        if (PanelBridge.InsertExample is not { } insert) return false;
        try
        {
            var done = insert(number);
            // A null result from the hook means it is not ready yet, so this is not treated as an
            // outcome.
            if (done is null) return false;
            ExampleSaid(done);
        }
        catch (Exception ex) { ExampleSaid("That did not work: " + ex.Message); }
        // A thrown exception is also a final outcome: it has been reported, and the retries stop.
        return true;
    }

    private void ExampleSaid(string text)
    {
        _exampleStatus.Text = text;
        RhinoApp.WriteLine("prilalor: " + text);
    }

    private void StopWaiting()
    {
        _waitForGrasshopper?.Stop();
        _waitForGrasshopper?.Dispose();
        _waitForGrasshopper = null;
    }

    private void FitAndLoad()
    {
        if (_disposed) return;
        FitPages();
        LoadRenderRequest();
    }

    /// <summary>Keeps a flight's card under its key and adds it to the list of flights.</summary>
    private void AddFlightCard(long cardKey, FlightCard view)
    {
        _flightCards[cardKey] = view;
        _flight.Add(new Card(view.Body) { Padding = new Padding(12) });
    }

    /// <summary>
    /// One page of the panel: its column of sections and a window around it. The padding
    /// that every page has is the page's own, so each tab starts and ends where the others do.
    /// </summary>
    private sealed class Page
    {
        public Page(Column column)
        {
            Column = column;
            // The bottom padding uses Between rather than Side, which makes it different from the
            // other three sides.
            column.Padding = new Padding(Side, Side, Side, Between);
            Scroll = new Scrollable { Border = BorderType.None, ExpandContentWidth = true, Content = column };
            Scroll.SizeChanged += (_, _) => Fit();
        }

        public Column Column { get; }
        public Scrollable Scroll { get; }
        /// <summary>Where this page was last scrolled to, kept while another page is on screen.</summary>
        public Point Kept { get; set; }

        /// <summary>Makes the sections as wide as the window that shows them, however wide that window got.</summary>
        public void Fit()
        {
            var width = Scroll.ClientSize.Width;
            // The scroll bar ExpandContentWidth leaves room for belongs to WPF ALONE: on the Mac and GTK scroll bars
            // are overlays taking none, and taking 18 there left three
            // result columns 14 px short of their 800-px page.
            if (Eto.Platform.Instance.IsWpf) width -= 18;
            // Widths of 80 or less, which occur before layout has run, are ignored so the column
            // is never squeezed to nothing.
            if (width <= 80) return;
            // The column width is set only when it is more than 1 px off, which keeps a
            // SizeChanged from looping through tiny, rounding-sized changes.
            if (Math.Abs(Column.Width - width) > 1) Column.Width = width;
        }

        /// <summary>Puts a section at the top of its window's client area.</summary>
        public void ScrollTo(Control target)
        {
            try
            {
                // The target's origin is converted into column coordinates; 8 px above it is left
                // visible, and the result is never negative.
                var point = Column.PointFromScreen(target.PointToScreen(PointF.Empty));
                Scroll.ScrollPosition = new Point(0, Math.Max(0, (int)point.Y - 8));
            }
            catch (Exception) { }
        }

        public void ScrollTop() => Scroll.ScrollPosition = default;
    }

    private sealed class FlightCard : IDisposable
    {
        private readonly FlightView _view;
        private readonly Label _line, _prompt;
        private readonly ProgressStripe _bar;
        private readonly LinkButton _remove;
        private readonly Section _removeRow;

        public FlightCard(bool hero, Action remove)
        {
            _line = PanelStyle.AlignLeft(new Label { Font = PanelStyle.Heading(), Wrap = WrapMode.Word, TextColor = PanelStyle.Ink });
            _prompt = PanelStyle.Text("");
            _bar = new ProgressStripe();
            _remove = new LinkButton("Remove", "Takes it off the queue. It has not started: nothing is charged.");
            _view = new FlightView(hero ? 144 : 80) { MaxHeight = hero ? 320 : 128 };
            // Null only for the running picture above the queue, which has nothing to take off the list.
            if (remove is not null) _remove.Click += (_, _) => remove();
            var removeRow = new TableLayout();
            removeRow.Rows.Add(new TableRow(new TableCell(_remove), new TableCell(null, true)));
            _removeRow = new Section(removeRow) { Visible = false };
            Body = new Column(8, _view, _line, _prompt, _bar,
                hero ? PanelStyle.Text("You can keep modelling: Rhino is not blocked while prilalor renders.") : null,
                _removeRow);
        }

        public Column Body { get; }
        /// <summary>False once the piece has finished, so the animation stops drawing a square that is filled.</summary>
        public bool Running { set { _view.Running = value; _bar.Running = value; } }

        /// <summary>
        /// Shows what is known: the words onto them, the pictures into their slots at whatever sizes the numbers ask
        /// for. Strings only change when they change, because a layout that even re-assigns the same string makes NSTextField
        /// recompute its size and order a layout pass.
        /// </summary>
        public void Show(string line, string prompt, Image before, int slots, int landed, bool removable)
        {
            if (_line.Text != line) _line.Text = line;
            // The prompt is cut to 140 characters; an empty or null prompt hides the label.
            var text = prompt is { Length: > 0 } p ? PanelText.Short(p, 140) : "";
            if (_prompt.Text != text) _prompt.Text = text;
            _prompt.Visible = text.Length > 0;
            _view.Show(before, slots, landed);
            _removeRow.Showing = removable;
        }

        /// <summary>
        /// Disposal only stops the animations. The controls themselves belong to Body and are
        /// disposed along with the page.
        /// </summary>
        public void Dispose()
        {
            _view.Running = false;
            _bar.Running = false;
        }
    }

    /// <summary>What got sent for a press: the capture, the brief, the plan, the folder and the keys.</summary>
    private sealed partial record SentPress(CapturedImage Grab, RenderBrief Brief, PressPlan Plan, string Folder, PressKeys Keys);
}
