using Eto.Forms;
using Prilalor.Core;
using Prilalor.Core.Auth;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using static Prilalor.Core.Services;
using Rhino.UI;

namespace Prilalor.RhinoPlugin;

public sealed partial class PrilalorPanel : Panel, IPanel, ILargeViewerHost
{
    async Task SignInAsync(CancellationTokenSource cts)
    {
        try
        {
            await Services.Auth.SignInAsync(cts.Token).ConfigureAwait(false);
            Post(ShowSession);
        }
        catch (Exception e) { Post(() => _welcomeNote.Text = PanelProblems.Of(e).Text); }
    }

    async Task LoadHistoryAsync(CancellationToken ct, int load)
    {
        // Each load takes a new generation number (given by LoadHistory); posted UI work checks it
        // so only the latest load touches the panel.
        Post(() => _historyStatus.Text = "Loading your renders…");
        try
        {
            var recent = await Api.ListRendersAsync(PrilalorApi.MaxListed, ct).ConfigureAwait(false);
            // History is replaced off the UI thread, before the posted update reads it, and only by
            // the latest load: an older list that comes back last is dropped.
            if (load != _historyLoad) return;
            History.Replace(recent);
            Post(() =>
            {
                // A newer load (refresh, job finish) owns the panel now — stale teardown must not strip its shelf.
                if (load != _historyLoad) return;
                _historyKnown = true;
                _historyStatus.Text = "";
                _historyProblem.Say(null, false);
                ShowHistory();
                ShowSession();
            });
            // Previews load only after the list is shown, so a slow download never holds the list
            // back.
            await LoadThumbsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            Post(() =>
            {
                if (load != _historyLoad) return;
                _historyStatus.Text = "";
                var problem = PanelProblems.Of(e);
                _historyProblem.Say($"Your renders did not load. {problem.Text}", problem.Retry);
            });
        }
    }

    // Previews, most recent first, while the shelf stays live: a dead host means no shelf, not a crashed panel.
    async Task LoadThumbsAsync(CancellationToken ct)
    {
        foreach (var item in History.Items)
        {
            var url = item.ThumbnailUrl;
            // Items without a preview address, or already cached, are skipped, so a repeat load
            // downloads nothing twice.
            if (url is null || Cache.FindThumb(item.RenderId) is not null) continue;
            try { await Cache.EnsureThumbAsync(item.RenderId, url, Api.DownloadAsync, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { continue; }
            Post(() =>
            {
                // The tile is refilled after each preview, so images appear one by one as they
                // arrive.
                ShowThumbIfSeen(item);
            });
        }
    }
}
