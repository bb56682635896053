/*
 * Prices presses, confirms them with the user, runs them in the background and brings every
 * outcome back to the UI thread through Post. PriceThenAskAsync gets a price, then AskThenRun
 * builds a plan on the UI thread, adds a repeat or session-change warning, and calls Run only if
 * the user agrees. PressRun keeps one flag, so its settled callback runs at most once across a
 * start report, a result and a failure. Render presses record their outcome in
 * RememberedKeys.Session under RenderTabId before posting. Sign-in callbacks are ignored unless
 * their token source is still the current one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Rhino.UI;

namespace Prilalor.RhinoPlugin;

public sealed partial class PrilalorPanel : Panel, IPanel, ILargeViewerHost
{
    /// <summary>
    /// Identity under which render-tab presses settle their keys in RememberedKeys.Session.
    /// </summary>
    const string RenderTabId = "panel:render-tab";

    static string InvariantNumber(int n) => n.ToString(CultureInfo.InvariantCulture);

    // A history tile loads its thumbnail only once the history has been seen and the tile still exists.
    void ShowThumbIfSeen(HistoryItem item)
    {
        if (_historySeen && _tiles.TryGetValue(item.RenderId, out var tile))
            LoadThumb(tile, item);
    }

    // Asks the server what the press will cost, then asks the user on the UI thread.
    async Task PriceThenAskAsync(IPressWork work, IReadOnlyList<PressSource> sources, string folder, string verb,
        string again, Action<string> say, Action? settled, CancellationToken ct)
    {
        // ConfigureAwait(false) may resume off the UI thread, so the confirmation step is posted
        // back instead of called directly.
        var price = await work.PriceAsync(Services.Api, ct).ConfigureAwait(false);
        Post(() => AskThenRun(work, sources, price, folder, verb, again, say, settled));
    }

    static void PriceFailed(Exception e, Action<string> say, Action? settled)
    {
        // Releases settled as well, so a failed price lookup does not leave the caller waiting.
        say(PanelProblems.Of(e, false).Text);
        settled?.Invoke();
    }

    void AskThenRun(IPressWork work, IReadOnlyList<PressSource> sources, Price price, string folder, string verb,
        string again, Action<string> say, Action? settled)
    {
        var plan = work.Plan(sources.Count, price.Credits);
        var now = DateTimeOffset.UtcNow;
        // BriefWork gets no identity, so it skips the repeat check and PressRun never settles keys
        // for it.
        string? identity = work is BriefWork ? null : RememberedKeys.Identity(work, sources);
        // Repeated only when the session holds nothing current for this identity but does hold
        // another entry for the same target.
        bool repeated = identity != null && !RememberedKeys.Session.Holds(identity, now)
            && RememberedKeys.Session.HoldsOther(identity, RememberedKeys.Target(work, sources), now);
        bool sessionChanged = RememberedKeys.HeldAtSessionChange;
        // A session change outranks the repeat warning, and the two are never shown together.
        string? warning = sessionChanged
            ? "Before you signed in again, a press of yours may still have been running on prilalor. Look in Result and your prilalor library first. Press again? This may charge again."
            : repeated ? PressQuestions.ActAgain(plan.Verb) : null;
        // A null question means the press runs without a confirmation dialog.
        string? question = PressQuestions.Ask(warning, plan, work is IPressQuestion asks ? asks.Question(plan) : plan.Question);
        if (question != null && !Confirm(question))
        {
            say(PanelActionText.SaidNo);
            settled?.Invoke();
            return;
        }
        // Cleared only after the user agrees, so declining keeps the session-change warning for
        // the next press.
        if (sessionChanged)
            RememberedKeys.ClearSessionChange();
        Run(work, sources, plan.PerRender, folder, verb, again, say, settled);
    }

    // One running press: it says "started" once, whether the server reports pending work, a result or a failure.
    sealed class PressRun
    {
        readonly PrilalorPanel _panel;
        readonly IPressWork _work;
        readonly IReadOnlyList<PressSource> _sources;
        readonly int _perRender;
        readonly string _folder;
        readonly string _verb;
        readonly PressKeys _keys;
        readonly string? _identity;
        readonly Action<string> _say;
        readonly Action? _settled;
        /// <summary>
        /// Set by whichever of Started or Failed comes first, which keeps settled to a single call.
        /// </summary>
        bool _told;

        public PressRun(PrilalorPanel panel, IPressWork work, IReadOnlyList<PressSource> sources, int perRender,
            string folder, string verb, PressKeys keys, string? identity, Action<string> say, Action? settled)
        {
            _panel = panel;
            _work = work;
            _sources = sources;
            _perRender = perRender;
            _folder = folder;
            _verb = verb;
            _keys = keys;
            _identity = identity;
            _say = say;
            _settled = settled;
        }

        public void Started()
        {
            if (_told)
                return;
            _told = true;
            _say(PanelActionText.Started(_verb));
            _settled?.Invoke();
        }

        public async Task RunAsync(CancellationToken ct)
        {
            PressResult result;
            try
            {
                // Progress is ignored here. The next callback posts Started, so the first server
                // report announces the start.
                result = await _work.RunAsync(Services.Api, Services.Queue, Services.Cache, _sources, _perRender, _folder,
                    _ => { }, _ => _panel.Post(Started), ct, _keys).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // The failure is recorded under the identity before rethrowing, so the exception
                // still reaches whoever awaits RunAsync.
                if (_identity != null)
                    RememberedKeys.Session.Settle(_identity, _keys, null, e, DateTimeOffset.UtcNow);
                throw;
            }
            if (_identity != null)
                RememberedKeys.Session.Settle(_identity, _keys, result, DateTimeOffset.UtcNow);
            _panel.Post(() =>
            {
                // Calling this again is harmless because of _told. It covers a result that arrives
                // without any earlier start report.
                Started();
                var problem = result.Problem;
                if (problem != null)
                {
                    _say(PanelProblems.Words(problem));
                    return;
                }
                _say("");
            });
        }

        public void Failed(Exception e)
        {
            // The error text is always shown, even after a start, but settled runs only if Started
            // had not run.
            bool first = !_told;
            _told = true;
            _say(PanelProblems.Of(e, _identity != null).Text);
            if (first)
                _settled?.Invoke();
        }
    }

    // Runs a render press in the background and reports its progress, its end or its failure on the UI thread.
    async Task RenderPressAsync(object press, SentPress sent, CancellationTokenSource remove, Bitmap before,
        RenderDetails details)
    {
        var (grab, brief, plan, folder, keys) = sent;
        try
        {
            // The outcome is settled under RenderTabId on both paths, then the matching UI handler
            // is posted.
            var result = await RhinoRender.RunAsync(grab, brief, plan, folder,
                p => Post(() => Progressed(press, p)),
                CancellationToken.None, remove.Token, PressJobs(remove, before), keys).ConfigureAwait(false);
            RememberedKeys.Session.Settle(RenderTabId, keys, result, DateTimeOffset.UtcNow);
            Post(() => PressEnded(press, result, folder, details));
        }
        catch (Exception e)
        {
            RememberedKeys.Session.Settle(RenderTabId, keys, null, e, DateTimeOffset.UtcNow);
            Post(() => RenderPressFailed(press, sent, remove, e));
        }
    }

    void RenderPressFailed(object press, SentPress sent, CancellationTokenSource remove, Exception e)
    {
        // A cancellation counts as a removal only when the remove source was cancelled. Any other
        // cancellation goes down the error path.
        if (e is OperationCanceledException && remove.IsCancellationRequested)
        {
            Ended(press, "Removed before it started. Nothing was charged.", false, null, null);
            return;
        }
        // The price change may come directly or wrapped once. Its per-render value becomes
        // _priceOverride and is also passed to the retry.
        var priced = e as PriceChangedException ?? e.InnerException as PriceChangedException;
        if (priced != null)
            _priceOverride = priced.PerRender;
        var problem = PanelProblems.Of(e, true);
        // Decides whether a retry reuses the sent keys or draws fresh ones from the session.
        bool same = PanelProblems.RetrySendsSameKeys(e, sent.Keys);
        // A retry action exists only when the problem allows one. Otherwise Ended gets null.
        Action? retry = problem.Retry ? () =>
        {
            SentPress again;
            if (!same)
                again = sent with { Keys = RememberedKeys.Session.Fresh() };
            else
                again = sent;
            SendAgain(again, priced?.PerRender);
        } : null;
        Ended(press, problem.Text, true, retry, null);
    }

    // Fetches a video's poster and shows the render again if it is still the one on screen.
    async Task PosterThenShowAsync(string id, HistoryItem item, CancellationToken ct)
    {
        // A null result means there is no poster, so nothing is redrawn.
        if (await VideoPosters.TryEnsureAsync(Services.Api, Services.Cache, id, ct).ConfigureAwait(false) == null)
            return;
        Post(() => ShowLatestIfShown(id, item));
    }

    // Downloads a result into the cache and shows it again if it is still the one on screen.
    async Task DownloadThenShowAsync(string id, string url, HistoryItem item, CancellationToken ct)
    {
        await Services.Cache.EnsureAsync(id, url, Services.Api.DownloadAsync, ct).ConfigureAwait(false);
        Post(() => ShowLatestIfShown(id, item));
    }

    void ShowLatestIfShown(string id, HistoryItem item)
    {
        // Redraws only if the user is still looking at this render. It prefers the current history
        // entry and falls back to the item that was passed in.
        if (_shown?.RenderId == id)
            ShowLatest(Services.History.Find(id) ?? item);
    }

    void DownloadFailed(string id, Exception e)
    {
        // Errors for a render that is no longer shown are dropped silently.
        if (_shown?.RenderId == id)
            Say(PanelProblems.Of(e, false).Text);
    }

    // A sign-in that was replaced by a newer one reports nothing.
    void SignInSucceeded(CancellationTokenSource cts)
    {
        // Compares by reference, so a callback from an earlier attempt does nothing.
        if (_signInCts != cts)
            return;
        SignInEnded(null);
        Services.NotifySessionChanged();
    }

    void SignInFailed(CancellationTokenSource cts, Exception e)
    {
        if (_signInCts != cts)
            return;
        // A cancelled sign-in ends without an error message.
        SignInEnded(e is OperationCanceledException ? null : e.Message);
    }
}
