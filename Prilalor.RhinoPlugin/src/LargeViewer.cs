/*
 * Shows one render from History at large size in a single reusable window, with a sidebar of its
 * facts and actions and a marking mode for area edits. The static Open either builds the window or
 * re-points the open one, and ShowRender then drives the rest: it picks the picture and its
 * compare source, updates the step counter and variation strip, refreshes the sidebar through
 * ShowBar and ShowActions, syncs the marking row and starts a download when the file is missing.
 * Presses go through the host panel, and the viewer follows them with _running, _awaitVerb and
 * _awaitJob until render events report the outcome of their job. Server calls for prices, links,
 * downloads and linework run on worker tasks and come back through Post, which drops the work once
 * the window has closed. Decoded pictures are cached by path and trimmed to a small number, and on
 * close the viewer releases all of them and removes its subscriptions to static events.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Eto.Drawing;
using Rhino;
using Rhino.UI;
using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Core.Downloads;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Prilalor.Core.Regions;
using Prilalor.Core.Viewer;
using Prilalor.Model;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The render in a window: fit, 100 %, zoom, pan, the compare modes and a
/// split against its source.
///
/// One window per open: clicking another render in History brings this
/// one forward and shows that render instead of opening a second. Esc closes
/// it.
///
/// Beside the image: the chosen render's prompt and numbers, its actions
/// (upscale, enhance, background, extend, animate, edit an area, place in
/// Rhino, save, copy, linework) and links to open it. An edit first paints
/// the area to change (EditMarks).
/// </summary>
internal sealed class LargeViewer : Form
{
    /// <summary>
    /// The prices the buttons name, loaded once from the server.
    /// </summary>
    private readonly Dictionary<ResultAction, int?> _prices = new();

    /// <summary>
    /// Actions pressed here that have not yet reported they are finished. Show labels their buttons
    /// "starting…" and disables them, and both Pressed and Linework ignore a second press of an
    /// action already in this set.
    /// </summary>
    private readonly HashSet<ResultAction> _running = new();

    private readonly PanelButton _upscale = new(PanelActionText.Name(ResultAction.Upscale), true);

    private readonly PanelButton _placeButton = new(PanelActionText.Name(ResultAction.Place), false);

    private readonly PanelButton _saveButton = new("Save image…", false)
    {
        ToolTip = "A copy of the render, wherever you pick.",
    };

    private readonly PanelButton _copyButton = new("Copy image", false)
    {
        ToolTip = "The render at full size, on the clipboard.",
    };
    private readonly PanelButton _enhance = new(PanelActionText.Name(ResultAction.Enhance), false);
    private readonly PanelButton _removeBackground = new(PanelActionText.Name(ResultAction.RemoveBackground), false);
    private readonly PanelButton _extendOpen = new("Extend…", false);
    private readonly PanelButton _animateOpen = new("Animate…", false);
    private readonly PanelButton _editOpen = new("Edit area…", false)
    {
        ToolTip = "Paint over a part of the render and say what to change there.",
    };
    private readonly PanelButton _linework = new(PanelActionText.Name(ResultAction.Linework), false);
    private readonly PanelButton _playButton = new("Play", true) { ToolTip = "Plays in your video player" };
    private readonly PanelButton _saveAnimation = new(ViewerButtons.SaveLabel(true), false)
    {
        ToolTip = "The animation (.mp4), wherever you pick.",
    };
    /// <summary>
    /// Empty placeholders until ActionsSection builds the sidebar and replaces them. _actionsBox
    /// wraps both rows and is hidden by ShowActions while a sheet is open.
    /// </summary>
    private Section _actionsBox = new Section(null);

    /// <summary>The render's main actions.</summary>
    private Section _stillActions = new Section(null);

    /// <summary>An animation's own row: played in the video player, its file saved.</summary>
    private Section _videoActions = new Section(null);
    /// <summary>
    /// Null until the first price load succeeds. While it is null nothing is shown as locked, and
    /// Pressed opens the plans page only for the video lock, not for the account check.
    /// </summary>
    private PaidTools? _paid;

    /// <summary>
    /// Asked once per viewer; a failed attempt clears it so the next look
    /// asks again.
    /// </summary>
    private bool _pricesAsked;

    /// <summary>
    /// So an old load finishing late does not light the buttons a second time.
    /// </summary>
    private int _priceLoad;

    /// <summary>
    /// Width of the sidebar in pixels. PlaceSidebar puts the splitter this far from the window's
    /// right edge.
    /// </summary>
    private const int SidebarWidth = 288;
    private readonly Label _prompt = PanelStyle.Text("", false);
    private readonly Label _meta = PanelStyle.Text("", true);
    private readonly Note _status = new("", false);
    private readonly LinkButton _seeProgress = new("See progress",
        "The prilalor panel's Result tab, where everything rendering shows.");
    private readonly LinkButton _useSettings = new("Use these settings", null);
    private readonly LinkButton _copyPrompt = new("Copy prompt", null);
    private readonly LinkButton _openInPrilalor = new("Open in prilalor", "This render on prilalor.ai.");
    private readonly LinkButton _openFile = new("Open file", null);
    private readonly LinkButton _reveal = new(Desktop.RevealLabel(Desktop.Current), null);
    private Section _progressRow = new Section(null);
    private Scrollable? _sidebar;
    /// <summary>
    /// The last bitmap handed to the clipboard. It is kept until the next copy replaces it or the
    /// window closes (DisposeBar).
    /// </summary>
    private Bitmap? _copied;
    private bool _sidebarShown = true;

    /// <summary>
    /// Settings key where OnClosed stores the window as "x,y,width,height" in invariant digits, and
    /// where PlaceWindow reads it back.
    /// </summary>
    private const string BoundsKey = "largeViewerBounds";
    /// <summary>
    /// Upper bound for the decoded pictures kept in _images. Pictures requested since the last
    /// ShowRender are exempt from eviction, so the cache can hold more than this.
    /// </summary>
    private const int KeptImages = 12;
    /// <summary>
    /// The one viewer that Open reuses. OnClosed clears it, and so does Open when the window it
    /// just made never became visible.
    /// </summary>
    private static LargeViewer? _open;

    private readonly LargeViewerCanvas _canvas = new();
    private readonly LargeViewerStrip _strip = new();
    private readonly SegmentedButton _modes = new() { SelectionMode = SegmentedSelectionMode.Single };
    private readonly PanelButton _previous =
        new PanelButton("←", false) { ToolTip = "The newer render in History (←)" }.Fit();
    private readonly PanelButton _next =
        new PanelButton("→", false) { ToolTip = "The older render in History (→)" }.Fit();
    private readonly Label _step = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        TextColor = PanelStyle.Quiet,
    };
    private readonly PanelButton _fit =
        new PanelButton("Fit", false) { ToolTip = "The whole image in the window (F)" }.Fit();
    private readonly PanelButton _actual = new PanelButton("100 %", false)
    {
        ToolTip = "One image pixel to one screen pixel (1). Scroll to zoom, drag to pan.",
    }.Fit();
    private readonly Label _zoom = new()
    {
        VerticalAlignment = VerticalAlignment.Center,
        TextColor = PanelStyle.Quiet,
    };
    private readonly PanelButton _details = new PanelButton("Details", false)
    {
        ToolTip = "Show or hide the sidebar: the render's details and every action.",
    }.Fit();
    private Splitter? _split;

    /// <summary>
    /// Decoded pictures by file path, compared ordinally, so two paths that differ only in case are
    /// separate entries.
    /// </summary>
    private readonly Dictionary<string, LargeViewerImage> _images = new(StringComparer.Ordinal);
    /// <summary>
    /// Paths in _images ordered from least to most recently shown. Eviction in Image takes from the
    /// front.
    /// </summary>
    private readonly List<string> _imageOrder = new();
    /// <summary>
    /// Paths requested since the last ShowRender cleared this set. Image never evicts them.
    /// </summary>
    private readonly HashSet<string> _inUse = new(StringComparer.Ordinal);

    /// <summary>
    /// A weak reference does not keep the panel alive. Host falls back to the current panel when
    /// the target is gone or no longer alive.
    /// </summary>
    private WeakReference<ILargeViewerHost> _host;
    private HistoryItem? _item;
    /// <summary>
    /// Set first thing in OnClosed. Post, OnThemeChanged and OpenOrFront check it, so late
    /// callbacks leave a closed window alone.
    /// </summary>
    private bool _closed;

    private readonly SegmentedButton _tool = new() { SelectionMode = SegmentedSelectionMode.Single };
    /// <summary>
    /// The radius reaches the canvas only through ValueChanged in BuildEdit.
    /// </summary>
    private readonly Slider _brush = new()
    {
        MinValue = 4,
        MaxValue = 160,
        Value = 24,
        Width = 128,
        ToolTip = "The brush's size",
    };
    private readonly Button _undoMark = new() { Text = "Undo" };
    private readonly Button _clearMarks = new() { Text = "Clear" };
    private readonly TextBox _editPrompt = PanelTheme.Native(new TextBox
    {
        PlaceholderText = "What to change, e.g. make this glass",
    });
    private readonly Button _erase = new()
    {
        ToolTip = "Removes what the area covers and fills in the background.",
    };
    private readonly PanelButton _edit = new("Edit", true);
    private readonly Label _editHint = PanelStyle.Text(
        "Paint over the area to change, or drag a rectangle round it. Right-drag pans, scroll zooms.", true);
    private StackLayout? _editBox;
    private EditMarks? _marks;
    /// <summary>
    /// Credits for an edit, shown on both edit buttons. It stays null until LoadEditPrice succeeds.
    /// </summary>
    private int? _editPrice;
    /// <summary>
    /// Stays true after a successful load, so the price is fetched once per viewer; a failed load
    /// resets it.
    /// </summary>
    private bool _editPriceAsked;
    /// <summary>
    /// True from RunEdit's send until the host's completion callback. While it is set, a second
    /// send is blocked and Edit reads "starting…".
    /// </summary>
    private bool _editRunning;
    /// <summary>
    /// The Verb of the press just sent. OnRenderEvent matches it against a queued job's mode to
    /// learn the job number, then clears it.
    /// </summary>
    private string? _awaitVerb;
    /// <summary>
    /// The job number of this viewer's own press once it is queued. OnRenderEvent reports and acts
    /// on the Failed or Finished event of this job only.
    /// </summary>
    private long? _awaitJob;

    private readonly IconButton _sheetBack = new(PanelIcon.Back, "Back to the actions (Esc)");
    private readonly Label _sheetTitle = PanelStyle.AlignLeft(new Label
    {
        Font = PanelStyle.Heading(),
        Wrap = WrapMode.None,
        TextColor = PanelStyle.Ink,
    });
    private readonly Label _sheetLine = PanelStyle.Text("", true);
    private readonly Panel _sheetBody = new();
    private readonly ChipGrid _extendShapes = new(56, 3, 32);
    private readonly ExtendPreview _extendPreview = new();
    private readonly PanelButton _extendGo = new(PanelActionText.Name(ResultAction.Extend), true);
    private readonly PromptBox _animatePrompt = new(
        "Describe the motion, e.g. slow push-in toward the entrance, people walking, trees swaying")
    {
        Height = 72,
    };
    private readonly ChipGrid _animateModel = new(112, 1, 32);
    private readonly SegmentedControl _animateLength = new(VideoOptions.Durations.Select(d => $"{d} s"));
    private readonly ChipGrid _animateCamera = new(112, 2, 32);
    private readonly ChipGrid _animateMotion = new(64, 2, 32);
    private readonly PanelButton _animateGo = new(PanelActionText.Name(ResultAction.Video), true);
    private Section _sheetBox = new Section(null);
    private Section _lengthRow = new Section(null);
    private Control? _extendBody;
    private Control? _animateBody;
    private Control? _editBody;
    /// <summary>
    /// Which sheet replaces the actions in the sidebar. EditArea also switches the canvas to
    /// marking through Mode.
    /// </summary>
    private ViewerSheet _sheet;
    /// <summary>
    /// The render whose size last set the Extend default and preview. When a different render id is
    /// shown, ShowSheet reads the size again.
    /// </summary>
    private string? _extendFor;
    /// <summary>
    /// Set by the shape grid's ValueChanged and never cleared. Once it is set, ShowSheet no longer
    /// picks the aspect from a render's shape.
    /// </summary>
    private bool _aspectPicked;
    /// <summary>
    /// Set by the camera grid's ValueChanged and passed to CameraAfterPrompt along with the prompt.
    /// </summary>
    private bool _cameraPicked;
    /// <summary>
    /// Credits for the animation as it is set up now. It is null while unknown or while the new
    /// price is loading.
    /// </summary>
    private int? _videoPrice;
    /// <summary>
    /// The PriceKey of the last video setup that was priced. RefreshVideoPrice skips the server
    /// while the key is unchanged, and emptying the key forces a new request.
    /// </summary>
    private string _videoPriceKey = "";
    /// <summary>
    /// Tags each video price request. A reply whose tag is no longer the latest is dropped, so a
    /// slow answer for old settings cannot overwrite the price for newer ones.
    /// </summary>
    private int _videoLoad;

    /// <summary>The actions whose prices the buttons show.</summary>
    private static readonly ResultAction[] Priced =
    {
        ResultAction.Upscale, ResultAction.Enhance, ResultAction.RemoveBackground, ResultAction.Extend,
    };

    /// <summary>
    /// Wires each sidebar action button to its handler. It is called once, from BuildBar in the
    /// constructor, so each handler is attached once. Both Save buttons go through SaveImage, which
    /// saves whatever file the current item has.
    /// </summary>
    private void BuildActions()
    {
        _upscale.Click += (_, _) => Pressed(ResultAction.Upscale);
        _placeButton.Click += (_, _) => Place();
        _saveButton.Click += (_, _) => SaveImage();
        _copyButton.Click += (_, _) => CopyImage();
        _enhance.Click += (_, _) => Pressed(ResultAction.Enhance);
        _removeBackground.Click += (_, _) => Pressed(ResultAction.RemoveBackground);
        _extendOpen.Click += (_, _) => OpenSheet(ViewerSheet.Extend);
        _animateOpen.Click += (_, _) => OpenSheet(ViewerSheet.Animate);
        _editOpen.Click += (_, _) => OpenSheet(ViewerSheet.EditArea);
        _linework.Click += (_, _) => Linework();
        _playButton.Click += (_, _) => PlayVideo();
        _saveAnimation.Click += (_, _) => SaveImage();
    }

    /// <summary>
    /// Builds the still row and the animation row inside one _actionsBox and keeps all three in
    /// fields. ShowActions later switches which row shows. The secondary buttons have Row set after
    /// the layout is made.
    /// </summary>
    private Control ActionsSection()
    {
        _stillActions = new Section(new Column(24,
            new Column(8,
                _upscale,
                new PairRow(_placeButton, _saveButton),
                _copyButton),
            new Column(2,
                LeftOf(PanelStyle.Short("More", true)),
                _enhance, _removeBackground, _extendOpen, _animateOpen, _editOpen,
                _linework)));
        _videoActions = new Section(new Column(8, _playButton, _saveAnimation))
        {
            Visible = false,
        };
        _actionsBox = new Section(new Column(0, _stillActions, _videoActions));
        foreach (var button in new[]
        {
            _enhance, _removeBackground, _extendOpen, _animateOpen, _editOpen, _linework,
        })
            button.Row = true;
        return _actionsBox;
    }

    /// <summary>
    /// Hands the clip to the system's default player through Desktop.Open. A missing file means the
    /// download has not finished, so nothing opens; an exception while opening becomes a status
    /// line through Try.
    /// </summary>
    private void PlayVideo()
    {
        var file = FileOf(_item);
        if (file == null || !File.Exists(file))
        {
            Say("The animation is still downloading. Try again in a moment.");
            return;
        }

        Try(() =>
        {
            Desktop.Open(file);
            Say("Playing in your video player.");
        });
    }

    /// <summary>
    /// The action buttons for the current render: their labels with the
    /// server's prices, whether each applies, and the still or the
    /// animation row.
    /// </summary>
    private void ShowActions()
    {
        var item = _item;
        var file = FileOf(item);
        // Starts the one-time price load. When it answers, the reply calls ShowActions again with
        // the prices filled in.
        LoadActionPrices();

        // Locked only when the paid tools were loaded and report them unavailable; before that
        // load, labels show no lock.
        var locked = _paid != null && !_paid.Available;
        Show(_upscale, ResultAction.Upscale, PanelActionText.Label(
            ResultAction.Upscale, PriceOf(ResultAction.Upscale), locked), item, file);
        Show(_enhance, ResultAction.Enhance, PanelActionText.Label(
            ResultAction.Enhance, PriceOf(ResultAction.Enhance), locked), item, file);
        Show(_removeBackground, ResultAction.RemoveBackground, PanelActionText.Label(
            ResultAction.RemoveBackground, PriceOf(ResultAction.RemoveBackground), locked), item, file);
        // The Extend and Animate openers pass running: false because they open sheets instead of
        // sending. A press in flight does not relabel or disable them; the sheet's own Go button
        // shows the running state.
        Show(_extendOpen, ResultAction.Extend, "Extend…", item, file, running: false);
        Show(_animateOpen, ResultAction.Video,
            PanelActionText.VideoToggleLabel(_videoPrice, locked || VideoAccess.Locked), item, file, running: false);
        Show(_placeButton, ResultAction.Place,
            PanelActionText.Name(ResultAction.Place), item, file);
        Show(_linework, ResultAction.Linework,
            PanelActionText.Name(ResultAction.Linework), item, file);
        _saveButton.Enabled = file != null;
        // A video item turns Save into "Save animation…". Copy and Edit area apply only to stills.
        _saveButton.Text = item != null && PanelActions.IsVideo(item, file)
            ? "Save animation…" : "Save image…";
        _copyButton.Enabled = file != null && item != null && !PanelActions.IsVideo(item, file);
        _editOpen.Enabled = item != null && file != null && !PanelActions.IsVideo(item, file);

        var video = item != null && PanelActions.IsVideo(item, file);
        _stillActions.Showing = !video;
        _videoActions.Showing = video;
        _playButton.Enabled = file != null;
        _playButton.ToolTip = file == null
            ? "The animation is still downloading. Try again in a moment."
            : "Plays in your video player";
        _saveAnimation.Enabled = file != null;

        // The actions hide while a sheet is open, and ShowSheet then fills the sheet or hides it,
        // so the two never show together.
        _actionsBox.Showing = _sheet == ViewerSheet.None;
        ShowSheet();
    }

    /// <summary>
    /// Null both for an action whose price has not loaded and for one whose price request failed.
    /// </summary>
    private int? PriceOf(ResultAction action) =>
        _prices.TryGetValue(action, out var price) ? price : null;

    private void Show(
        PanelButton button,
        ResultAction action,
        string text,
        HistoryItem? item,
        string? file,
        bool running = true)
    {
        // why is null when the action applies to this item and file. Otherwise it holds the
        // reason, which becomes the tooltip of the disabled button.
        var why = PanelActions.WhyNot(action, item, file);
        // A press is remembered here until the server has answered it.
        var sent = running && _running.Contains(action);
        button.Text = sent ? PanelActionText.Name(action) + " · starting…" : text;
        button.Enabled = why == null && !sent;
        button.ToolTip = why ?? PanelActionText.Hint(action);
    }

    /// <summary>
    /// The account's paid tools and the priced actions' credits, asked off
    /// the UI thread once per viewer; a failed load lets the next look ask
    /// again.
    /// </summary>
    private void LoadActionPrices()
    {
        // A signed-out viewer asks for nothing and leaves _pricesAsked unset, so after signing in
        // the next ShowActions starts the load.
        if (_pricesAsked || !Services.Store.Load().SignedIn) return;
        _pricesAsked = true;
        // Each load gets a new number. Replies compare it with _priceLoad, so only the latest load
        // writes its prices or resets the flag.
        var load = ++_priceLoad;
        Task.Run(async () =>
        {
            try
            {
                // The paid-tools status comes first. If it throws, no price is stored and the
                // outer catch lets the next look ask again.
                var paid = await Services.Api.PaidToolsAsync(CancellationToken.None).ConfigureAwait(false);
                var found = new Dictionary<ResultAction, int?>();
                foreach (var action in Priced)
                    try
                    {
                        // Prices are asked one after another. A PrilalorException for one action
                        // leaves only that button without a price, and the others still load.
                        found[action] = (await PanelActions.Create(action, null, null).PriceAsync(Services.Api, CancellationToken.None)
                            .ConfigureAwait(false)).Credits;
                    }
                    catch (PrilalorException)
                    {
                        // No price to show for that button.
                        found[action] = null;
                    }

                // The results are applied on the UI thread through Post, which does nothing once
                // the window has closed.
                Post(() =>
                {
                    if (load != _priceLoad) return;
                    _paid = paid;
                    foreach (var (action, price) in found)
                        _prices[action] = price;
                    ShowActions();
                });
            }
            catch (Exception)
            {
                // Offline or a broken server: the next look asks again.
                Post(() =>
                {
                    if (load == _priceLoad) _pricesAsked = false;
                });
            }
        });
    }

    /// <summary>
    /// Sends a result action for the current render through the host panel. The checks run in this
    /// order: no item or already running, the action's own reason, the paid lock (which opens the
    /// plans page), a source that can be sent, then a live host. Each failed check ends with a
    /// status line, and nothing is sent.
    /// </summary>
    private void Pressed(ResultAction what)
    {
        var item = _item;
        if (item == null || _running.Contains(what)) return;
        var file = FileOf(item);
        var why = PanelActions.WhyNot(what, item, file);
        if (why != null)
        {
            Say(why);
            return;
        }

        // A paid action without a plan on the account opens the plans instead.
        if (PanelActions.PaidOnly(what)
            && (_paid is { Available: false } || what == ResultAction.Video && VideoAccess.Locked))
        {
            OpenPlans(PanelActionText.Name(what));
            return;
        }

        var source = PanelActions.Source(item, file);
        if (source == null)
        {
            Say(PanelActions.WhyNot(ResultAction.Place, item, file)
                ?? "This render cannot be sent to prilalor from here.");
            return;
        }

        if (Host is not { } host)
        {
            Say("Open the prilalor panel (the prilalor command) to use this from here.");
            return;
        }

        // Extend carries the chosen aspect and Video carries the sheet's full video spec; the
        // other actions get neither.
        var action = what == ResultAction.Extend
            ? PanelActions.Create(what, SelectedAspect, null)
            : what == ResultAction.Video
                ? PanelActions.Create(what, null, SelectedVideo())
                : PanelActions.Create(what, null, null);
        // For Extend the verb names the aspect, for example "Extend to 4:3", so the start message
        // says which shape was asked for.
        var verb = what == ResultAction.Extend
            ? "Extend to " + SelectedAspect
            : PanelActionText.Name(what);

        // Marked running before the host is called, so the ShowActions just below already shows
        // "starting…" and a second press is ignored.
        _running.Add(what);
        // OnRenderEvent matches the action's Verb against the queued job's mode; it does not use
        // the display verb built above.
        _awaitVerb = action.Verb;
        _awaitJob = null;
        Say("");  // a message left by the last round must not outlive this press
        ShowActions();
        host.PressFromViewer(PanelActions.Work(action), new[] { source },
            PanelActionText.Name(what),
            said =>
            {
                // A start spoken with the bare name means the worker has yet
                // to speak: say it with this press's own verb.
                var unanswered = said == PanelActionText.Started(PanelActionText.Name(what));
                // When the host only echoes the generic start for this action's name, the message
                // is replaced by one with this press's verb and the progress link is shown. Any
                // other message is shown as it is, without the link.
                Said(unanswered ? PanelActionText.Started(verb) : said, unanswered);
            },
            () =>
            {
                // The completion callback clears the running mark and the pending verb. A job
                // number already learned stays in _awaitJob, so the job's outcome can still be
                // matched.
                _running.Remove(what);
                _awaitVerb = null;
                ShowActions();
            });
    }

    /// <summary>
    /// Opens the account's plans page, or the default pricing page when the paid tools have not
    /// loaded. If the system cannot open it, the message includes the error text.
    /// </summary>
    private void OpenPlans(string verb)
    {
        try
        {
            Desktop.Open(_paid?.PlansUrl ?? "https://prilalor.ai/pricing");
            Say(PanelActionText.PlansOpened(verb));
        }
        catch (Exception error)
        {
            Say(PostActions.PlanText(verb, _paid?.PlansUrl) + " (" + error.Message + ")");
        }
    }

    /// <summary>
    /// While a text field has focus the navigation keys are its own; Esc
    /// still closes.
    /// </summary>
    private bool TextFocused => _editPrompt.HasFocus || _animatePrompt.HasFocus;

    /// <summary>
    /// Wires the sidebar links, then the action buttons and the sheets. The constructor calls it
    /// once, before Sidebar and EditBar lay the controls out.
    /// </summary>
    private void BuildBar()
    {
        _useSettings.Click += (_, _) => UseSettings();
        _copyPrompt.Click += (_, _) =>
        {
            // ForDisplay may return null. Only a non-empty prompt is copied; otherwise the click
            // does nothing and says nothing.
            var prompt = PromptText.ForDisplay(_item?.Prompt);
            if (prompt is { Length: > 0 } text)
                Try(() =>
                {
                    new Clipboard().Text = text;
                    Say("Prompt copied.");
                });
        };
        _openInPrilalor.Click += (_, _) => OpenInPrilalor();
        _openFile.Click += (_, _) =>
        {
            if (FileOf(_item) is { } file)
                Try(() => Desktop.Open(file));
        };
        _reveal.Click += (_, _) =>
        {
            if (FileOf(_item) is { } file)
                Try(() => Desktop.Reveal(file));
        };
        // Opens the panel and switches it to its Result tab. If Current is still null after
        // OpenPanel, only the panel opens.
        _seeProgress.Click += (_, _) => Try(() =>
        {
            PrilalorCommand.OpenPanel();
            PrilalorPanel.Current?.ShowTab("result");
        });
        BuildActions();
        BuildSheets();
    }

    /// <summary>
    /// The render's facts and its actions, in a column that scrolls on its
    /// own when the window is smaller than it.
    /// </summary>
    private Control Sidebar()
    {
        // Starts hidden. Said shows it only for a start message that is still waiting on the
        // worker.
        _progressRow = new Section(new TableLayout
        {
            Rows =
            {
                new TableRow(new TableCell(_seeProgress, false), new TableCell(null, true)),
            },
        }) { Visible = false };
        var actions = new Column(4);
        foreach (Control action in new Control[]
        {
            _useSettings, _openInPrilalor, _openFile, _reveal, _copyPrompt,
        })
            // Each link keeps its own width.
            actions.Add(new TableLayout
            {
                Rows =
                {
                    new TableRow(new TableCell(action, false), new TableCell(null, true)),
                },
            });
        // From top to bottom: facts and status, the action rows, the sheet that replaces them,
        // then the links under a hairline.
        Column column = new(24,
            new Column(8, _prompt, _meta, _status, _progressRow),
            ActionsSection(),
            SheetSection(),
            new Column(8, new Hairline(), actions))
        {
            Padding = new Padding(16, 8, 8, 16),
        };
        // The fixed width matches SidebarWidth. On every resize FitSidebar keeps the content
        // column's width in step with the viewport.
        _sidebar = new Scrollable
        {
            Border = BorderType.None,
            ExpandContentWidth = true,
            Content = column,
            Width = SidebarWidth,
        };
        _sidebar.SizeChanged += (_, _) => FitSidebar(column);
        return _sidebar;
    }

    private void FitSidebar(Control column)
    {
        if (_sidebar == null) return;
        // WPF's scroll bar takes its width from the viewport; leave room for it.
        var viewport = _sidebar.ClientSize.Width;
        if (Eto.Platform.Instance.IsWpf) viewport -= 18;
        // Example: on WPF a client width of 288 gives a viewport of 270, so a 288-wide column is
        // set to 270. A difference of one pixel or less is ignored, and so is any viewport of 80
        // or narrower.
        if (viewport > 80 && Math.Abs(column.Width - viewport) > 1) column.Width = viewport;
    }

    private void PlaceSidebar()
    {
        if (_split == null) return;
        try
        {
            // Keeps the sidebar at its width by placing the split SidebarWidth from the right, but
            // never below the left panel's minimum. A 1000-pixel splitter gives position 712; a
            // 500-pixel one gives 320.
            _split.Position = Math.Max(
                _split.Panel1MinimumSize, _split.Width - SidebarWidth);
        }
        catch (Exception)
        {
            // A window already torn down raises here; nothing to place.
        }
    }

    /// <summary>
    /// Hides or shows the whole sidebar, so the image takes the full width.
    /// </summary>
    private void ToggleSidebar()
    {
        _sidebarShown = !_sidebarShown;
        if (_sidebar != null) _sidebar.Visible = _sidebarShown;
        _details.Text = _sidebarShown ? "Details" : "Show details";
        // When the sidebar shows again, the splitter is placed by a posted call that runs later,
        // not inline.
        if (_sidebarShown) SafeEvent.Post("LargeViewer.Bar", PlaceSidebar);
    }

    /// <summary>
    /// Fills the facts column for the current item and ends with ShowActions, so each call
    /// refreshes both the facts and the action buttons.
    /// </summary>
    private void ShowBar()
    {
        var item = _item;
        var file = FileOf(item);

        // The facts this render was made with, then the settings remembered
        // for it in the host's document.
        var fact = item == null ? null : RenderSettingsMemory.Facts.Find(item.RenderId);
        // The document comes from the host when there is one. Without a host, the settings are
        // looked up with a null document.
        RhinoDoc? document = Host is { } host
            ? RhinoDoc.FromRuntimeSerialNumber(host.DocumentSerialNumber)
            : null;
        var settings = item == null ? null : RenderSettingsMemory.Find(item.RenderId, document);
        var prompt = PromptText.ForDisplay(item?.Prompt) ?? "";
        _prompt.Text = prompt;
        _prompt.Visible = prompt.Length > 0;
        _meta.Text = item == null
            ? ""
            : ViewerText.Meta(item, fact?.Engine ?? settings?.Engine, fact?.Credits);
        _useSettings.Enabled = settings != null;
        _useSettings.ToolTip = settings != null
            ? "Fills the panel's Render form with this render's view, display mode, prompt, expert, engine, settings and references."
            : "Only renders made from the prilalor panel (or prilalorRender) keep their settings.";
        _copyPrompt.Enabled = prompt.Length > 0;
        // ViewerButtons decides, from whether the item is a video, whether this link shows at all.
        // It is disabled separately when no settings were found.
        _useSettings.Visible = ViewerButtons.Shows(
            ViewerButton.UseSettings, item != null && PanelActions.IsVideo(item, file));
        _openInPrilalor.Enabled = item != null;
        _openFile.Enabled = file != null;
        _reveal.Enabled = file != null;
        ShowActions();
    }

    /// <summary>
    /// A plain status message with no progress link.
    /// </summary>
    private void Say(string text) => Said(text, false);

    /// <param name="progress">Adds the link to the panel's progress below the
    /// message.</param>
    private void Said(string text, bool progress)
    {
        // PanelProblems.Words turns the text into what the status shows. The progress row needs
        // both the flag and a non-empty result, so Say, which passes false, always hides it.
        var words = PanelProblems.Words(text);
        _status.Text = words;
        _progressRow.Showing = progress && words.Length > 0;
    }

    private void UseSettings()
    {
        if (_item is not { } item || Host is not { } host) return;
        // The host fills its own Render form. A false return means the settings are not stored
        // here, and the panel is not opened.
        if (host.UseSettingsOf(item.RenderId))
        {
            PrilalorCommand.OpenPanel();
            Say("The panel's Render tab has this render's settings. Click Render there to make it again.");
        }
        else
        {
            Say("This render's settings are not on this computer.");
        }
    }

    /// <summary>
    /// Opens the render's web page. It uses the stored link when there is one; otherwise it asks
    /// the server for the link on a worker task.
    /// </summary>
    private void OpenInPrilalor()
    {
        if (_item is not { } item) return;
        if (item.Link is { } link)
        {
            Try(() => Desktop.Open(link));
            return;
        }

        var id = item.RenderId;
        Task.Run(async () =>
        {
            try
            {
                var found = await Services.Api.LinkAsync(id, CancellationToken.None).ConfigureAwait(false);
                Post(() =>
                {
                    if (found == null)
                    {
                        Say("prilalor did not give a link for this render.");
                        return;
                    }

                    // Keep it, so a later History row or a reopened viewer
                    // already has the link.
                    Services.History.Update(id, row => row with { Link = found });
                    // The viewer's own copy is updated only while the same render is still shown,
                    // because another one may have been picked during the wait.
                    if (_item?.RenderId == id)
                        _item = _item with { Link = found };
                    Try(() => Desktop.Open(found));
                });
            }
            catch (Exception error)
            {
                Post(() => Say(PanelProblems.Of(error, false).Text));
            }
        });
    }

    private void SaveImage()
    {
        if (ResultFiles.Save(this, _item) is { } saved)
            Say(saved);
    }

    private void CopyImage()
    {
        if (FileOf(_item) is not { } file) return;
        // A new bitmap per click; the previous one is released once the
        // clipboard holds the new one.
        Try(() =>
        {
            var loaded = new Bitmap(file);
            new Clipboard().Image = loaded;
            // The old bitmap is disposed only after the clipboard holds the new one. If loading or
            // setting fails, Try reports it and the previous bitmap is kept.
            _copied?.Dispose();
            _copied = loaded;
            Say("Image copied.");
        });
    }

    private void Place()
    {
        // Places into the host's document. When there is no host, or its serial number finds no
        // document, it places into the active one; ResultFiles.Place supplies the message.
        var model = Host is { } host
            ? RhinoDoc.FromRuntimeSerialNumber(host.DocumentSerialNumber)
            : null;
        model ??= RhinoDoc.ActiveDoc;
        Say(ResultFiles.Place(model, _item));
    }

    /// <summary>
    /// Runs a UI action and turns any exception into a status line, so a failing open or clipboard
    /// call does not leave the event handler with an exception.
    /// </summary>
    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception error)
        {
            Say("That did not work: " + error.Message);
        }
    }

    /// <summary>
    /// The last bitmap put on the clipboard, released with the window.
    /// </summary>
    private void DisposeBar()
    {
        _copied?.Dispose();
        _copied = null;
    }

    /// <summary>
    /// Builds the whole window and subscribes to three static events, which OnClosed removes again.
    /// Only OpenOrFront calls this constructor.
    /// </summary>
    private LargeViewer(ILargeViewerHost host)
    {
        _host = new(host);
        Title = ViewerText.Title(null);
        Resizable = true;
        Minimizable = false;
        ShowInTaskbar = false;
        MinimumSize = new(640, 480);
        BackgroundColor = PanelStyle.Surface;
        Padding = new(16);

        // The order in which the modes are added is the order Mode's switch maps indexes to: 0 is
        // Slider, 1 is ResultOnly, 2 is SideBySide.
        foreach (var mode in new[] { ViewerMode.Slider, ViewerMode.ResultOnly, ViewerMode.SideBySide })
            _modes.Items.Add(new ButtonSegmentedItem { Text = ViewerText.ModeName(mode) });
        _modes.SelectedIndex = 0;
        _modes.SelectedIndexesChanged += SafeEvent.Wrap<EventArgs>((_, _) => ModePicked());

        _previous.Click += (_, _) => Step(-1);
        _next.Click += (_, _) => Step(1);
        _fit.Click += (_, _) => _canvas.FitToWindow();
        _actual.Click += (_, _) => _canvas.ActualSize();
        _canvas.ZoomChanged += (_, _) => _zoom.Text = _canvas.ZoomText;
        _canvas.Play += (_, _) => PlayVideo();
        _canvas.SizeChanged += (_, _) => _zoom.Text = _canvas.ZoomText;

        // A variation picked in the strip becomes the shown render, with everything ShowRender
        // refreshes.
        _strip.Picked += (_, item) => ShowRender(item);
        _details.Click += (_, _) => ToggleSidebar();
        BuildBar();
        BuildEdit();

        // The image, its History strip and the edit row; the sidebar keeps
        // its width when the window is resized.
        var main = new TableLayout
        {
            Spacing = new Size(8, 8),
            Rows =
            {
                new TableRow(new TableCell(_canvas, true)) { ScaleHeight = true },
                new TableRow(new TableCell(_strip)),
                new TableRow(new TableCell(EditBar())),
            },
        };
        // Panel2 is fixed, so resizing the window grows or shrinks the image side. The minimums
        // keep at least 320 pixels for the image and 240 for the sidebar.
        _split = new Splitter
        {
            Orientation = Orientation.Horizontal,
            FixedPanel = SplitterFixedPanel.Panel2,
            Panel1 = main,
            Panel2 = Sidebar(),
            Panel1MinimumSize = 320,
            Panel2MinimumSize = 240,
        };
        Content = new TableLayout
        {
            Spacing = new Size(8, 8),
            Rows =
            {
                new TableRow(new TableCell(Toolbar())),
                new TableRow(new TableCell(_split, true)) { ScaleHeight = true },
            },
        };
        // The splitter is placed once the window is shown and has its real width.
        Shown += (_, _) => PlaceSidebar();
        KeyDown += SafeEvent.Wrap<KeyEventArgs>(OnKey);
        // Keys pressed while the canvas has focus reach the same handler; OpenOrFront gives the
        // canvas focus when the window opens.
        _canvas.KeyDown += SafeEvent.Wrap<KeyEventArgs>(OnKey);
        Closed += SafeEvent.Wrap<EventArgs>((_, _) => OnClosed());

        // While subscribed, these static events keep a reference to this window. OnClosed
        // unsubscribes all three.
        Services.Events.Raised += OnRenderEvent;
        RenderSettingsMemory.Remembered += OnRemembered;
        PanelTheme.Changed += OnThemeChanged;

        PlaceWindow();
    }

    /// <summary>
    /// One window, the last one remembered: picking another render brings
    /// this window forward and shows that render.
    /// </summary>
    public static void Open(ILargeViewerHost host, HistoryItem item)
    {
        try
        {
            OpenOrFront(host, item);
        }
        catch (Exception failure)
        {
            // A viewer that never showed must not be remembered as the open one.
            SafePaint.Report(nameof(LargeViewer), failure, "open");
            // Only a window that is neither closed nor visible is forgotten, so the next Open
            // builds a fresh one. A window that failed but is visible stays remembered.
            if (_open is { _closed: false, Visible: false }) _open = null;
        }
    }

    private static void OpenOrFront(ILargeViewerHost host, HistoryItem item)
    {
        if (_open is { _closed: false } open)
        {
            // The open window is re-pointed at the new host, so its actions run against the panel
            // that asked most recently.
            open._host = new(host);
            open.ShowRender(item);
            open.BringToFront();
            return;
        }

        var viewer = new LargeViewer(host);
        // Owned by the document's own main window, else Rhino's.
        try
        {
            viewer.Owner = RhinoEtoApp.MainWindowForDocument(
                    RhinoDoc.FromRuntimeSerialNumber(host.DocumentSerialNumber))
                ?? RhinoEtoApp.MainWindow;
        }
        catch (Exception)
        {
            viewer.Owner = RhinoEtoApp.MainWindow;
        }

        // Remembered before Show. A window that fails later is still the one Open reuses, or the
        // one Open forgets if it never became visible.
        _open = viewer;
        viewer.Show();
        viewer.ShowRender(item);
        // Focus on the canvas makes the arrow and zoom keys work straight away.
        viewer._canvas.Focus();
    }

    /// <summary>
    /// The host this window's actions run against: the one it was opened
    /// from while it is alive, else the current prilalor panel.
    /// </summary>
    private ILargeViewerHost? Host =>
        _host.TryGetTarget(out var host) && host.Alive ? host : PrilalorPanel.Current;

    /// <summary>
    /// The canvas mode: marking while the Edit sheet is open, else the
    /// picked compare mode.
    /// </summary>
    private ViewerMode Mode => _sheet == ViewerSheet.EditArea
        ? ViewerMode.EditArea
        : _modes.SelectedIndex switch
        {
            1 => ViewerMode.ResultOnly,
            2 => ViewerMode.SideBySide,
            _ => ViewerMode.Slider,
        };

    /// <summary>
    /// Two empty stretching cells center the mode switch between the navigation on the left and the
    /// zoom controls on the right.
    /// </summary>
    private Control Toolbar() => new TableLayout
    {
        Spacing = new Size(8, 0),
        Rows =
        {
            new TableRow(new TableCell(_previous), new TableCell(_next), new TableCell(_step),
                new TableCell(null, true), new TableCell(_modes), new TableCell(null, true),
                new TableCell(_zoom), new TableCell(_fit), new TableCell(_actual), new TableCell(_details)),
        },
    };

    /// <summary>
    /// The central refresh for a render. It picks the big picture and the compare source, the
    /// canvas message, the title, the step counter, the variation strip, the sidebar and the
    /// marking row, then fetches the file if it is missing. A null item falls back to the newest
    /// succeeded render and stays null when History has none.
    /// </summary>
    private void ShowRender(HistoryItem? item)
    {
        // No specific render: the newest one that succeeded.
        item ??= Services.History.Items.FirstOrDefault(row => row.Succeeded);
        // Compared before _item is replaced; the status line and the marks reset only when the
        // render id differs.
        var renderChanged = item?.RenderId != _item?.RenderId;
        _item = item;
        // Only what is shown now is kept from being evicted.
        _inUse.Clear();
        var file = FileOf(item);
        var isVideo = item != null
            && PanelActions.IsVideo(item, file);
        // For a video, the big picture is the source still or the thumbnail, with no compare
        // image, and the clip itself is played through PlayVideo. For a still, it is the file, or
        // the thumbnail while the file is missing.
        var big = isVideo
            ? Image(SourceOf(item)) ?? Image(Services.Cache.FindThumb(item!.RenderId))
            : (Image(file)
                ?? Image(item == null ? null : Services.Cache.FindThumb(item.RenderId)));
        var source = isVideo ? null : Image(SourceOf(item));
        // Message choice: no item gives the first-render hint. A still without a file shows
        // loading if it succeeded, else its state. Every other case, including any video, shows no
        // message.
        var message = item == null
            ? "No render yet. Render one from the prilalor panel."
            : file == null && !isVideo
                ? item.Succeeded
                    ? "Loading the render…"
                    : "This render is " + (item.State ?? "not ready") + "."
                : "";
        _canvas.Playable = isVideo;
        _modes.Visible = ViewerButtons.Compares(isVideo);
        _canvas.Show(big, source, message);
        Title = ViewerText.Title(item);

        var items = Services.History.Items;
        var index = item == null
            ? -1
            : items.ToList().FindIndex(row => row.RenderId == item.RenderId);
        _step.Text = ViewerText.Step(index, items.Count);
        _previous.Enabled = index > 0;
        _next.Enabled = items.Count > 0 && index < items.Count - 1;

        ShowVariations(items);

        if (renderChanged)
        {
            // A message about the last render must not stand next to this one.
            Say("");
        }
        ShowBar();
        // A new render resets the marking row; the same render keeps its marks.
        ShowEdit(renderChanged);
        // Runs last. A render without a file first shows its thumbnail and message, and ShowRender
        // runs again when the download arrives.
        Download(item, file);
    }

    /// <summary>
    /// The strip of the current render's variations, each with its
    /// thumbnail or its downloaded file; nothing for a single render.
    /// </summary>
    private void ShowVariations(IReadOnlyList<HistoryItem> items)
    {
        if (_item is not { } main)
        {
            _strip.Show(Array.Empty<(HistoryItem, LargeViewerImage?)>(), null);
            return;
        }

        var ladder = ViewerText.Variations(items, main,
            RenderSettingsMemory.Facts.PressOf(main.RenderId));
        // A ladder of fewer than two steps means no variations, and the strip gets an empty list.
        // Otherwise each step gets its cached thumbnail, else its full file, else nothing. These
        // Image calls also mark the strip's pictures as in use, which protects them from eviction.
        IReadOnlyList<(HistoryItem, LargeViewerImage?)> all = ladder.Count < 2
            ? Array.Empty<(HistoryItem, LargeViewerImage?)>()
            : ladder.Select(step => ((HistoryItem, LargeViewerImage?))(step,
                Image(Services.Cache.FindThumb(step.RenderId))
                ?? Image(FileOf(step))
            )).ToList();
        _strip.Show(all, main.RenderId);
    }

    /// <summary>
    /// A finished render with no file on this machine is downloaded off the
    /// UI thread and shown again once it is there.
    /// </summary>
    private void Download(HistoryItem? item, string? file)
    {
        // Only a succeeded item that has a download URL and no local file is fetched.
        if (item is not { Succeeded: true } || file != null || item.ImageUrl is not { } url)
            return;
        var id = item.RenderId;
        Task.Run(async () =>
        {
            try
            {
                await Services.Cache.EnsureAsync(id, url, Services.Api.DownloadAsync, CancellationToken.None)
                    .ConfigureAwait(false);
                Post(() =>
                {
                    // Shown only if the same render is still on screen. The History row is read
                    // again so its new file is found, falling back to the item held from before.
                    if (_item?.RenderId == id)
                        ShowRender(Services.History.Find(id) ?? item);
                });
            }
            catch (Exception error)
            {
                Post(() =>
                {
                    if (_item?.RenderId == id)
                        Say(PanelProblems.Of(error, false).Text);
                });
            }
        });
    }

    private void Step(int delta)
    {
        var items = Services.History.Items;
        if (items.Count == 0) return;
        var index = _item == null ? -1 : items.ToList().FindIndex(item => item.RenderId == _item.RenderId);
        // The target is clamped to the list, and a missing current item starts at 0. Example: 5
        // items, index 4, delta +1 gives min(4, 5) = 4, the same index, so nothing happens; index
        // 2, delta -1 gives 1.
        var next = Math.Max(0, Math.Min(items.Count - 1, index < 0 ? 0 : index + delta));
        if (next != index) ShowRender(items[next]);
    }

    private void ModePicked()
    {
        // Picking a compare mode leaves the Edit sheet.
        if (_sheet == ViewerSheet.EditArea)
        {
            // OpenSheet with None leaves the Edit sheet, and its own canvas-mode update then reads
            // the newly picked compare index.
            OpenSheet(ViewerSheet.None);
            return;
        }
        // Otherwise the canvas takes the picked compare mode, and ShowEdit hides the marking row
        // because Mode is no longer EditArea.
        _canvas.Mode = Mode;
        ShowEdit(false);
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // If the same key event reaches both the canvas handler and the window handler, the second
        // one sees Handled and does nothing.
        if (e.Handled) return;
        if (e.Key == Keys.Escape)
        {
            e.Handled = true;
            // Esc leaves an open sheet first, then the window.
            if (_sheet != ViewerSheet.None)
                OpenSheet(ViewerSheet.None);
            else
                Close();
            return;
        }

        if (TextFocused) return;
        switch (e.Key)
        {
            case Keys.Left:
                Step(-1);
                break;
            case Keys.Right:
                Step(1);
                break;
            case Keys.F:
            case Keys.D0:
                _canvas.FitToWindow();
                break;
            case Keys.D1:
                _canvas.ActualSize();
                break;
            case Keys.Enter:
                // Enter plays a clip.
                if (_canvas.Playable) PlayVideo();
                else return;
                break;
            default:
                return;
        }

        // Only keys that were acted on are marked handled; every path that did nothing returned
        // above, so those keys still reach other controls.
        e.Handled = true;
    }

    // ---- editing -------------------------------------------------------

    private void BuildEdit()
    {
        // The tools: brush or rectangle.
        _tool.Items.Add(new ButtonSegmentedItem { Text = "Brush" });
        _tool.Items.Add(new ButtonSegmentedItem { Text = "Rectangle" });
        _tool.SelectedIndex = 0;
        _tool.SelectedIndexesChanged += (_, _) =>
        {
            // Index 1 is Rectangle, matching the order the items were added. The brush slider is
            // enabled only for the brush.
            _canvas.Tool = _tool.SelectedIndex == 1 ? EditTool.Rectangle : EditTool.Brush;
            _brush.Enabled = _canvas.Tool == EditTool.Brush;
        };
        _brush.ValueChanged += (_, _) =>
        {
            _canvas.BrushRadius = _brush.Value;
            _canvas.Invalidate();  // the ring the cursor shows
        };
        _undoMark.Click += (_, _) => ChangeMarks(marks => marks.Undo());
        _clearMarks.Click += (_, _) => ChangeMarks(marks => marks.Clear());

        _editPrompt.TextChanged += (_, _) => ShowEditButtons();
        // Enter in the prompt sends an edit at once and is consumed, so the text box does not also
        // act on it.
        _editPrompt.KeyDown += (_, e) =>
        {
            if (e.Key != Keys.Enter) return;
            e.Handled = true;
            RunEdit(erase: false);
        };
        _erase.Click += (_, _) => RunEdit(erase: true);
        _edit.Click += (_, _) => RunEdit(erase: false);

        // Drawing on the canvas goes through ChangeMarks with a no-op change, so the region,
        // status and buttons are rebuilt the same way as for Undo and Clear.
        _canvas.MarksChanged += (_, _) => ChangeMarks(_ => { });
    }

    /// <summary>
    /// The marking row under the canvas: tools, the prompt and the two edit
    /// buttons, shown only while the canvas marks.
    /// </summary>
    private Control EditBar()
    {
        _editBox = new StackLayout
        {
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Visible = false,
            Items =
            {
                new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows =
                    {
                        new TableRow(new TableCell(_tool), new TableCell(_brush),
                            new TableCell(_undoMark), new TableCell(_clearMarks),
                            new TableCell(_editPrompt, true),
                            new TableCell(_erase), new TableCell(_edit)),
                    },
                },
                _editHint,
            },
        };
        return _editBox;
    }

    private void ShowEdit(bool renderChanged)
    {
        var on = Mode == ViewerMode.EditArea;
        if (_editBox != null) _editBox.Visible = on;
        var file = FileOf(_item);

        // Marks need the render's file on this machine and its size.
        if (!on || file == null || !ImageHeader.TryReadSize(file, out var width, out var height)
                || width <= 0 || height <= 0)
        {
            // Out of marking mode, or without a readable size, the canvas loses its marks and
            // region. _marks itself survives unless the render changed, so closing and reopening
            // the Edit sheet on the same render keeps the painting.
            _canvas.Marks = null;
            _canvas.Region = null;
            if (renderChanged) _marks = null;
            ShowEditButtons();
            return;
        }

        // Marks made on another render or another size start over.
        if (renderChanged || _marks is not { } current
            || current.Width != width || current.Height != height)
        {
            // The marks take the pixel size read from the file header; for example, a 2048×1152
            // file gets EditMarks of width 2048 and height 1152.
            _marks = new EditMarks(width, height);
            _canvas.Region = null;
        }
        _canvas.Marks = _marks;
        // The edit price is first fetched when marking starts.
        LoadEditPrice();
        ShowEditButtons();
        _canvas.Invalidate();
    }

    /// <summary>
    /// A change to the marking: rebuild the region, say its problem if it
    /// has one, redraw, and update the buttons.
    /// </summary>
    private void ChangeMarks(Action<EditMarks> change)
    {
        if (_marks is not { } marks) return;
        change(marks);
        // An empty marking clears the region without calling ToRegion. When ToRegion reports a
        // Problem, whatever region it returned still goes to the canvas, and the Problem is only
        // said.
        var build = marks.IsEmpty ? null : marks.ToRegion();
        _canvas.Region = build?.Region;
        var notice = build?.Problem;
        if (notice != null)
            Say(notice);
        else if (_status.Text.Length > 0 && !_editRunning)
            Say("");
        ShowEditButtons();
        _canvas.Invalidate();
    }

    /// <summary>
    /// Both edit buttons by their state: render, file, marks and prompt.
    /// </summary>
    private void ShowEditButtons()
    {
        var file = FileOf(_item);
        var anyMarks = _canvas.Region != null;
        // Edit is judged with the typed prompt, Remove area with an empty prompt. Both turn off
        // while an edit is running, and Undo and Clear depend on the marks alone.
        var editWhy = ViewerText.EditWhyNot(_item, file, anyMarks, _editPrompt.Text ?? "", erase: false);
        var eraseWhy = ViewerText.EditWhyNot(_item, file, anyMarks, "", erase: true);
        _edit.Text = _editRunning
            ? "Edit · starting…"
            : ViewerText.PricedLabel("Edit", _editPrice);
        // Edit's width follows its label, which switches between the plain, priced and "starting…"
        // forms; 32 pixels are added to the measured text.
        _edit.Width = TextWidth(_edit.Text) + 32;
        _edit.Enabled = editWhy == null && !_editRunning;
        _edit.ToolTip = editWhy
            ?? "Changes the marked area as you say, and keeps the rest.";
        _erase.Text = ViewerText.PricedLabel("Remove area", _editPrice);
        _erase.Enabled = eraseWhy == null && !_editRunning;
        _undoMark.Enabled = _marks is { IsEmpty: false };
        _clearMarks.Enabled = _marks is { IsEmpty: false };
    }

    /// <summary>
    /// Measures with the panel's own font, which is disposed after measuring, and rounds up to
    /// whole pixels: a 71.2-pixel string gives 72.
    /// </summary>
    private static int TextWidth(string text)
    {
        using (var font = PanelStyle.OwnFont(0f, false))
        {
            return (int)Math.Ceiling(font.MeasureString(text).Width);
        }
    }

    /// <summary>
    /// Asked once per viewer; a failed load lets the next look ask again.
    /// </summary>
    private void LoadEditPrice()
    {
        // This load is not numbered like the action and video prices. _editPriceAsked stays true
        // until a failed load has posted its reset, so at most one load runs at a time.
        if (_editPriceAsked || !Services.Store.Load().SignedIn) return;
        _editPriceAsked = true;
        Task.Run(async () =>
        {
            try
            {
                var price = await Services.Api.EditPriceAsync(null, CancellationToken.None).ConfigureAwait(false);
                Post(() =>
                {
                    _editPrice = price.Credits;
                    ShowEditButtons();
                });
            }
            catch (Exception)
            {
                Post(() => _editPriceAsked = false);
            }
        });
    }

    private void RunEdit(bool erase)
    {
        // Checks everything again at send time, in this order: the reason from EditWhyNot, a
        // region without a problem, a source that can be sent, then a live host.
        if (_editRunning) return;  // one send in flight
        if (_item is not { } item || _marks is not { } marks) return;
        var file = FileOf(item);
        // The prompt is trimmed, so a prompt of only spaces counts as empty.
        var prompt = (_editPrompt.Text ?? "").Trim();
        var why = ViewerText.EditWhyNot(item, file, !marks.IsEmpty, prompt, erase);
        if (why != null)
        {
            Say(why);
            return;
        }

        // The region is rebuilt from the marks here, not taken from the canvas, so the send uses
        // the marks as they are now.
        var build = marks.ToRegion();
        if (build.Region is not { } region)
        {
            Say(build.Problem ?? "Mark the area first.");
            return;
        }

        var source = PanelActions.Source(item, file);
        if (source == null)
        {
            Say("This render cannot be sent to prilalor from here.");
            return;
        }

        if (Host is not { } host)
        {
            Say("Open the prilalor panel (the prilalor command) to edit from here.");
            return;
        }

        // Erase sends only the region; Edit sends the prompt and the region.
        var action = erase ? (PressAction)new EraseAction(region) : new EditAction(prompt, region, null);
        var verb = erase ? "Remove area" : "Edit";
        _editRunning = true;
        _awaitVerb = action.Verb;
        _awaitJob = null;
        Say("");
        ShowEditButtons();
        // Unlike in Pressed, host messages go straight to the status line without the progress
        // link. The completion callback frees the buttons and leaves _awaitJob for OnRenderEvent.
        host.PressFromViewer(new ActionWork(action), new[] { source }, verb,
            Say,
            () =>
            {
                _awaitVerb = null;
                _editRunning = false;
                ShowEditButtons();
            });
    }

    /// <summary>
    /// The job this viewer's own press is waiting on: its queueing names the
    /// job, its failure is said, its outcome is shown. Other outcomes
    /// refresh the render on screen.
    /// </summary>
    private void OnRenderEvent(object? sender, RenderEvent e)
    {
        // Handled on the UI thread through Post, and ignored once the window has closed.
        Post(() =>
        {
            switch (e.Kind)
            {
                // The worker's job for this press is queued with the press's verb as its mode, before
                // the press reports its start (which settles _awaitVerb); from here on the job number,
                // not the verb, ties events to this press.
                case RenderEventKind.Queued when _awaitVerb is { } awaited && e.State.Details.Mode == awaited:
                    _awaitVerb = null;
                    _awaitJob = e.State.Job;
                    return;
                case RenderEventKind.Failed when _awaitJob == e.State.Job:
                    _awaitJob = null;
                    Say(e.Message ?? "The edit stopped.");
                    return;
                case RenderEventKind.Finished when e.Outcome is { } replacement:
                {
                    // This viewer's own job finished: the marks and the sheet reset, the compare
                    // mode returns to Slider, and the new render is shown, so the split compares
                    // it with its source.
                    if (_awaitJob == e.State.Job)
                    {
                        _awaitJob = null;
                        _marks?.Clear();
                        _canvas.Region = null;
                        _sheet = ViewerSheet.None;
                        // Index 0 is Slider. Mode reads it because the sheet was just set to None.
                        _modes.SelectedIndex = 0;
                        _canvas.Mode = Mode;
                        ShowActions();
                        ShowRender(Services.History.Find(replacement.RenderId) ?? _item);
                        Say("Done. Drag the split to compare it with the render it was made from.");
                        return;
                    }

                    // Any other finished job only refreshes the render on screen, read again from
                    // History so changes to its row show.
                    var viewing = _item;
                    if (viewing != null)
                        ShowRender(Services.History.Find(viewing.RenderId) ?? viewing);
                    return;
                }
                default:
                    return;
            }
        });
    }

    // ---- linework ------------------------------------------------------

    private RhinoDoc? ModelDoc =>
        (Host is { } host ? RhinoDoc.FromRuntimeSerialNumber(host.DocumentSerialNumber) : null)
        ?? RhinoDoc.ActiveDoc;

    /// <summary>
    /// Asks the server for the render's linework as a DXF and imports it into the model. Like the
    /// other actions it is guarded by _running, but the viewer runs it itself instead of through
    /// the host, and it needs a signed-in account.
    /// </summary>
    private void Linework()
    {
        if (_item is not { } item || _running.Contains(ResultAction.Linework)) return;
        var why = PanelActions.WhyNot(ResultAction.Linework, item, FileOf(item));
        if (why != null)
        {
            Say(why);
            return;
        }
        if (!Services.Store.Load().SignedIn)
        {
            Say("Sign in at the top of this panel first. Nothing is spent until you click a price.");
            return;
        }

        // The drawing comes from prilalor as a DXF and is imported into the model.
        var id = item.RenderId;
        // The download folder is derived from the model's path; a model that is absent or unsaved
        // passes a null path to DownloadRun.
        var folder = DownloadRun.Folder(ModelDoc?.Path);
        _running.Add(ResultAction.Linework);
        Say("Asking prilalor for the drawing… (up to two minutes)");
        ShowActions();
        Task.Run(async () =>
        {
            // Progress lines arrive off the UI thread.
            Action<string> said = message => Post(() => Say(message));

            try
            {
                // Asks for this one render in DXF form. Progress lines pass through said to the
                // status line.
                var outcome = await DownloadRun.RunAsync(Services.Api, LinkDownloader.Shared,
                    new[] { id }, "dxf", folder, said, CancellationToken.None).ConfigureAwait(false);
                Post(() =>
                {
                    // The running mark is cleared before the import, so the button is usable again
                    // whatever the import does.
                    _running.Remove(ResultAction.Linework);
                    ShowActions();
                    switch (outcome.Dxf)
                    {
                        case { } path:
                            ImportDxf(path);
                            break;
                        default:
                            Say("prilalor did not send a DXF. Click Linework (DXF) again.");
                            break;
                    }
                });
            }
            catch (Exception error)
            {
                Post(() =>
                {
                    _running.Remove(ResultAction.Linework);
                    ShowActions();
                    Say(PanelProblems.Of(error, false).Text);
                });
            }
        });
    }

    /// <summary>
    /// Brings the DXF into the model on the UI thread, as one undo step.
    /// </summary>
    private void ImportDxf(string path)
    {
        var doc = ModelDoc;
        if (doc == null)
        {
            Say("Saved " + Path.GetFileName(path) + ". Open a Rhino model to bring it in.");
            return;
        }
        // A record id of 0 is treated as no record, so EndUndoRecord is called only for a real
        // one. The views are redrawn whether or not the import worked.
        var record = doc.BeginUndoRecord("prilalor Linework");
        try
        {
            var ids = DxfImport.Import(doc, path, DxfImport.DefaultWidth(doc));
            // The imported objects become the model's only selection.
            ModelLayer.SelectOnly(doc, ids.ToArray());
            Say(PanelActionText.Linework(ids.Count, "prilalor linework", DxfImport.LayerTurnedOn));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only I/O, access and invalid-operation errors become a message here. Other
            // exceptions leave the method, and when it runs inside Post they are written to the
            // Rhino command line.
            Say("Rhino could not bring the DXF in: " + error.Message);
        }
        finally
        {
            if (record != 0) doc.EndUndoRecord(record);
            doc.Views.Redraw();
        }
    }

    // ---- the sheets ----------------------------------------------------

    private void BuildSheets()
    {
        _sheetBack.Click += (_, _) => OpenSheet(ViewerSheet.None);

        // Each aspect chip uses its name as both label and value, and 16:9 starts selected.
        _extendShapes.Fill(ExtendChoices.All.Select(a =>
            new Chip(a.Item1, a.Item1, null, a.Item2)), "16:9");
        _extendShapes.ValueChanged += (_, _) =>
        {
            _aspectPicked = true;
            ShowSheet();
        };
        _extendGo.Click += (_, _) => Pressed(ResultAction.Extend);

        // Models are keyed by their list index written as invariant text; ModelIndex parses the
        // key back and clamps it.
        _animateModel.Fill(PanelVideoChoices.Models.Select((m, i) =>
            new Chip(m.Label, i.ToString(CultureInfo.InvariantCulture), null, null)), "0");
        _animateModel.ValueChanged += (_, _) => ShowSheet();

        _animateLength.Width = -1;
        // Starts on the default duration. If the default is not in the list, IndexOf gives -1 and
        // the first length is used.
        _animateLength.SelectedIndex = Math.Max(0,
            VideoOptions.Durations.ToList().IndexOf(VideoOptions.DefaultDuration));
        _animateLength.SelectedIndexChanged += (_, _) => ShowSheet();

        _animateCamera.Fill(PanelVideoChoices.Cameras.Select(c =>
            new Chip(c.Item1, c.Item2, null, null)),
            PanelVideoChoices.Cameras[PanelVideoChoices.DefaultCamera].Item2);
        _animateCamera.ValueChanged += (_, _) =>
        {
            _cameraPicked = true;
            ShowSheet();
        };
        _animateMotion.Fill(PanelVideoChoices.Motions.Select(m =>
            new Chip(m.Item1, m.Item2, null, null)), "subtle");
        _animateMotion.ValueChanged += (_, _) => ShowSheet();
        // The prompt may suggest a camera, unless one was picked.
        _animatePrompt.ValueChanged += (_, _) =>
        {
            var camera = PanelVideoChoices.CameraAfterPrompt(CameraIndex,
                _cameraPicked, _animatePrompt.Value);
            _animateCamera.Select(PanelVideoChoices.Cameras[camera].Item2);
            ShowSheet();
        };
        _animateGo.Click += (_, _) => Pressed(ResultAction.Video);

        // Kept as a field so ShowSheet can hide the length choice for models that have none.
        _lengthRow = new Section(Group("Length", _animateLength));
        _extendBody = new Column(16,
            Group("Shape", _extendShapes),
            _extendPreview,
            _extendGo);
        _animateBody = new Column(16,
            Group("Prompt", _animatePrompt),
            Group("Model", _animateModel),
            _lengthRow,
            Group("Camera", _animateCamera),
            Group("Motion", _animateMotion),
            _animateGo);
        // The Edit sheet holds only a hint; the marking tools are in the row under the canvas.
        _editBody = PanelStyle.Text(
            "Use the tools under the image: brush or rectangle, then say what to change, or remove the area.",
            true);
    }

    /// <summary>
    /// An empty stretching cell after the control keeps it left-aligned at its own width.
    /// </summary>
    private static Control LeftOf(Control control) => new TableLayout
    {
        Rows = { new TableRow(new TableCell(control, false), new TableCell(null, true)) },
    };

    private static Column Group(string label, params Control[] items)
    {
        var group = new Column(8, LeftOf(PanelStyle.Short(label, false)));
        foreach (var item in items)
            group.Add(item);
        return group;
    }

    /// <summary>
    /// Assigns _sheetBox while building it, replacing the placeholder. It stays hidden until
    /// ShowSheet sees an open sheet.
    /// </summary>
    private Control SheetSection() => _sheetBox = new Section(new Column(16,
        new TableLayout
        {
            Spacing = new Size(8, 0),
            Rows =
            {
                new TableRow(new TableCell(_sheetBack, false), new TableCell(_sheetTitle, true)),
            },
        },
        _sheetLine,
        _sheetBody)) { Visible = false };

    private void OpenSheet(ViewerSheet sheet)
    {
        // Opening the open sheet again closes it.
        _sheet = ViewerText.Toggle(_sheet, sheet);
        // The canvas mode follows the sheet: EditArea marks, and any other sheet returns to the
        // picked compare mode.
        _canvas.Mode = Mode;
        ShowEdit(false);  // hide or show the marking row with the sheet
        if (_sheet == ViewerSheet.Animate && _videoPrice is null)
            // Without a price the next look asks again.
            _videoPriceKey = "";
        ShowActions();
        // Posted so it runs after this update. The sidebar scrolls back to the top, where the
        // sheet's header sits.
        SafeEvent.Post("LargeViewer.Sheets", () =>
        {
            if (_sidebar != null)
                _sidebar.ScrollPosition = new Point(0, 0);
        });
    }

    private void ShowSheet()
    {
        _sheetBox.Showing = _sheet != ViewerSheet.None;
        if (_sheet == ViewerSheet.None) return;

        var (title, line) = ViewerText.Sheet(_sheet);
        _sheetTitle.Text = title;
        _sheetLine.Text = line;
        var body = _sheet switch
        {
            ViewerSheet.Extend => _extendBody,
            ViewerSheet.Animate => _animateBody,
            _ => _editBody,
        };
        // The body is swapped only when a different sheet shows, so the typed prompt and the chip
        // choices stay in the same controls across openings. The old content is cleared before the
        // new one is set.
        if (!ReferenceEquals(_sheetBody.Content, body))
        {
            _sheetBody.Content = null;
            _sheetBody.Content = body;
        }

        var item = _item;
        var file = FileOf(item);
        var locked = _paid != null && !_paid.Available;
        if (_sheet == ViewerSheet.Extend)
        {
            // The render's own shape picks the default aspect, once per render.
            if (item?.RenderId != _extendFor && file != null
                && ImageHeader.TryReadSize(file, out var width, out var height))
            {
                _extendFor = item?.RenderId;
                if (!_aspectPicked) _extendShapes.Select(ExtendChoices.Default(width, height));
                // The preview gets the render's pixel size once per render. The target aspect
                // follows the current choice on every call.
                _extendPreview.Image = (width, height);
            }

            _extendPreview.Target = SelectedAspect;
            Show(_extendGo, ResultAction.Extend,
                PanelActionText.ExtendLabel(SelectedAspect, PriceOf(ResultAction.Extend), locked),
                item, file);
        }
        else if (_sheet == ViewerSheet.Animate)
        {
            var model = PanelVideoChoices.Models[ModelIndex];
            _lengthRow.Showing = PanelVideoChoices.ShowsLength(model);
            // Called on every sheet refresh; RefreshVideoPrice asks the server only when the price
            // key has changed.
            RefreshVideoPrice();
            // The prompt is required; say so on the button.
            var missing = PanelVideoChoices.PromptProblem(_animatePrompt.Value);
            Show(_animateGo, ResultAction.Video,
                PanelActionText.Label(PanelActionText.Name(ResultAction.Video), _videoPrice, locked || VideoAccess.Locked),
                item, file);
            // The prompt check overrides Show: even when the action applies, the button stays
            // disabled and shows the prompt's problem as its tooltip.
            if (missing != null)
            {
                _animateGo.Enabled = false;
                _animateGo.ToolTip = missing;
            }
        }
    }

    /// <summary>
    /// The picked aspect, 16:9 while none is.
    /// </summary>
    private string SelectedAspect =>
        _extendShapes.Value.Length > 0 ? _extendShapes.Value : "16:9";

    /// <summary>
    /// A value that is not a number gives 0, and a number out of range is clamped: 9 with 3 models
    /// gives 2.
    /// </summary>
    private int ModelIndex => int.TryParse(_animateModel.Value, out var index)
        ? Math.Max(0, Math.Min(PanelVideoChoices.Models.Count - 1, index))
        : 0;

    /// <summary>
    /// FindIndex gives -1 when the picked value matches no camera, and Math.Max turns that into 0,
    /// the first camera.
    /// </summary>
    private int CameraIndex =>
        Math.Max(0, PanelVideoChoices.Cameras.ToList().FindIndex(
            camera => camera.Item2 == _animateCamera.Value));

    private VideoSpec SelectedVideo()
    {
        var model = PanelVideoChoices.Models[ModelIndex];
        var durations = PanelVideoChoices.Durations(model);
        // The length row counts only for a model that shows it and only with a valid selection;
        // otherwise the model's first duration is used. Example: length index 1 on a model without
        // a length choice still gives durations[0].
        var seconds = PanelVideoChoices.ShowsLength(model)
            && _animateLength.SelectedIndex >= 0
            && _animateLength.SelectedIndex < VideoOptions.Durations.Count
                ? VideoOptions.Durations[_animateLength.SelectedIndex]
                : durations[0];
        // An empty camera or motion choice falls back to "static" and "subtle".
        var camera = _animateCamera.Value.Length > 0 ? _animateCamera.Value : "static";
        var motion = _animateMotion.Value.Length > 0 ? _animateMotion.Value : "subtle";
        return PanelVideoChoices.Spec(ModelIndex, seconds, camera, _animatePrompt.Value, motion);
    }

    /// <summary>
    /// The server's price for the animation as set up now, asked again only
    /// when the settings change.
    /// </summary>
    private void RefreshVideoPrice()
    {
        if (_sheet != ViewerSheet.Animate || !Services.Store.Load().SignedIn) return;
        var action = new VideoAction(SelectedVideo());
        var key = action.PriceKey;
        if (key == _videoPriceKey) return;
        _videoPriceKey = key;
        // The old price is dropped at once, so the button shows no price while the new one loads.
        _videoPrice = null;
        var load = ++_videoLoad;
        Task.Run(async () =>
        {
            try
            {
                var price = await action.PriceAsync(Services.Api, CancellationToken.None).ConfigureAwait(false);
                Post(() =>
                {
                    if (load != _videoLoad) return;
                    _videoPrice = price.Credits;
                    ShowActions();  // Animate's button says how much
                });
            }
            catch (Exception error)
            {
                Post(() =>
                {
                    // A failure is said only for the latest request. The key stays set, so the
                    // same setup is not asked again until OpenSheet empties the key on a later
                    // opening.
                    if (load != _videoLoad) return;
                    Say(PanelProblems.Of(error, false).Text);
                });
            }
        });
    }

    /// <summary>
    /// Decoded once per path; the oldest pictures not on screen are released
    /// beyond KeptImages, and all of them when the window closes.
    /// </summary>
    /// <returns>Null when the file is not on this machine.</returns>
    private LargeViewerImage? Image(string? path)
    {
        // Returns null for a null path or one with no file on disk; in that case nothing is marked
        // as in use.
        if (path == null || !File.Exists(path)) return null;
        _inUse.Add(path);
        if (_images.TryGetValue(path, out var found))
        {
            // Most recently shown last.
            _imageOrder.Remove(path);
            _imageOrder.Add(path);
            return found;
        }

        // A new picture goes to the end of the order. Eviction then walks the order from the
        // front, skips paths in use, and removes as many as the count exceeds KeptImages. With 13
        // entries and only the newest in use, the oldest is disposed; if all 13 were in use, none
        // would be.
        var loaded = new LargeViewerImage(path);
        _images[path] = loaded;
        _imageOrder.Add(path);
        foreach (var stale in _imageOrder.Where(p => !_inUse.Contains(p))
                     .Take(Math.Max(0, _imageOrder.Count - KeptImages)).ToList())
        {
            _imageOrder.Remove(stale);
            _images[stale].Dispose();
            _images.Remove(stale);
        }

        return loaded;
    }

    /// <summary>The render's file: its recorded local copy, else the result
    /// cache's.</summary>
    private static string? FileOf(HistoryItem? item)
    {
        if (item == null) return null;
        // A recorded path that no longer exists is passed over for the cache. The cache may also
        // return null, which means there is no file on this machine.
        if (item.LocalPath is { } recorded && File.Exists(recorded)) return recorded;
        return Services.Cache.Find(item.RenderId);
    }

    /// <summary>The picture a render was made from: its own recorded
    /// file, else the cache's.</summary>
    private static string? SourceOf(HistoryItem? item) => item is { } found
        ? found.SourcePath is { } recorded && File.Exists(recorded)
            ? recorded
            : Services.Cache.FindSource(found.RenderId)
        : null;

    /// <summary>
    /// Marshals the action to Rhino's UI thread. The closed check runs when the action executes, so
    /// work queued before closing is dropped. Exceptions are written to the command line instead of
    /// leaving the callback.
    /// </summary>
    private void Post(Action action) => RhinoApp.InvokeOnUiThread(new Action(() =>
    {
        if (_closed) return;
        try
        {
            action();
        }
        catch (Exception error)
        {
            RhinoApp.WriteLine("prilalor viewer: " + error.Message);
        }
    }));

    /// <summary>
    /// A render's settings were remembered: the details of the render on
    /// screen follow.
    /// </summary>
    private void OnRemembered(object? sender, string renderId)
    {
        Post(() =>
        {
            // Only the render on screen is refreshed, which can enable Use these settings and fill
            // in the engine.
            if (_item?.RenderId == renderId)
                ShowBar();
        });
    }

    /// <summary>
    /// Where it was last time, when that place is on a screen today; centred
    /// on the primary screen otherwise.
    /// </summary>
    private void PlaceWindow()
    {
        // Parses the saved "x,y,width,height" setting. A part that is not an integer becomes null,
        // and a missing setting fails the four-value check below.
        var saved = (PrilalorPlugIn.Instance?.Settings.GetString(BoundsKey, "") ?? "")
            .Split(',')
            .Select(part => int.TryParse(part, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var value) ? (int?)value : null)
            .ToList();
        var screen = Screen.PrimaryScreen.WorkingArea;

        if (saved.Count == 4 && saved.All(value => value.HasValue))
        {
            // Width and height are raised to the 640×480 minimum; the position is kept as saved.
            var rectangle = new RectangleF(saved[0]!.Value, saved[1]!.Value,
                Math.Max(MinimumSize.Width, saved[2]!.Value),
                Math.Max(MinimumSize.Height, saved[3]!.Value));
            // Used only while some screen's working area still overlaps the saved rectangle, even
            // partly.
            if (Screen.Screens.Any(s => s.WorkingArea.Intersects(rectangle)))
            {
                Location = new Point((int)rectangle.X, (int)rectangle.Y);
                Size = new Size((int)rectangle.Width, (int)rectangle.Height);
                return;
            }
        }

        // Fallback: 85 % of the primary working area, capped at 1400×1000 and centered. Example:
        // 1920×1040 gives 1400×884 at offset (260, 78).
        var width = (int)Math.Min(1400, screen.Width * 0.85);
        var height = (int)Math.Min(1000, screen.Height * 0.85);
        Size = new Size(width, height);
        Location = new Point(
            (int)(screen.X + (screen.Width - width) / 2f),
            (int)(screen.Y + (screen.Height - height) / 2f));
    }

    private void OnThemeChanged(object? sender, PanelPalette old)
    {
        if (_closed) return;
        PanelTheme.Restyle(this, old);
        PanelTheme.Restyle(_sidebar, old);
    }

    private void OnClosed()
    {
        // Marks the window closed first, so any Post already queued does nothing. Then it forgets
        // itself as the open viewer only if it still is, unsubscribes the three static events,
        // saves its bounds and releases every decoded picture and the clipboard bitmap.
        _closed = true;
        if (ReferenceEquals(_open, this)) _open = null;
        Services.Events.Raised -= OnRenderEvent;
        RenderSettingsMemory.Remembered -= OnRemembered;
        PanelTheme.Changed -= OnThemeChanged;
        try
        {
            // The window's place, for next time.
            var plugin = PrilalorPlugIn.Instance;
            if (plugin != null)
            {
                // Stored as four invariant integers, which PlaceWindow reads back.
                plugin.Settings.SetString(BoundsKey, string.Join(",",
                    new[] { Location.X, Location.Y, Size.Width, Size.Height }
                        .Select(n => n.ToString(CultureInfo.InvariantCulture))));
                plugin.SaveSettings();
            }
        }
        catch (Exception)
        {
            // The window already torn down has nothing to remember.
        }

        foreach (var loaded in _images.Values) loaded.Dispose();
        _images.Clear();
        DisposeBar();
    }
}
