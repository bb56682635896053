// Stands in for the hosted render service, so the plug-ins' own code can run on this machine: OAuth sign-in
// (authorize with PKCE, token), the MCP tools over one POST each, upload PUTs, media GETs and download links.
// Serves https on loopback only, with the certificate start.sh makes. Not the service: its books are in memory
// and its pictures are the sources changed as each request says.
//
//   dotnet RenderService.dll --state DIR [--port N] [--parent PID]
//   (start.sh does this; DIR holds cert.pem and key.pem and gets "address")
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using RenderService;

// Reads the --state, --port and --parent arguments, then binds Kestrel to loopback over HTTPS and
// maps the sign-in, MCP, upload, media and download routes. All routes share one Books and one
// Tools, guarded by Books.Gate. After start-up it writes the bound address into the state folder;
// port 0 leaves the choice of port to the system. A nonzero --parent stops the server once that
// process has exited.
var state = args.SkipWhile(a => a != "--state").Skip(1).FirstOrDefault() ?? Directory.GetCurrentDirectory();
var port = int.TryParse(args.SkipWhile(a => a != "--port").Skip(1).FirstOrDefault(), out var p) ? p : 0;
var parent = int.TryParse(args.SkipWhile(a => a != "--parent").Skip(1).FirstOrDefault(), out var pp) ? pp : 0;
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(state, "cert.pem"), Path.Combine(state, "key.pem"));

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Limits.MaxRequestBodySize = Program.MaxUpload + 1024;
    k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate));
});
var app = builder.Build();
var books = new Books();
var tools = new Tools(books);

string Site(HttpContext c) => $"https://{c.Request.Host}";
string Escape(string? s) => Uri.EscapeDataString(s ?? "");

// ---- OAuth -----------------------------------------------------------------

app.MapGet("/api/auth/oauth2/authorize", (HttpContext c) =>
{
    var q = c.Request.Query;
    string? redirect = q["redirect_uri"], state = q["state"];
    // Only a loopback callback on any port is taken (RFC 8252 7.3); anything else gets no redirect at all.
    if (!Uri.TryCreate(redirect, UriKind.Absolute, out var back) || back.Scheme != "http"
        || back.Host is not ("127.0.0.1" or "localhost" or "[::1]") || back.AbsolutePath != "/callback")
        return Results.BadRequest("redirect_uri must be http://127.0.0.1:<port>/callback.");
    if (q["client_id"] != Books.ClientId) return Results.BadRequest("Unknown client_id.");
    IResult Refuse(string error) => Results.Redirect($"{redirect}?error={error}&state={Escape(state)}");
    if (q["response_type"] != "code") return Refuse("unsupported_response_type");
    if (q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"])) return Refuse("invalid_request");
    if (q["resource"] != Site(c) + "/mcp") return Refuse("invalid_target");
    var scope = q["scope"].ToString();
    if (scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(s => !Books.Scopes.Contains(s))) return Refuse("invalid_scope");
    // The stand-in's one user is always signed in and always allows.
    var code = Books.Secret();
    lock (books.Gate)
        books.Codes[code] = new Grant(Books.ClientId, redirect!, q["code_challenge"]!, q["resource"]!, scope, DateTimeOffset.UtcNow.AddMinutes(2));
    return Results.Redirect($"{redirect}?code={code}&state={Escape(state)}&iss={Escape(Site(c))}");
});

app.MapPost("/api/auth/oauth2/token", async (HttpContext c) =>
{
    c.Response.Headers.CacheControl = "no-store";
    if (!c.Request.HasFormContentType) return Results.BadRequest(new { error = "invalid_request" });
    var f = await c.Request.ReadFormAsync();
    IResult Error(string error, string why, int status = 400) => Results.Json(new { error, error_description = why }, statusCode: status);
    if (f["resource"].Count > 0 && f["resource"] != Site(c) + "/mcp") return Error("invalid_target", "Tokens are only for this server's /mcp.");
    switch (f["grant_type"].ToString())
    {
        case "authorization_code":
        {
            Grant? grant;
            lock (books.Gate)
                if (books.Codes.Remove(f["code"].ToString(), out grant) && grant.Expires < DateTimeOffset.UtcNow) grant = null;
            if (grant is null) return Error("invalid_grant", "The code is unknown, used or expired.");
            if (f["client_id"] != grant.ClientId) return Error("invalid_grant", "The code was given to another client.");
            if (f["redirect_uri"] != grant.Redirect) return Error("invalid_grant", "redirect_uri differs from the authorize request.");
            if (Books.S256(f["code_verifier"].ToString()) != grant.Challenge) return Error("invalid_grant", "code_verifier does not match the challenge.");
            return Results.Json(books.Issue(grant.ClientId, grant.Scope));
        }
        case "refresh_token":
        {
            string? client;
            // A refresh token is used once: the answer carries the next one.
            lock (books.Gate) books.RefreshTokens.Remove(f["refresh_token"].ToString(), out client);
            if (client is null) return Error("invalid_grant", "The refresh token is unknown, used or revoked.");
            if (f["client_id"] != client) return Error("invalid_client", "The refresh token belongs to another client.");
            return Results.Json(books.Issue(client, string.Join(' ', Books.Scopes)));
        }
        default:
            return Error("unsupported_grant_type", "Use authorization_code or refresh_token.");
    }
});

// ---- MCP ---------------------------------------------------------------------

app.MapPost("/mcp", async (HttpContext c) =>
{
    if (!books.Signed(c.Request.Headers.Authorization))
    {
        // RFC 9728 has this URL serve the resource's metadata, but no route here answers
        // /.well-known paths, so a client of this server must already know the authorize and token
        // endpoints.
        c.Response.Headers.WWWAuthenticate = $"Bearer resource_metadata=\"{Site(c)}/.well-known/oauth-protected-resource\"";
        return Results.Json(new { error = "invalid_token" }, statusCode: 401);
    }
    JsonObject request;
    try
    {
        request = JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()) as JsonObject
                  ?? throw new JsonException("not an object");
    }
    catch (JsonException)
    {
        return Results.Json(Rpc(null, error: new JsonObject { ["code"] = -32700, ["message"] = "Parse error" }));
    }
    var id = request["id"]?.DeepClone();
    var method = (string?)request["method"];
    // A notification is taken and not answered.
    if (id is null) return Results.Accepted();
    switch (method)
    {
        case "initialize":
            return Results.Json(Rpc(id, new JsonObject
            {
                ["protocolVersion"] = "2025-06-18", ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                ["serverInfo"] = new JsonObject { ["name"] = "render-service-stand-in", ["version"] = "1.0.0" },
            }));
        case "tools/list":
            return Results.Json(Rpc(id, new JsonObject
            {
                ["tools"] = new JsonArray(Tools.Names.Select(n => (JsonNode)new JsonObject
                {
                    ["name"] = n, ["inputSchema"] = new JsonObject { ["type"] = "object" },
                }).ToArray()),
            }));
        case "tools/call":
            var name = (string?)request["params"]?["name"] ?? "";
            var arguments = request["params"]?["arguments"] as JsonObject ?? new JsonObject();
            try
            {
                var result = await tools.CallAsync(name, arguments, Site(c), c.RequestAborted);
                return Results.Json(Rpc(id, new JsonObject
                {
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = result.ToJsonString() }),
                    ["structuredContent"] = result, ["isError"] = false,
                }));
            }
            catch (ToolError e)
            {
                var error = new JsonObject { ["code"] = e.Code, ["message"] = e.Message };
                if (e.Credits is { } credits) error["credits"] = credits;
                return Results.Json(Rpc(id, new JsonObject
                {
                    ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = e.Message }),
                    ["structuredContent"] = new JsonObject { ["error"] = error }, ["isError"] = true,
                }));
            }
            catch (UnknownTool e)
            {
                return Results.Json(Rpc(id, error: new JsonObject { ["code"] = -32602, ["message"] = e.Message }));
            }
            catch (Exception e) when (e is InvalidOperationException or FormatException or JsonException)
            {
                // An argument of the wrong JSON type.
                return Results.Json(Rpc(id, error: new JsonObject { ["code"] = -32602, ["message"] = "Invalid arguments: " + e.Message }));
            }
        default:
            return Results.Json(Rpc(id, error: new JsonObject { ["code"] = -32601, ["message"] = $"Method not found: {method}" }));
    }
});

static JsonObject Rpc(JsonNode? id, JsonObject? result = null, JsonObject? error = null)
{
    var o = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id };
    if (error is null) o["result"] = result;
    else o["error"] = error;
    return o;
}

// ---- uploads, media, downloads and pages --------------------------------------

app.MapPut("/upload/{ticket}", async (HttpContext c, string ticket) =>
{
    Ticket? t;
    lock (books.Gate)
    {
        if (books.Tickets.Remove(ticket, out t) && t.Expires < DateTimeOffset.UtcNow) t = null;
        books.UploadTimes.RemoveAll(x => x < DateTimeOffset.UtcNow.AddHours(-1));
        if (t is not null && books.UploadTimes.Count >= 100) return Results.Text("Too many uploads this hour.", statusCode: 429);
    }
    if (t is null) return Results.Text("This upload link has run out.", statusCode: 410);
    using var body = new MemoryStream();
    try { await c.Request.Body.CopyToAsync(body); }
    catch (BadHttpRequestException) { return Results.Text("Larger than 15 MB.", statusCode: 413); }
    if (body.Length > Program.MaxUpload) return Results.Text("Larger than 15 MB.", statusCode: 413);
    var bytes = body.ToArray();
    try { SixLabors.ImageSharp.Image.Identify(bytes); }
    catch (Exception) { return Results.Text("That is not a PNG, JPEG or WebP image.", statusCode: 415); }
    var id = Guid.NewGuid().ToString();
    var name = books.Keep(bytes, "png");
    lock (books.Gate)
    {
        books.UploadTimes.Add(DateTimeOffset.UtcNow);
        books.Uploads[id] = new Upload(id, bytes, t.ProjectId, c.Request.Headers["X-Prilalor-Upload-Origin"], name, DateTimeOffset.UtcNow);
    }
    return Results.Json(new { source_upload_id = id });
});

app.MapGet("/media/{name}", (string name) =>
{
    Media? m;
    lock (books.Gate) m = books.Files.GetValueOrDefault(name);
    return m is null ? Results.NotFound() : Results.Bytes(m.Bytes, m.Type);
});

app.MapGet("/dl/{token}", (string token) =>
{
    Link? link;
    List<Render> renders;
    lock (books.Gate)
    {
        link = books.Links.GetValueOrDefault(token);
        if (link is null || link.Expires < DateTimeOffset.UtcNow)
            return Results.Text("This link has expired. Ask your assistant for a new link.", statusCode: 404);
        renders = link.RenderIds.Select(id => books.Renders[id]).ToList();
    }
    (string Name, byte[] Bytes) File(Render r)
    {
        var original = books.Files[r.Work.Result.Image].Bytes;
        if (r.Media == "video") return ($"prilalor-{r.Id}.mp4", original);
        if (link.Format is null) return ($"prilalor-{r.Id}.png", original);
        using var image = Pictures.Load(original);
        return ($"prilalor-{r.Id}.{link.Format}", Pictures.Encode(image, link.Format));
    }
    switch (link.Kind)
    {
        case "dxf":
            using (var image = Pictures.Load(books.Files[renders[0].Work.Result.Image].Bytes))
                return Results.File(Files.Dxf(image), "image/vnd.dxf", $"prilalor-{renders[0].Id}.dxf");
        case "zip":
            return Results.File(Files.Zip(renders.Select(File)), "application/zip", $"prilalor-{renders.Count}-renders.zip");
        default:
            var (name, bytes) = File(renders[0]);
            return Results.File(bytes, name.EndsWith(".mp4") ? "video/mp4" : $"image/{link.Format ?? "png"}".Replace("jpg", "jpeg"), name);
    }
});

app.MapGet("/open/{kind}/{id}", (string kind, string id) =>
    Results.Content($"<!doctype html><title>prilalor stand-in</title><p>The {WebUtility.HtmlEncode(kind)} {WebUtility.HtmlEncode(id)} on the render service stand-in.</p>", "text/html"));

app.MapGet("/pricing", () => Results.Content("<!doctype html><title>Plans</title><p>Plans of the render service stand-in.</p>", "text/html"));

app.MapGet("/health", () => "ok");

// ---- test-only: the account's books, set by a test's own call (the plug-ins never call these) ----

app.MapGet("/admin/account", () => Results.Json(books.AdminView()));
app.MapPost("/admin/account", async (HttpContext c) =>
{
    books.SetFromAdmin(JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())!.AsObject());
    return Results.Json(books.AdminView());
});
app.MapPost("/admin/tokens/expire", () =>
{
    lock (books.Gate)
        foreach (var token in books.AccessTokens.Keys.ToList()) books.AccessTokens[token] = DateTimeOffset.UtcNow.AddSeconds(-1);
    return Results.Ok();
});
app.MapPost("/admin/tokens/revoke", () =>
{
    lock (books.Gate)
    {
        books.AccessTokens.Clear();
        books.RefreshTokens.Clear();
    }
    return Results.Ok();
});

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
var bound = new Uri(address).Port;
File.WriteAllText(Path.Combine(state, "address"), $"https://127.0.0.1:{bound}\n");
Console.WriteLine($"render service stand-in on https://127.0.0.1:{bound}");
// Started for a test run, it ends with that run.
if (parent > 0)
    _ = Task.Run(async () =>
    {
        while (Alive(parent)) await Task.Delay(1000);
        await app.StopAsync();
    });
await app.WaitForShutdownAsync();

static bool Alive(int pid)
{
    try { return !System.Diagnostics.Process.GetProcessById(pid).HasExited; }
    catch (ArgumentException) { return false; }
}

partial class Program
{
    public const int MaxUpload = 15 * 1024 * 1024;
}
