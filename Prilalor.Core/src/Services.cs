namespace Prilalor.Core;

using System;
using System.Net.Http;
using Prilalor.Core.Auth;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

// The services one session shares: one HTTP client, sign-in, the prilalor API, the render
// queue, the result cache (capped on bytes) and the render history (20 entries).
internal static class Services
{
    static readonly Lazy<HttpClient> LazyHttp = new(() =>
    {
        // One shared client for the session; its 120-second timeout applies to every request made
        // through it.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("prilalor-grasshopper/" + Version);
        return client;
    });

    public static HttpClient Http => LazyHttp.Value;
    public static readonly TokenStore Store = new(null);
    public static OAuthClient Auth { get; } = new(Http, Store);
    public static PrilalorApi Api { get; } = new(new McpClient(Http, Auth), Http);
    public static RenderQueue Queue { get; } = new(2);
    /// <summary>
    /// The cap is 2147483648 bytes, that is 2 GiB.
    /// </summary>
    public static ResultCache Cache { get; } = new(null, 2147483648L);
    public static RenderEvents Events { get; } = new();
    public static RenderHistory History { get; } = new(20);

    // What this session has rendered, apart from the account history above.
    public static SessionRenders Session { get; } = new();

    /// <summary>
    /// Three parts of the assembly version, e.g. 1.4.2; "0.1.0" when the assembly has none.
    /// </summary>
    public static string Version
        => typeof(Services).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    // Signals that the account changed: catalog and session caches are per account.
    public static event EventHandler? SessionChanged;

    public static void NotifySessionChanged()
    {
        // Caches are cleared before subscribers hear of the change, so a handler never reads the
        // previous account's catalog.
        Api.ForgetCatalogs();
        Session.Clear();
        RememberedKeys.SignedOut();
        SessionChanged?.Invoke(null, EventArgs.Empty);
    }

    static Services()
    {
        Events.Raised += (_, e) =>
        {
            // Only finished renders with an outcome go into history, the session and the report;
            // other events are ignored.
            if (e.Kind != RenderEventKind.Finished || e.Outcome is not { } outcome) return;
            History.Add(e, null);
            // Kept under this session by its render id.
            Session.Add(outcome.RenderId);
            // Report the finished render now.
            RememberedKeys.Report([new PendingWork(PendingWork.RenderKind, outcome.RenderId, 1)]);
        };
    }
}
