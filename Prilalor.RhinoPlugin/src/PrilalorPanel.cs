using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Core.Catalog;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using static Prilalor.Core.Services;
using Rhino;
using Rhino.UI;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// Render prilalor images from the Rhino viewport.
///
/// A Rhino panel is an Eto control, built on demand and disposed when its tab goes away.
/// The pages are built once and reused; switching tab swaps which page the host shows.
/// </summary>
[Guid("7fe14709-7f53-4acf-a618-7991d127a517")]
public sealed partial class PrilalorPanel : Panel, IPanel, ILargeViewerHost
{
    // ----- Page layout -----------------------------------------------------------

    private const int LabelWidth = 56;
    private const int Side = 16;
    private const int Between = 24;

    // ----- State -----------------------------------------------------------------

    private static readonly List<WeakReference<PrilalorPanel>> Live = new();

    private readonly CancellationTokenSource _life = new();

    private uint _docSerial;
    private CancellationTokenSource? _signInCts;
    private DateTimeOffset _signInSince;
    private bool _signInSlow;
    private Account? _accountInfo;
    private string? _accountProblem;
    private int _accountLoad;
    private readonly Debounce _accountDebounce = new(TimeSpan.FromSeconds(2));
    private volatile bool _disposed;

    // Pages: welcome / render / result / history. The host holds the current page's
    // scroll; the pages are built once and kept, so switching tab rebuilds nothing.
    private readonly PanelImages _images;
    private readonly Panel _host = new();
    private readonly Hairline _headerLine = new();
    private readonly Page _welcomePage;
    private readonly Page _renderPage;
    private readonly Page _resultPage;
    private readonly Page _historyPage;
    private bool _attached;

    private readonly Hairline _footerLine = new();

    // Now box: one status line above the footer.
    private readonly Label _nowLines = PanelStyle.Text("", false);
    private StackLayout _nowBox = new();
    private UITimer? _tick;
    private string? _lastFinishedSeen;

    // Footer: Variations and Render.
    private readonly SegmentedControl _variationsPick = new(PanelRender.VariationStops.Select(n => n.ToString(CultureInfo.InvariantCulture)))
    {
        ToolTip = "How many renders of the view, each a little different. Each one is charged.",
    };
    private readonly PanelButton _renderButton = new("Render", true);
    private readonly Note _renderNote = new("", true);
    private Column _footer = new(0);
    private int _variations = 1;

    // The Now line's text, or nothing when there is nothing to say.
    private string? _hint;

    // The frame.
    private readonly ChoiceDropDown _aspectPick = new()
    {
        ToolTip = "The shape prilalor renders: a centre crop of the view, framed on the view in prilalor blue.",
    };
    private readonly CheckBox _frameShown = PanelTheme.Native(new CheckBox
    {
        Text = "Show frame",
        ToolTip = "Show what prilalor renders on the view: a thin blue frame (prilalorFrame).",
    });
    private string _shownAspect = "view";
    private bool _syncingFrame;

    // Why the last render failed.
    private string? _lastFailure;

    // Branding; the credits pill opens the billing page.
    private readonly BrandMark _mark = new();
    private readonly PillButton _credits = new("…") { ToolTip = "Your prilalor credits. Click to buy more on prilalor.ai." };
    private static readonly TimeSpan SignInPatience = TimeSpan.FromMinutes(2);

    // The menu: account actions, examples and help.
    private readonly IconButton _menuButton = new(PanelIcon.More, "Your prilalor account, and help");
    private readonly ContextMenu _accountMenu = new();

    // History.
    private const int ThumbPixels = 256;
    private readonly Note _historyStatus = new("", true);
    private readonly ProblemCard _historyProblem = new();
    private readonly Panel _grid = new();
    private readonly LinkButton _seeAllOnline = new("See all on prilalor.ai", "Every render on your account, in your library on prilalor.ai.");
    private readonly PanelButton _historyGoRender = new("Start on Render", true), _historyStudio = new("Open prilalor.ai", false)
    {
        ToolTip = "Studio on prilalor.ai: renders made there show here too.",
    };
    private readonly Dictionary<string, ImageTile> _tiles = [];
    private List<string> _gridIds = [];
    private int _gridColumns;
    private int _tileHeight;
    private Section _historyBody = new(null), _historyEmpty = new(null);
    private bool _historySeen;
    private int _historyLoad;
    private readonly ContextMenu _tileMenu = new();

    private PanelPalette _palette = PanelPalette.Light;
    private int _modelEdits;
    private readonly List<Action> _unsettled = [];

    // Progress shown above Now while a render is in flight.
    private readonly ProblemCard _problem = new();
    private readonly Column _flight = new(Side);
    private Section _progressSection = new(null);
    private string _flightKey = "";

    // Progress cards seen in this panel's lifetime, by id.
    private readonly Dictionary<long, (long Updated, int Seen)> _cardsSeen = [];

    // The progress cards that look like a render, as the poll saw them last.
    private readonly Dictionary<long, FlightCard> _flightCards = [];

    private readonly Dictionary<long, Bitmap> _befores = [];

    private readonly Dictionary<long, CancellationTokenSource> _removals = [];

    // Entries whose press is in flight, claimed against a second press.
    private readonly HashSet<long> _pressJobs = [];
    private Action? _problemRetry;
    private Bitmap? _startingBefore;
    private bool _failureFault = true;

    // The Render page.
    private readonly PromptBox _prompt = new("Describe the render: materials, light, mood…");

    /// <summary>Asks prilalor to write the prompt from the view.</summary>
    private readonly PanelButton _writePrompt = new PanelButton("Write it for me", false)
    {
        ToolTip = "prilalor writes a prompt from the view above. Free (60 an hour, shared with Studio).",
    }.Fit();
    private readonly ChipGrid _modePick = new(128, 2, 32);
    private readonly ChoiceDropDown _enginePick = new(), _widthPick = new()
    {
        ToolTip = "The width the view is captured at and sent to prilalor. The render keeps its shape.",
    };
    private bool _describing, _starting;
    private string? _startingNote;
    private Column _form;

    // Why the last preview could not be made.
    private string? _renderSaid;
    private bool _renderSaidFault;

    // "More settings".
    private readonly StackLayout _moreBody = new() { Spacing = 8, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private Expander? _more;
    private readonly Dictionary<string, string?> _settings = new(StringComparer.Ordinal);
    private RenderCatalog? _catalog;
    private string? _catalogKey = "";
    private bool _savingRequest;
    private bool _catalogLoading;
    private string? _catalogProblem;

    private int? _priceOverride;
    private int _catalogLoad;
    private IReadOnlyList<string> _shownSettings = [];

    private string _engineWanted = "";

    private readonly Label _moreHeader = PanelStyle.Short("More settings", false);

    private readonly Note _tileNote = new("", true);

    // References and style: what the image follows, and how.
    private const string Again = "Click Render again";
    private object? _press;
    private const int ThumbSide = 40;
    private readonly List<PanelReference> _references = [];
    private readonly List<ImageView> _referenceThumbs = [];
    private readonly StackLayout _referenceList = new() { Spacing = 8, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    private readonly DropArea _addReference = new("Add reference images", "Drop images here, paste one, or click to pick. PNG, JPEG or WebP.")
    {
        ToolTip = "A PNG, JPEG or WebP whose style, material or light the render follows.",
    };
    private readonly Label _referenceCount = new()
    {
        TextAlignment = TextAlignment.Right,
        TextColor = PanelStyle.Quiet,
        Wrap = WrapMode.None,
    };
    private readonly Note _referenceNote = new("", true);
    private Section _referenceRows = new(null);
    private const int TileColumns = 2;
    private readonly Dictionary<string, StyleTileView> _styleTiles = [];
    private readonly Panel _styleGrid = new();
    private readonly Note _styleNote = new("", true), _expertNote = new("", true);
    private string _tilesFor = "";
    private string _style;

    // Preview: the view that is captured and sent to prilalor.
    private readonly ChoiceDropDown _viewPick = new()
    {
        ToolTip = "The view to render. A named view is applied for the capture only: your view is put back.",
    }, _displayPick = new()
    {
        ToolTip = "The display mode the view is captured in. Your view keeps its own.",
    };

    /// <summary>The preview's refresh control.</summary>
    private readonly IconButton _refreshPreview = new(PanelIcon.Refresh, "Capture the view again");

    /// <summary>The captured view.</summary>
    private readonly PreviewView _previewView = new()
    {
        ToolTip = "What prilalor is sent: the view as it is now. Click to capture it again.",
    };

    private readonly Note _previewNote = new("", true);

    private readonly PreviewWatch _watch = new();

    // Result: the latest preview and the session's images.
    private readonly ResultImage _latest = new();
    private readonly Label _latestPrompt = PanelStyle.Text("", false), _latestCaption = PanelStyle.Text("", true);
    private readonly IconButton _latestPlace = new(PanelIcon.Place, "Place in model: a picture on the view's construction plane. Undo removes it."),
        _latestSave = new(PanelIcon.Save, "Save image…");
    private readonly LinkButton _latestView = new("View", "View full size, with every action: upscale, animate, extend and more.");
    private readonly Panel _sessionGrid = new();
    private readonly Note _resultSaid = new("", true);
    private readonly PanelButton _emptyStart = new("Start on Render", true), _emptyHistory = new("Open History", false);
    private readonly LinkButton _emptyExamples = new("Or try a Grasshopper example", "Opens Grasshopper with an prilalor example on a new canvas.");
    private bool _formLoaded;
    private const int SessionColumns = 2;
    private readonly List<ImageTile> _sessionTiles = [];
    private Section _resultBody = new(null), _resultEmpty = new(null), _olderSection = new(null);
    private string _sessionKey = "";
    private int _showLoad;
    private readonly HashSet<string> _postersAsked = new(StringComparer.Ordinal);
    private HistoryItem? _shown;

    // Tab bar: a click switches the page shown.
    private readonly TabBar _tabBar = new(PanelTabs.All);
    private PanelTabState _tabState = new(PanelTab.Render);
    private PanelTab? _savedTab;

    // The Welcome page.
    private readonly PanelButton _welcomeSignIn = new("Sign in to prilalor", true);
    private readonly Note _welcomeNote = new("Opens prilalor.ai in your browser. New to prilalor? You can create a free account there.", true),
        _exampleStatus = new("", true);
    private UITimer? _waitForGrasshopper;
    private static readonly TimeSpan GrasshopperWait = TimeSpan.FromSeconds(20);

    private bool _built, _historyKnown;

    public PrilalorPanel(uint documentSerialNumber)
    {
        _docSerial = documentSerialNumber;
        _images = new PanelImages(Post);
        // Registered in a static list of weak references, which lets panels be found without
        // keeping a closed one alive; Dispose takes it out again.
        Remember(this);

        // The parts of the pages are built before the pages that hold them.
        BuildRender();
        BuildResult();
        BuildHistory();

        // Build once, reuse: each page fills the host in turn, and a switch between them
        // keeps them all alive. The nav is at the top and the footer at the foot.
        _welcomePage = new Page(WelcomeSection());
        _renderPage = new Page(RenderSection());
        _resultPage = new Page(ResultPage());
        _historyPage = new Page(HistoryPage());
        BuildTabs();

        var glass = new TableLayout();
        glass.Rows.Add(HeaderSection());
        glass.Rows.Add(_headerLine);       // hairline under the header
        _host.BackgroundColor = PanelStyle.Surface;
        glass.Rows.Add(_tabBar);           // nav row
        // Only the host's row is scaled, so it takes the height the other rows leave.
        glass.Rows.Add(new TableRow(_host) { ScaleHeight = true });
        glass.Rows.Add(_footerLine);
        glass.Rows.Add(NowSection());      // the status line above the footer

        glass.Rows.Add(FooterSection());   // Variations + Render
        Content = glass;
        BackgroundColor = PanelStyle.Surface;

        // Marks construction as finished; handlers wired above can fire before this point.
        _built = true;
        _palette = PanelStyle.Palette;
        PanelTheme.Watch();

        Listen();
        ShowNow();
        ShowLatestFinished();
        RefreshAll();
        ShowPage();

        // Once the panel has been laid out: fit the pages and load the render request.
        SafeEvent.Post("PrilalorPanel", () =>
        {
            if (_disposed) return;
            FitPages();
            LoadRenderRequest();
        });
    }

    /// <summary>Whether anyone is signed in.</summary>
    private static bool SignedIn => Prilalor.Core.Services.Store.Load().SignedIn;

    /// <summary>
    /// Looked up by serial number each time instead of held, so the panel keeps no reference to a
    /// document that has closed.
    /// </summary>
    private RhinoDoc Doc => RhinoRender.Doc(_docSerial);

    private void FitPages()
    {
        _welcomePage.Fit();
        _renderPage.Fit();
        _resultPage.Fit();
        _historyPage.Fit();
    }

    /// <summary>One heading style across the page, instead of one per block.</summary>
    private static Control Heading(string text) => Left(PanelStyle.Short(text, true));

    // ----- Building pieces ------------------------------------------------------------

    /// <summary>A block's fields with their spacing.</summary>
    private static Column Group(params Control[] items) => new(8, items);

    /// <summary>A control with a left-aligned, fixed-width label in the same row.</summary>
    private static Control Field(string label, Control control) => new TableLayout
    {
        Spacing = new Size(8, 0),
        Rows = { new TableRow(
            new TableCell(new Label { Text = label, Width = LabelWidth, Wrap = WrapMode.Word, VerticalAlignment = VerticalAlignment.Center, TextColor = PanelStyle.Ink }, false),
            new TableCell(control, true)) },
    };

    /// <summary>Pins a control to the leading edge of a row that expands.</summary>
    private static Control Left(Control control) => new TableLayout
    {
        Rows = { new TableRow(new TableCell(control, false), new TableCell(null, true)) },
    };

    /// <summary>Runs UI work on the Rhino UI thread, unless the panel is gone; a failure is
    /// written to the command line.</summary>
    private void Post(Action action)
    {
        RhinoApp.InvokeOnUiThread(new Action(() =>
        {
            // Work queued before Dispose can still run after it; this check keeps it off controls
            // that are already disposed.
            if (_disposed) return;
            try
            {
                action();
            }
            catch (Exception exc)
            {
                // A failing UI action is reported and swallowed, so one bad callback cannot bring
                // down Rhino's UI thread.
                RhinoApp.WriteLine("prilalor panel: " + exc.Message);
            }
        }));
    }

    // ----- Work off the UI thread --------------------------------------------------------

    /// <summary>Runs a job off the UI thread for as long as the panel is open.</summary>
    private void Background(Func<CancellationToken, Task> work, Action<Exception>? failed = null) => Run(_life.Token, work, failed);

    /// <summary>
    /// Runs a job off the UI thread until it finishes, however the panel ends.
    /// </summary>
    private void Detached(Func<CancellationToken, Task> work, Action<Exception>? failed = null) => Run(CancellationToken.None, work, failed);

    private void Run(CancellationToken ct, Func<CancellationToken, Task> work, Action<Exception>? failed)
    {
        // Fire and forget: the task is never awaited, so every exception must be caught inside, as
        // here.
        _ = Task.Run(async () =>
        {
            try
            {
                await work(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Closing the panel.
            }
            catch (Exception exc)
            {
                // The handler runs on the UI thread and is skipped once the panel is disposed;
                // with no handler the failure is dropped without a trace.
                if (failed != null) Post(() => failed(exc));
            }
        });
    }

    /// <summary>Reloads the account and the history.</summary>
    private void RefreshAll()
    {
        RefreshAccount();
        LoadHistory();
    }

    /// <summary>Disposes this panel and every control on it.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            // Set first, so a Post or a background callback that lands while the rest of this
            // teardown runs sees the panel as gone and does nothing.
            _disposed = true;
            StopListening();
            Forget(this);
            // Cancels every Background job; a Detached job runs on, and its callbacks are dropped
            // by Post once _disposed is set.
            _life.Cancel();
            _signInCts?.Cancel();
            SettleAll();
            CaptureFrame.Changed -= OnFrameChanged;
            StopWaiting();
            DisposeProgress();
            DisposeResult();
            DisposeRender();
            DisposeHistory();
            foreach (var page in new[] { _welcomePage, _renderPage, _resultPage, _historyPage })
            {
                // Only a page that is not in the host is disposed here; the page in the host is
                // owned by the panel's content and is disposed with it by base.Dispose, so
                // disposing it here as well would dispose it twice.
                if (!ReferenceEquals(_host.Content, page.Scroll)) page.Scroll.Dispose();
            }
            _images.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>The "now" line at the foot of the panel.</summary>
    private Control NowSection()
    {
        _nowBox = new StackLayout
        {
            Padding = new Padding(Side, 12, Side, 0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items = { _nowLines },
            Visible = false,
        };
        return _nowBox;
    }

    // ----- Actions from the controls -----------------------------------------------------------

    /// <summary>The bottom block: Variations, Render and the note under them.</summary>
    private Control FooterSection()
    {
        _variationsPick.SelectedIndex = 0;
        _variationsPick.SelectedIndexChanged += (_, _) =>
        {
            // SelectedIndex is -1 when nothing is selected, for instance when ShowVariations is
            // given a count that is not one of the stops, so that case leaves _variations alone.
            if (_variationsPick.SelectedIndex < 0) return;
            _variations = PanelRender.VariationStops[_variationsPick.SelectedIndex];
            FormChanged();
        };
        _renderButton.Click += (_, _) => RenderClicked();
        _footer = new Column(
            8,
            new TableLayout
            {
                Spacing = new Size(8, 0),
                Rows = { new TableRow(
                    new TableCell(Left(PanelStyle.Short("Variations", false)), true),
                    new TableCell(_variationsPick, false)) },
            },
            _renderButton,
            _renderNote)
        { Padding = new Padding(Side, 12, Side, 12) };
        return _footer;
    }

    /// <summary>Selects one of the standard counts and draws it as set.</summary>
    private void ShowVariations(int n)
    {
        _variations = n;
        // A count that is not among the stops gives -1, which clears the selection while
        // _variations still holds the number.
        _variationsPick.SelectedIndex = PanelRender.VariationStops.ToList().IndexOf(n);
    }

    /// <summary>
    /// Shows the current now block: the Now line and the sections around it.
    /// Called after every change that could move the block or change its line.
    /// </summary>
    private void ShowNow()
    {
        var line = _hint;
        // A null hint leaves the old text in place; ShowSections decides whether the box is seen
        // at all.
        if (line != null && _nowLines.Text != line) _nowLines.Text = line;
        ShowSections();
    }

    /// <summary>Says what is about to happen or just went wrong, echoes it to the command line, and draws it now.</summary>
    private void Hint(string? text)
    {
        // Empty or whitespace text counts as nothing to say, and is neither shown nor written to
        // the command line.
        _hint = string.IsNullOrWhiteSpace(text) ? null : text;
        if (_hint != null) RhinoApp.WriteLine("prilalor: " + _hint);
        ShowNow();
    }

    // ----- The frame -------------------------------------------------------------------------

    private void BuildFrame()
    {
        _aspectPick.Fill(FrameRules.Choices(), CaptureFrame.Aspect, false);
        _shownAspect = CaptureFrame.Aspect;
        _frameShown.Checked = CaptureFrame.Enabled;
        _aspectPick.ValueChanged += (_, _) => { if (!_syncingFrame) CaptureFrame.Pick(_aspectPick.Value); };
        _frameShown.CheckedChanged += (_, _) => { if (!_syncingFrame) CaptureFrame.Enabled = _frameShown.Checked.GetValueOrDefault(); };
        // The frame follows the view picker so that it is drawn on the view that will be captured.
        _viewPick.ValueChanged += (_, _) => CaptureFrame.View = _viewPick.Value;
        CaptureFrame.View = _viewPick.Value;
        CaptureFrame.Changed += OnFrameChanged;
    }

    private Control FrameRow() => Group(
        Field("Shape", _aspectPick),
        // "Show frame" sits under Shape's picker, flush with the fields.
        new TableLayout
        {
            Spacing = new Size(8, 0),
            Rows = { new TableRow(
                new TableCell(new Panel { Width = LabelWidth }, false), // The label column's width, so the checkbox starts where the fields do
                new TableCell(_frameShown, true)) },
        });

    /// <summary>
    /// Shows a change the frame made somewhere else, and captures again when the
    /// frame's shape changed.
    /// </summary>
    private void OnFrameChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            // The panel can outlive its subscription when Dispose is skipped, so the handler
            // unhooks itself the first time it runs on a disposed panel.
            CaptureFrame.Changed -= OnFrameChanged;
            return;
        }

        // Selecting the aspect and setting the checkbox raise their own change events; while this
        // flag is set those handlers do not write back to CaptureFrame, so the change does not
        // loop.
        _syncingFrame = true;
        try
        {
            _aspectPick.Select(CaptureFrame.Aspect);
            _frameShown.Checked = CaptureFrame.Enabled;
        }
        finally { _syncingFrame = false; }

        // A change to Enabled or View alone keeps the captured image; only a new shape needs a new
        // capture, because the crop differs.
        if (CaptureFrame.Aspect == _shownAspect) return;
        _shownAspect = CaptureFrame.Aspect;
        CapturePreview(null);
    }

    // ----- Header ----------------------------------------------------------------------------

    private bool SigningIn => _signInCts != null;

    /// <summary>The header: brand, credits, account menu.</summary>
    private Control HeaderSection()
    {
        _credits.Click += (_, _) => OpenLink("https://prilalor.ai/billing");
        _menuButton.Click += (_, _) => AccountMenu().Show(_menuButton);
        // Kept hidden until ShowAccount runs, so a signed-out user never sees an empty pill.
        _credits.Visible = false; // hidden until an account is known (ShowAccount)
        return new TableLayout
        {
            Padding = new Padding(Side, 8, 8, 8),
            Spacing = new Size(8, 0),
            Rows = { new TableRow(
                new TableCell(_mark, true),
                new TableCell(_credits, false),
                new TableCell(_menuButton, false)) },
        };
    }

    // ----- The account -----------------------------------------------------------------------

    /// <summary>Asks prilalor who is signed in and what they have.</summary>
    private void RefreshAccount()
    {
        ShowSections();

        // Signed out, no request is made and both the balance and the problem are cleared, so the
        // pill hides rather than showing a stale account.
        if (!SignedIn)
        {
            _accountInfo = null;
            _accountProblem = null;
            ShowAccount();
            return;
        }

        // Each load takes a ticket; a reply whose ticket is no longer the latest is dropped, so an
        // older, slower answer never overwrites a newer one.
        var load = ++_accountLoad;
        Background(async ct =>
        {
            var account = await Api.AccountAsync(ct).ConfigureAwait(false);
            Post(() =>
            {
                if (load != _accountLoad) return;
                _accountInfo = account;
                _accountProblem = null;
                ShowAccount();
            });
        }, exc =>
        {
            // The failure handler runs on the UI thread through Post, so it reads the same
            // _accountLoad as the success path.
            if (load != _accountLoad) return; // Out of date: a later load has started
            _accountProblem = PanelProblems.Of(exc, false).Text;
            ShowAccount();
        });
    }

    /// <summary>Puts the account's current state on screen: the credits pill and its tooltip.</summary>
    private void ShowAccount()
    {
        _credits.Visible = SignedIn;
        // Neither a balance nor a problem yet means a load is still in flight: the pill shows "…"
        // rather than a number or an error.
        if (_accountInfo == null && _accountProblem == null)
        {
            _credits.Text = "…"; // No balance yet
            _credits.ToolTip = "Loading your balance…";
            return;
        }

        // A balance wins over a problem; RefreshAccount clears the problem whenever a balance
        // arrives, so both are set only if the code is bypassed.
        if (_accountInfo is { } info)
        {
            _credits.Text = PanelText.Credits(info);
            _credits.ToolTip = PanelText.Account(info) + ". Click to buy credits on prilalor.ai.";
            return;
        }

        if (_accountProblem is { } problem)
        {
            _credits.Text = "Credits ?";
            _credits.ToolTip = problem;
            return;
        }
    }

    /// <summary>The menu: the account's fact, its actions, and sign-out.</summary>
    private ContextMenu AccountMenu()
    {
        var menu = _accountMenu;
        // The one menu is refilled on every open, so it always reflects the sign-in state and
        // account of that moment.
        menu.Items.Clear();

        if (SignedIn)
        {
            // Falls back to the last account problem, then to a plain line, when no account
            // details have loaded.
            var who = _accountInfo is { } info ? PanelText.Account(info) : _accountProblem ?? "Signed in to prilalor";
            menu.Items.Add(new ButtonMenuItem { Text = who, Enabled = false });
            menu.Items.Add(new SeparatorMenuItem());
            menu.Items.Add(Item("Refresh", RefreshAll));
            menu.Items.Add(Item("Buy credits…", () => OpenLink("https://prilalor.ai/billing")));
            menu.Items.Add(Item("Your renders on prilalor.ai", () => OpenLink("https://prilalor.ai/library")));
            menu.Items.Add(new SeparatorMenuItem());
            menu.Items.Add(ExamplesMenu());
            menu.Items.Add(Item("Help", () => OpenLink("https://prilalor.ai/help")));
            menu.Items.Add(new SeparatorMenuItem());
            menu.Items.Add(Item("Sign out", SignOut));
        }
        else
        {
            menu.Items.Add(ExamplesMenu());
            menu.Items.Add(Item("Help", () => OpenLink("https://prilalor.ai/help")));
        }

        return menu;
    }

    private static ButtonMenuItem Item(string text, Action click)
    {
        var item = new ButtonMenuItem { Text = text };
        // Wrapped so that an exception from a menu action is handled by SafeEvent and does not
        // escape the menu's event.
        item.Click += SafeEvent.Wrap<EventArgs>((_, _) => click());
        return item;
    }

    /// <summary>Hands a web page to the user's browser, reporting rather than throwing.</summary>
    private void OpenLink(string url)
    {
        // A browser that fails to open is reported on the command line and never thrown back to
        // the caller.
        try { Desktop.Open(url); }
        catch (Exception exc) { RhinoApp.WriteLine($"prilalor could not open {url}: {exc.Message}"); }
    }
}
