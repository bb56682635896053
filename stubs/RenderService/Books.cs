// Stands in for the hosted render service: the books it keeps - the one account, its sign-in grants and
// tokens, uploads, renders, batches, projects, workflows and the files it serves. In memory only: a
// restart opens them afresh.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace RenderService;

/// <summary>A refusal of a tool, sent back as isError with structuredContent.error.code (and credits).</summary>
sealed class ToolError(string message, string code, int? credits = null) : Exception(message)
{
    public string Code { get; } = code;
    public int? Credits { get; } = credits;
}

sealed class Account
{
    public string Name = "Stand-in Studio";
    public int Credits = 2000;
    public int DailyLimit = 200;
    public int UsedToday;
    public DateOnly Day = DateOnly.FromDateTime(DateTime.UtcNow);
    /// <summary>Unpaid unless a test's own call to /admin/account says otherwise.</summary>
    public bool PaidTools;
    public int ConcurrentLimit = 2;
    public string Plan => PaidTools ? "pro" : "free";

    /// <summary>Today's use starts again at midnight UTC.</summary>
    public void Roll()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (today != Day) (Day, UsedToday) = (today, 0);
    }
}

record Grant(string ClientId, string Redirect, string Challenge, string Resource, string Scope, DateTimeOffset Expires);

record Ticket(string? ProjectId, DateTimeOffset Expires);

record Upload(string Id, byte[] Bytes, string? ProjectId, string? Origin, string Image, DateTimeOffset Created);

/// <summary>A file the service serves without sign-in, under an unguessable name.</summary>
record Media(byte[] Bytes, string Type);

/// <summary>What a finished render left: its picture (or video) and its thumbnail, by media name.</summary>
record Made(string Image, string Thumb);

sealed class Render
{
    public required string Id;
    /// <summary>The start that made it: its idempotency key. A busy account counts starts, not renders.</summary>
    public required string Job;
    public required string Tool;
    public string Media = "image";
    public string Prompt = "";
    public string Expert = "exterior";
    public string? Engine;
    public string? ProjectId;
    public JsonObject Settings = new();
    public DateTimeOffset Created = DateTimeOffset.UtcNow;
    /// <summary>When it leaves the queue; a batch runs its items a few at a time.</summary>
    public DateTimeOffset Starts = DateTimeOffset.UtcNow;
    public int Credits;
    public Task<Made> Work = null!;
    public string? BatchId;
    public int Position;
    public bool Favorite;
    public JsonNode? Rating;
    public bool Published;

    public string State => !Work.IsCompleted ? (DateTimeOffset.UtcNow < Starts ? "queued" : "running")
        : Work.IsCompletedSuccessfully ? "succeeded" : "failed";

    public string? Error => Work.IsFaulted ? Work.Exception!.InnerException!.Message : null;
}

record Batch(string Id, string Job, List<Render> Items);

sealed class Project
{
    public required string Id;
    public required string Name;
    public DateTimeOffset Created = DateTimeOffset.UtcNow;
}

sealed class Workflow
{
    public required string Id;
    public required string Name;
    public string? Description;
    public string Kind = "render";
    public string Product = "render";
    public List<string> Tags = [];
    /// <summary>featured, verified, public or private.</summary>
    public string Visibility = "private";
    public bool Mine;
    public string? Cover;
    public string Prompt = "";
    public string Expert = "exterior";
    public string Engine = Books.DefaultEngine;
    public JsonObject Settings = new();
}

record Link(string[] RenderIds, string Kind, string? Format, DateTimeOffset Expires);

sealed class Books
{
    public const string ClientId = "https://render.example/grasshopper/oauth-client.json";
    public const string DefaultEngine = "v4.5-ultra";
    public static readonly string[] Scopes = ["offline_access", "renders:read", "renders:create", "projects:write", "library:write"];

    public readonly object Gate = new();
    public readonly Account Account = new();
    public double RenderSeconds = 1.0;
    public int TokenSeconds = 3600;

    /// <summary>The price list: a render costs its engine's credits; an edit and each post action a flat price.</summary>
    public readonly Dictionary<string, int> EngineCredits = new() { ["v4.5-ultra"] = 8, ["v4-fast"] = 4, ["v5-studio"] = 20 };
    public int EditCredits = 6;
    public readonly Dictionary<string, int> PostCredits = new()
    {
        ["upscale_image"] = 6, ["enhance_image"] = 8, ["remove_background"] = 3, ["extend_image"] = 8,
    };
    /// <summary>Video prices: (model, seconds or null) to credits. The cinematic v1.1 is its own row.</summary>
    public readonly Dictionary<(string Model, int? Seconds), int> VideoCredits = new()
    {
        [("v2.0-flash", 10)] = 40, [("v2.0-flash", 15)] = 60, [("v2.0", 10)] = 100, [("v2.0", 15)] = 150,
        [("v1.1", null)] = 30, [("v1.1-cinematic", null)] = 200,
    };

    public readonly Dictionary<string, Grant> Codes = new();
    public readonly Dictionary<string, DateTimeOffset> AccessTokens = new();
    public readonly Dictionary<string, string> RefreshTokens = new();
    public readonly Dictionary<string, Ticket> Tickets = new();
    public readonly List<DateTimeOffset> UploadTimes = new();
    public readonly Dictionary<string, Upload> Uploads = new();
    public readonly Dictionary<string, Render> Renders = new();
    public readonly Dictionary<string, Batch> Batches = new();
    public readonly Dictionary<string, Project> Projects = new();
    public readonly List<DateTimeOffset> ProjectsMade = new();
    public readonly Dictionary<string, Workflow> Workflows = new();
    /// <summary>What each idempotency key was answered with, so a key sent again starts and charges nothing new.</summary>
    public readonly Dictionary<string, JsonObject> Answers = new();
    public readonly Dictionary<string, Media> Files = new();
    public readonly Dictionary<string, Link> Links = new();
    /// <summary>Render ids go on from the start time, so no id of an earlier start comes again (clients keep results by id).</summary>
    private long _lastRender = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public string NextRenderId() => (++_lastRender).ToString();

    public static string Secret(int bytes = 32) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    public static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static string S256(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>Keeps a file and returns its media name (an unguessable key and the extension).</summary>
    public string Keep(byte[] bytes, string ext)
    {
        var name = Secret(18) + "." + ext;
        lock (Gate) Files[name] = new Media(bytes, ext switch
        {
            "png" => "image/png", "jpg" => "image/jpeg", "webp" => "image/webp", "mp4" => "video/mp4",
            _ => "application/octet-stream",
        });
        return name;
    }

    /// <summary>A new pair of tokens; the refresh token rotates on every use.</summary>
    public JsonObject Issue(string clientId, string scope)
    {
        var access = Secret();
        var refresh = Secret();
        lock (Gate)
        {
            AccessTokens[access] = DateTimeOffset.UtcNow.AddSeconds(TokenSeconds);
            RefreshTokens[refresh] = clientId;
        }
        return new JsonObject
        {
            ["access_token"] = access, ["token_type"] = "Bearer", ["expires_in"] = TokenSeconds,
            ["refresh_token"] = refresh, ["scope"] = scope,
        };
    }

    public bool Signed(string? authorization)
    {
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        lock (Gate)
            return AccessTokens.TryGetValue(authorization[7..].Trim(), out var expires) && expires > DateTimeOffset.UtcNow;
    }

    /// <summary>Starts that still have a render unfinished: what the account's concurrency limit counts.</summary>
    public int RunningJobs() => Renders.Values.Where(r => !r.Work.IsCompleted).Select(r => r.Job).Distinct().Count();

    public void SetFromAdmin(JsonObject o)
    {
        lock (Gate)
        {
            if (o["paid_tools_available"] is { } paid) Account.PaidTools = paid.GetValue<bool>();
            if (o["credits"] is { } credits) Account.Credits = credits.GetValue<int>();
            if (o["daily_limit"] is { } daily) Account.DailyLimit = daily.GetValue<int>();
            if (o["used_today"] is { } used) Account.UsedToday = used.GetValue<int>();
            if (o["concurrent_limit"] is { } limit) Account.ConcurrentLimit = limit.GetValue<int>();
            if (o["render_seconds"] is { } seconds) RenderSeconds = seconds.GetValue<double>();
            if (o["token_seconds"] is { } tokens) TokenSeconds = tokens.GetValue<int>();
            if (o["edit_credits"] is { } edit) EditCredits = edit.GetValue<int>();
            if (o["engine_credits"] is JsonObject engines)
                foreach (var (id, n) in engines) EngineCredits[id] = n!.GetValue<int>();
            if (o["post_credits"] is JsonObject posts)
                foreach (var (tool, n) in posts) PostCredits[tool] = n!.GetValue<int>();
        }
    }

    public JsonObject AdminView()
    {
        lock (Gate)
            return new JsonObject
            {
                ["paid_tools_available"] = Account.PaidTools, ["credits"] = Account.Credits,
                ["daily_limit"] = Account.DailyLimit, ["used_today"] = Account.UsedToday,
                ["concurrent_limit"] = Account.ConcurrentLimit, ["render_seconds"] = RenderSeconds,
                ["token_seconds"] = TokenSeconds, ["running"] = RunningJobs(),
                ["renders"] = Renders.Count, ["uploads"] = Uploads.Count,
            };
    }
}
