/*
 * The Render tab of the panel turns the form's controls into a render request, keeps the matching
 * catalog (engines, settings, price) loaded, and shows on the Render button and note whether a
 * press can start. A render starts either from the button (RenderClicked to Render, which captures
 * the view and sends it) or from a command (RenderFromCommand, which presses at once). While jobs
 * run, flight tiles are rebuilt only when the set of cards changes, and the before images kept per
 * job are disposed once no active job holds them. _catalogLoad drops stale catalog loads, and
 * _savingRequest stops the panel's own saves from echoing back into the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;
using Prilalor.Core.Catalog;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Rhino;
using Rhino.UI;

namespace Prilalor.RhinoPlugin
{
    public sealed partial class PrilalorPanel : Panel, IPanel, ILargeViewerHost
    {
        /// <summary>
        /// The checks run in order: a brief is present, the user is signed in, the catalog allows a
        /// brief, and the capture succeeds. The first one that fails leaves a hint and returns
        /// false, so Press runs only when all four pass.
        /// </summary>
        internal bool RenderFromCommand(RhinoDoc doc, PanelRenderRequest request)
        {
            if (!PanelRender.HasBrief(request))
            {
                Hint("Type a prompt, then click Render.");
                FocusPromptBox();
                return false;
            }
            if (!SignedIn)
            {
                Hint("Sign in at the top of this panel first. Nothing is spent until you click a price.");
                return false;
            }
            var query = PanelRender.CatalogQuery(request);
            // Only an already cached catalog is used here and no load starts. When this query has
            // not been fetched, Brief gets null and reports why through its out value.
            var catalog = query is { } q ? Services.Api.CachedCatalog(q.Item1, q.Item2) : null;
            var brief = PanelRender.Brief(request, catalog, out var why);
            if (brief is null)
            {
                // Brief may return null without a reason, so the generic prompt hint stands in.
                Hint(why ?? "Type a prompt, then click Render.");
                return false;
            }
            PressSource source;
            // Any exception from the capture goes through CaptureProblem into the hint, so a
            // failed capture never reaches Press.
            try { source = PressSource.FromCapture(RhinoRender.Capture(doc, request, request.Width)); }
            catch (Exception e) { Hint(CaptureProblem(e)); return false; }

            // The old hint and the last failure are cleared before the press, so an earlier
            // problem does not sit beside the new run.
            Hint(null);
            _lastFailure = null;
            OpenResultForPress();
            Press(new BriefWork(brief), new[] { source }, "Render",
                CommandSaid, null, doc);
            return true;
        }

        /// <summary>
        /// Render readiness is refreshed even when signed out, but only a signed-in user is taken
        /// to the Render tab. The focus step is posted to run later, so it checks _disposed in case
        /// the panel went away in between.
        /// </summary>
        private void FocusPromptBox()
        {
            ShowRenderReady();
            if (!SignedIn) return;
            ShowTab(PanelTab.Render);
            SafeEvent.Post("PrilalorPanel.Render", () =>
            {
                if (_disposed) return;
                _renderPage.ScrollTo(_prompt);
                _prompt.Focus();
            });
        }

        private Control ProgressSection()
        {
            _problem.Retry += (_, _) =>
            {
                // The handler is copied first because ClearProblem, through ForgetProblem, sets
                // _problemRetry to null. Without the copy the retry would never run.
                var retry = _problemRetry;
                ClearProblem();
                retry?.Invoke();
            };
            _problem.Dismissed += (_, _) => ClearProblem();
            _progressSection = new Section(_flight) { Visible = false };
            return new Column(Side, _problem, _progressSection);
        }

        /// <summary>
        /// The key names the layout and the cards. A single active card 7 gives "hero:7". Starting
        /// with no active cards gives "hero:starting;". Cards 3 and 5 give "stack:3,5". Tiles are
        /// rebuilt only when the key changes; otherwise only their lines are refreshed.
        /// </summary>
        private void ShowProgress()
        {
            var active = RenderCards.From(Services.Events.Active, _cardsSeen).ToList();
            // The starting placeholder counts only while no real card is active, so it disappears
            // as soon as the first job shows up.
            var starting = _starting && active.Count == 0;
            var hero = active.Count + (starting ? 1 : 0) == 1;
            var key = (hero ? "hero:" : "stack:") + (starting ? "starting;" : "") +
                string.Join(",", active.Select(c => c.Key));
            if (key != _flightKey) BuildFlight(active, starting, hero, key);

            ShowProgressLines(DateTimeOffset.UtcNow);
            // Tiles animate only while the panel is attached, the user is signed in and the Result
            // tab is showing.
            var live = _attached && SignedIn && _tabState.Current == PanelTab.Result;
            foreach (var tile in _flightCards.Values) tile.Running = live;
            ForgetBefores();
        }

        private void BuildFlight(IReadOnlyList<RenderCard> cards, bool starting, bool hero, string key)
        {
            _flightKey = key;
            // Old tiles are disposed before the dictionary is cleared, because afterwards nothing
            // holds them.
            foreach (var tile in _flightCards.Values) tile.Dispose();
            _flightCards.Clear();
            _flight.Clear();

            // -1 is the key ShowProgressLines looks up for the starting placeholder, which is
            // always drawn as a hero tile.
            if (starting) AddFlightCard(-1, new FlightCard(true, null));
            foreach (var card in cards)
            {
                AddFlightCard(card.Key, new FlightCard(hero, () => Remove(card)));
            }
        }

        private void ShowProgressLines(DateTimeOffset now)
        {
            foreach (var card in RenderCards.From(Services.Events.Active, _cardsSeen))
            {
                if (!_flightCards.TryGetValue(card.Key, out var tile)) continue;
                // The card's own key is tried first, then its jobs in order, and the first stored
                // before wins. For key 10 with jobs 11 and 12, where only 12 has one stored, 12's
                // image is shown.
                var before = new[] { card.Key }.Concat(card.Jobs)
                    .Select(j => _befores.TryGetValue(j, out var b) ? b : null).FirstOrDefault(b => b is not null);
                tile.Show(RenderCards.Line(card, now), card.Prompt, before, card.Total, card.Landed,
                    card.State == CardState.Waiting && card.Jobs.Any(_removals.ContainsKey));
            }
            // The placeholder shows at least one expected result, even when _variations is 0.
            if (_flightCards.TryGetValue(-1, out var starting))
                starting.Show(_startingNote ?? "Starting…", PromptText.ForDisplay(_prompt.Value), _startingBefore,
                    Math.Max(1, _variations), 0, false);
        }

        /// <summary>
        /// Each job that has a cancel source is cancelled; jobs without one are skipped.
        /// </summary>
        private void Remove(RenderCard card)
        {
            foreach (var job in card.Jobs)
                if (_removals.TryGetValue(job, out var source)) source.Cancel();
        }

        // An after that finished hands its photo to the Result card, so
        // the before of that card is dead weight; so is the before of a
        // card the Queue removed.
        private void ForgetBefores()
        {
            // Several jobs can share one before image, so an image is disposed only when no
            // remaining entry points to it. If jobs 1 and 2 share image A, job 1 ending keeps A,
            // and job 2 ending disposes it. ToList lets entries be removed while the keys are
            // walked.
            var live = new HashSet<long>(Services.Events.Active.Select(j => j.Job));
            foreach (var job in _befores.Keys.Where(j => !live.Contains(j)).ToList())
            {
                var image = _befores[job];
                _befores.Remove(job);
                if (!_befores.Values.Contains(image)) image.Dispose();
            }
            foreach (var job in _removals.Keys.Where(j => !live.Contains(j)).ToList())
                _removals.Remove(job);
        }

        /// <summary>
        /// Empty text and the "started" message are ignored. Anything else is echoed to the Rhino
        /// command line, shown as a problem that is not a fault, and brought into view with
        /// ShowNow.
        /// </summary>
        private void CommandSaid(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text == PanelActionText.Started("Render")) return;
            RhinoApp.WriteLine("prilalor: " + text);
            Failed(text, fault: false);
            ShowNow();
        }

        /// <summary>
        /// The text is first filtered by PanelProblems.Words. An empty result, or the
        /// removed-before-start message, leaves all problem state untouched.
        /// </summary>
        private void Failed(string text, Action retry = null, bool fault = true, string action = null)
        {
            var shown = PanelProblems.Words(text);
            if (shown.Length == 0 || text == "Removed before it started. Nothing was charged.") return;
            _lastFailure = shown;
            _failureFault = fault;
            _problemRetry = retry;
            // A button label is given only when there is a retry handler, and it defaults to "Try
            // again".
            _problem.Say(shown, retry is null ? null : action ?? "Try again");
            // Only faults mark the tab state as failed, so notes such as command messages do not.
            if (fault) _tabState.Failed();
        }

        private void ClearProblem()
        {
            // ClearProblem is ForgetProblem plus ShowSections, which resets which section is
            // visible.
            ForgetProblem();
            ShowSections();
        }

        // Clear the retry handler and text without changing which
        // section is visible.
        private void ForgetProblem()
        {
            _lastFailure = null;
            _problemRetry = null;
            _problem.Say(null, false);
        }

        private void DisposeProgress()
        {
            foreach (var tile in _flightCards.Values) tile.Dispose();
            _flightCards.Clear();
            // Distinct disposes each image once, even when it is stored under several job keys.
            foreach (var image in _befores.Values.Distinct()) image.Dispose();
            _befores.Clear();
            _startingBefore?.Dispose();
            _startingBefore = null;
        }

        /// <summary>
        /// A new request is built from the controls on every read. Blank picks become null, the
        /// settings are copied into a new ordinal dictionary and the references into a new list, so
        /// later form edits do not change a request already taken. A width that does not parse with
        /// the invariant culture falls back to DefaultWidth: "1600" gives 1600, and "" gives
        /// DefaultWidth.
        /// </summary>
        internal PanelRenderRequest RenderRequest => new(
            View: Blank(_viewPick.Value), DisplayMode: Blank(_displayPick.Value), Prompt: _prompt.Value,
            Mode: _modePick.Value, Engine: Blank(_engineWanted), Variations: _variations,
            Settings: new Dictionary<string, string>(_settings, StringComparer.Ordinal),
            References: _references.ToList())
        {
            Width = int.TryParse(_widthPick.Value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var w) ? w : PanelRenderRequest.DefaultWidth,
            Style = _style,
            Aspect = CaptureFrame.Aspect,
        };

        /// <summary>
        /// The request is normalized first. The view lists are filled before the saved view and
        /// display mode are selected. The mode is selected before StyleAfterExpertPick reads
        /// _modePick.Value, and an unknown mode becomes "exterior". Settings replace the old ones
        /// rather than merging with them.
        /// </summary>
        internal void ApplyRenderRequest(PanelRenderRequest request)
        {
            var saved = request.Normalized();
            FillViewLists(true);
            _viewPick.Select(saved.View);
            _displayPick.Select(saved.DisplayMode);
            _prompt.Value = saved.Prompt;
            _modePick.Select(RenderExperts.Find(saved.Mode)?.Value ?? "exterior");
            ShowVariations(saved.Variations);
            _widthPick.Fill(PanelRender.Widths, saved.Width.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
            _engineWanted = saved.Engine ?? "";
            _settings.Clear();
            foreach (var kv in saved.Settings) _settings[kv.Key] = kv.Value;
            SetReferences(saved.References);
            ShowStyleTiles();
            ShowStyle(StyleTiles.StyleAfterExpertPick(saved.Style, _modePick.Value));
            ShowModeRules();
            UpdateRenderCatalog();
            ShowRenderReady();
            RequestPreview();
        }

        private void BuildRender()
        {
            // The engine list starts empty and is filled later, when TakeCatalog receives a
            // catalog.
            _modePick.Fill(RenderExperts.All.Select(e => new Chip(e.Name, e.Value, e.Glyph, e.Hint)), "exterior");
            _widthPick.Fill(PanelRender.Widths, PanelRenderRequest.DefaultWidth.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _enginePick.Fill(PanelRender.Engines(Array.Empty<CatalogEngine>()), "");
            _prompt.ValueChanged += (_, _) => FormChanged();
            _prompt.WheelTarget = () => _renderPage?.Scroll;
            _modePick.ValueChanged += (_, _) =>
            {
                // These are the same steps, in the same order, that ApplyRenderRequest runs after
                // a mode change.
                ShowStyleTiles();
                ShowStyle(StyleTiles.StyleAfterExpertPick(_style, _modePick.Value));
                ShowModeRules();
                UpdateRenderCatalog();
                FormChanged();
            };
            _enginePick.ValueChanged += (_, _) =>
            {
                // The engine the user wants is stored apart from the pick, so TakeCatalog can
                // refill the list and reselect it.
                _engineWanted = _enginePick.Value;
                UpdateRenderCatalog();
                FormChanged();
            };
            _widthPick.ValueChanged += (_, _) => FormChanged();
            _writePrompt.Click += (_, _) => WritePrompt();
            BuildRenderView();
            BuildRenderStyle();
            BuildRenderRefs();
            ShowModeRules();
        }

        private void LoadRenderRequest()
        {
            ApplyRenderRequest(PanelSettings.LoadOrEmpty());
            // The flag is set only after the saved request is in the form, and Tick is posted to
            // run after that.
            _formLoaded = true;
            SafeEvent.Post("PrilalorPanel.Render", Tick);
        }

        private void OnRenderSettingsChanged(object sender, PanelRenderRequest request)
        {
            Post(() =>
            {
                // Skipped while the panel's own save is in progress. The JSON comparison also
                // skips incoming requests that match the form as it stands, so an equal request
                // does not rebuild the form.
                if (_savingRequest) return;
                if (PanelRequestJson.Write(request) == PanelRequestJson.Write(RenderRequest)) return;
                ApplyRenderRequest(request);
            });
        }

        // Saving our own edit comes back through the settings bus; the
        // flag keeps that echo from rebuilding a form built a line ago.
        private void SaveRenderRequest(PanelRenderRequest request)
        {
            _savingRequest = true;
            try { PanelSettings.Save(request); }
            finally { _savingRequest = false; }
        }

        /// <summary>
        /// A null, empty or whitespace-only value becomes null: "  " gives null, and "a" stays "a".
        /// </summary>
        private static string Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text;

        private Column RenderSection()
        {
            _form = new Column(Between,
                Group(Heading("View"), RenderViewSection()),
                Group(Heading("Expert"), _modePick, _expertNote),
                Group(Heading("Style"), StyleSection()),
                Group(Heading("Prompt"), _prompt, Left(_writePrompt)),
                ReferencesSection(),
                MoreSection());
            return _form;
        }

        private void ShowModeRules()
        {
            var mode = _modePick.Value;
            _enginePick.Enabled = PanelRender.TakesEngine(mode);
            _enginePick.ToolTip = _enginePick.Enabled
                ? "The prilalor engine, with its price. prilalor's default is the one Studio starts on."
                : "Staging always renders on its own prilalor engine.";
            var variate = PanelRender.TakesVariations(mode);
            // Modes that take no variations are forced to 1 before the pick is disabled, so no
            // hidden count stays in the request.
            if (!variate) ShowVariations(1);
            _variationsPick.Enabled = variate;
            _expertNote.Text = RenderExperts.Find(mode)?.Hint ?? "";
            ShowReferenceNote();
            ShowMoreHeader();
        }

        private void FormChanged()
        {
            ShowRenderReady();
        }

        private PanelRenderContext RenderContext() => new(
            SignedIn, SigningIn, _starting, _catalog, _catalogLoading, _catalogProblem,
            _priceOverride, Services.Queue.Running, RenderSlots.ForPanel(_accountInfo?.Plan));

        private void ShowRenderReady()
        {
            // This returns early until RenderSection has built the form, because events can fire
            // before then.
            if (_form is null) return;
            var signedIn = SignedIn;
            var request = RenderRequest;
            var state = PanelRender.Ready(request, RenderContext());
            _renderButton.Text = state.Button;
            _renderButton.Enabled = state.Enabled;
            _writePrompt.Enabled = signedIn && !_describing && !_starting;
            _writePrompt.Text = _describing ? "Writing…" : "Write it for me";
            _prompt.Placeholder = PanelRender.PromptHint(request.Style);

        // While starting, the starting note replaces the ready note. A running-slot note S is
        // placed before note N as "S · N" unless N is a fault. A said message M then leads as
        // "M\nS · N", or stands alone when it equals the note, and its fault flag is ORed in.
        var note = _starting ? _startingNote ?? state.Note : state.Note;
        var fault = !_starting && state.Fault;
        var slot = RenderSlots.RunningNote(Services.Queue.Running, RenderSlots.ForPanel(_accountInfo?.Plan));
        if (slot is not null && !fault)
            note = note is null ? slot : slot + " · " + note;
        if (!_starting && _renderSaid is { } said && signedIn)
        {
            note = note is null || note == said ? said : said + "\n" + note;
            fault |= _renderSaidFault;
        }
        _renderNote.Say(note, fault);
        }

        private void Say(string text, bool fault)
        {
            // The message stays until Render or RenderSessionChanged sets _renderSaid back to
            // null.
            _renderSaid = text;
            _renderSaidFault = fault;
            ShowRenderReady();
        }

        private void RenderSessionChanged()
        {
            ForgetProblem();
            // Resetting the key makes sure UpdateRenderCatalog does not skip a load because the
            // query looks the same under the new session.
            _catalogKey = "";
            _catalog = null;
            _catalogProblem = null;
            _renderSaid = null;
            UpdateRenderCatalog();
            ShowRenderReady();
            RequestPreview();
        }

        private void RenderShown()
        {
            FillViewLists(true);
            UpdateRenderCatalog();
            ShowRenderReady();
            RequestPreview();
        }

        private void DisposeRender()
        {
            DisposeReferenceThumbs();
            DisposeStyleTiles();
        }

        // More settings: engine, size, and the catalog's settings.
        // Closed to start.
        private Control MoreSection()
        {
            var body = new Column(Side, Group(Field("Engine", _enginePick), Field("Size", _widthPick)), _tileNote, _moreBody);
            _more = new Expander
            {
                Header = _moreHeader,
                Content = new Panel { Padding = new Padding(0, 8, 0, 0), Content = body },
                Expanded = false,
            };
            // Called once _moreBody is in the expander, so the body starts with either a note or
            // the setting rows.
            ShowSettings();
            return _more;
        }

        private void ShowMoreHeader()
        {
            ShowSettingPicks();
            var names = new List<string> { "More settings" };
            // With catalog engine E and two changed settings, the header reads "More settings · E
            // · 2 changed". The engine is shown only for modes that take one.
            if (_catalog is { } info && PanelRender.TakesEngine(_modePick.Value)) names.Add(info.EngineName);
            if (_settings.Count > 0) names.Add($"{_settings.Count} changed");
            _moreHeader.Text = string.Join(" · ", names);
            _tileNote.Text = StyleTiles.Find(_style) is { } tile
                ? $"{tile.Name} sets the look: a setting you pick here wins over it." : "";
        }

        private void UpdateRenderCatalog()
        {
            if (!SignedIn) return;
            if (PanelRender.CatalogQuery(RenderRequest) is not { } query) return;
            var key = PrilalorApi.CatalogKey(query.Item1, query.Item2);
            // No new load starts when the key is unchanged and a catalog is held or already on its
            // way.
            if (key == _catalogKey && (_catalog is not null || _catalogLoading)) return;
            _catalogKey = key;
            _priceOverride = null;
            _catalogProblem = null;
            // The counter goes up even when the cache answers, so a background load for an earlier
            // key is dropped when it finishes. If load 3 is running and the mode changes to start
            // load 4, load 3's result is ignored.
            var load = ++_catalogLoad;
            if (Services.Api.CachedCatalog(query.Item1, query.Item2) is { } known)
            {
                _catalogLoading = false;
                TakeCatalog(known);
                return;
            }
            _catalog = null;
            _catalogLoading = true;
            ShowRenderReady();
            Background(async ct =>
            {
                var catalog = await Services.Api.RenderOptionsAsync(query.Item1, query.Item2, ct)
                    .ConfigureAwait(false);
                Post(() =>
                {
                    if (load != _catalogLoad) return;
                    _catalogLoading = false;
                    TakeCatalog(catalog);
                });
            }, e =>
            {
                if (load != _catalogLoad) return;
                _catalogLoading = false;
                // A rate limit gets its own wait-and-retry message; every other error goes through
                // PanelProblems.Of.
                _catalogProblem = e is PrilalorException { Code: "RATE_LIMITED" }
                    ? "prilalor is busy for a moment. Click Get the price in a few seconds."
                    : PanelProblems.Of(e, false).Text;
                ShowRenderReady();
            });
        }

        private void TakeCatalog(RenderCatalog catalog)
        {
            _catalog = catalog;
            // Filling the list with the wanted engine may select a different one when that engine
            // is missing from the catalog.
            _enginePick.Fill(PanelRender.Engines(catalog.Engines), _engineWanted);
            // A wanted engine the catalog does not offer gives way to the
            // one the list picked, and the catalog is asked again.
            if (_enginePick.Value != _engineWanted && PanelRender.TakesEngine(_modePick.Value))
            {
                _engineWanted = _enginePick.Value;
                // The rest of this refresh is left to the catalog that comes back for the engine
                // now picked.
                UpdateRenderCatalog();
                return;
            }
            // Only the settings the new catalog keeps survive; the rest are dropped from
            // _settings.
            var kept = PanelRender.KeepSettings(_settings, catalog);
            _settings.Clear();
            foreach (var kv in kept) _settings[kv.Key] = kv.Value;
            ShowSettings();
            ShowReferences();
            ShowMoreHeader();
            ShowRenderReady();
        }

        // One drop-down per catalog setting. The list is only rebuilt
        // when the catalog's setting names change; otherwise the picks
        // are refilled in place.
        private void ShowSettings()
        {
            var catalog = _catalog;
            var names = catalog?.SettingNames ?? Array.Empty<string>();
            // When the names match and rows exist, the existing drop-downs are refilled in place.
            if (catalog is not null && names.SequenceEqual(_shownSettings) && _moreBody.Items.Count > 0)
            {
                ShowSettingPicks();
                return;
            }
            _shownSettings = names;
            _moreBody.Items.Clear();
            if (catalog is null)
            {
                _moreBody.Items.Add(PanelStyle.Text(SignedIn
                    ? "The settings load with the price." : "Sign in to see the settings.", true));
                return;
            }
            if (catalog.Settings.Count == 0)
            {
                _moreBody.Items.Add(PanelStyle.Text(
                    $"{catalog.EngineName} renders {catalog.Expert} on its own defaults: nothing to set.", true));
                return;
            }
            _moreBody.Items.Add(PanelStyle.Text(
                "Each starts on what prilalor uses when it is left alone. Change only what matters.", true));
            // These are the values the chosen style tile sets for the current mode. Each setting's
            // choices are shaped by its entry here.
            var directed = PanelRender.TileSettings(PanelRenderRequest.Empty with { Mode = _modePick.Value, Style = _style });
            string group = null;
            foreach (var setting in catalog.Settings)
            {
                // A heading is added only when a setting's non-empty group differs from the last
                // one. Neighbouring settings in one group share a heading, and settings with no
                // group do not reset it.
                if (setting.Group is { Length: > 0 } heading && heading != group)
                {
                    group = heading;
                    _moreBody.Items.Add(PanelStyle.Text(heading, true));
                }
                var pick = new ChoiceDropDown
                {
                    ToolTip = setting.ShownWhen is null
                        ? setting.Label : $"{setting.Label}: applies when {setting.ShownWhen}.",
                };
                pick.Fill(PanelRender.SettingChoices(setting, directed.TryGetValue(setting.Name, out var tile) ? tile : null),
                    _settings.TryGetValue(setting.Name, out var saved) ? saved : "");
                var name = setting.Name;
                pick.ValueChanged += (_, _) =>
                {
                    // An empty pick means prilalor's default, so the setting is removed rather than
                    // stored as empty.
                    if (pick.Value.Length == 0) _settings.Remove(name);
                    else _settings[name] = pick.Value;
                    ShowMoreHeader();
                    FormChanged();
                };
                var row = Field(setting.Label, pick);
                // ShowSettingPicks reads this (name, pick) pair to find each drop-down again.
                row.Tag = (name, pick);
                _moreBody.Items.Add(row);
            }
        }

        // Refills each setting's list in place for the current expert
        // and style.
        private void ShowSettingPicks()
        {
            if (_catalog is not { } catalog) return;
            var directed = PanelRender.TileSettings(PanelRenderRequest.Empty with { Mode = _modePick.Value, Style = _style });
            foreach (var row in _moreBody.Items)
            {
                // Rows without the pair, such as notes and headings, are skipped, and so are names
                // the catalog no longer has.
                if (row.Control?.Tag is not ITuple { Length: 2 } tag) continue;
                if (tag[0] is not string name || tag[1] is not ChoiceDropDown pick) continue;
                if (catalog.Find(name) is not { } setting) continue;
                var saved = _settings.TryGetValue(name, out var keep) ? keep : "";
                pick.Fill(PanelRender.SettingChoices(setting, directed.TryGetValue(name, out var tile) ? tile : null), saved);
                // When the refilled pick comes back empty, the stored value is dropped, so the
                // setting falls back to prilalor's default.
                if (pick.Value.Length == 0) _settings.Remove(name);
            }
        }

        private void RenderClicked()
        {
            var request = RenderRequest;
            var state = PanelRender.Ready(request, RenderContext());
            // The action is worked out again from the current state, not from what the button
            // showed. A LoadPrice click clears the key to force a fresh load. Render runs only
            // when both a brief and a plan are present; any other case does nothing.
            switch (state.Action)
            {
                case PanelRenderAction.SignIn:
                    SignIn();
                    ShowRenderReady();
                    return;
                case PanelRenderAction.LoadPrice:
                    _catalogKey = "";
                    UpdateRenderCatalog();
                    return;
                case PanelRenderAction.Render when state.Brief is { } brief && state.Plan is { } plan:
                    Render(request, brief, plan);
                    return;
            }
        }

        private void Render(PanelRenderRequest request, RenderBrief brief, PressPlan plan)
        {
            _renderSaid = null;
            // The request is saved before the question, so the form is kept even when the user
            // says No.
            SaveRenderRequest(request);
            var held = RememberedKeys.Session.Holds("panel:render-tab", DateTimeOffset.UtcNow);
            var heldAtChange = RememberedKeys.HeldAtSessionChange;
            // Ask gets the warning about a press that may still be running, if there is one,
            // together with the plan's own question. When Ask returns null there is nothing to
            // confirm and the press goes ahead.
            var ask = PressQuestions.Ask(
                heldAtChange
                    ? "Before you signed in again, a press of yours may still have been running on prilalor. Look in Result and your prilalor library first. Press again? This may charge again."
                    : held
                        ? "A render from your last press may still be running on prilalor. Render again? This may charge again."
                        : null,
                plan, plan.Question);
            if (ask is not null && !Confirm(ask))
            {
                Say("Not rendered: you said No. Nothing was spent.", fault: false);
                return;
            }
            // The session markers are cleared only after the user confirms, so saying No leaves
            // the warning for the next press.
            if (heldAtChange) RememberedKeys.ClearSessionChange();
            if (held)
                RememberedKeys.Session.Forget("panel:render-tab");
            if (Doc is not { } doc)
            {
                Say("Open a Rhino model first: prilalor renders one of its views.", fault: true);
                return;
            }
            // _starting is set before the capture so the note reads "Capturing the view…"
            // meanwhile. Every capture failure sets it back to false before returning.
            _starting = true;
            _startingNote = "Capturing the view…";
            ShowRenderReady();
            CapturedImage capture;
            try { capture = RhinoRender.Capture(doc, request, request.Width); }
            catch (Exception e)
            {
                _starting = false;
                // An InvalidOperationException message is shown as it stands; any other error is
                // prefixed to say the capture failed.
                Say(e is InvalidOperationException ? e.Message : "Rhino could not capture the view: " + e.Message, fault: true);
                return;
            }
            Send(new SentPress(capture, brief, plan, RhinoRender.Folder(doc), RememberedKeys.Session.Fresh()));
        }
    }
}
