using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Prilalor.Core.Catalog;
using Prilalor.Core.Regions;

namespace Prilalor.Core.Mcp;

/// <summary>
/// The handful of prilalor operations the panel drives. Each call is asynchronous and cancellable.
///
/// prilalor's tools and the field names it sends back are not under our control, so every
/// field is looked for and skipped gracefully when it is not there - a new field must never
/// break a working call.
/// </summary>
internal sealed class PrilalorApi
{
    /// <summary>
    /// How long a catalog stays good. It changes when prilalor changes its settings, not minute
    /// to minute - so the panel pays for it once and then reads it free. Long enough to stay
    /// out of the way, short enough that a change reaches a Rhino left open all day.
    /// </summary>
    public static readonly TimeSpan CatalogLifetime = TimeSpan.FromMinutes(10);

    private readonly McpClient _mcp;
    private readonly HttpClient _http;

    // Cached reads: the render catalog, the paid-tools verdict and the video prices.
    private readonly CatalogCache<RenderCatalog> _catalogs = new(CatalogLifetime);
    private readonly CatalogCache<PaidTools> _paidTools = new(TimeSpan.FromMinutes(1));
    private readonly CatalogCache<VideoPriceTable> _videoPrices = new(CatalogLifetime);

    public PrilalorApi(McpClient mcp, HttpClient http)
    {
        _mcp = mcp;
        _http = http;
    }

    /// <summary>
    /// What a panel can set, and every engine's price for it - from ONE round trip,
    /// served from cache while the catalog is fresh.
    /// </summary>
    public Task<RenderCatalog> RenderOptionsAsync(string? expert, string? engine, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var mode = string.IsNullOrWhiteSpace(expert) ? "exterior" : expert.Trim().ToLowerInvariant();
        var key = CatalogKey(mode, engine);
        // A blank expert reads as "exterior", the same default CachedCatalog uses, so both always
        // hit one cache key.
        return _catalogs.GetAsync(key, () => FetchCatalogAsync(mode, engine));
    }

    /// <summary>
    /// A catalog already known, without asking - so the panel can draw its dials at once.
    /// Null when there is not one.
    /// </summary>
    public RenderCatalog? CachedCatalog(string? expert, string? engine)
    {
        var mode = string.IsNullOrWhiteSpace(expert) ? "exterior" : expert.Trim().ToLowerInvariant();
        return _catalogs.Peek(CatalogKey(mode, engine));
    }

    /// <summary>
    /// Forgets the cached catalogs and the paid-tools verdict, so that the next read asks
    /// prilalor again.
    /// </summary>
    public void ForgetCatalogs()
    {
        _catalogs.Clear();
        _paidTools.Clear();
    }

    /// <summary>The cache key of a catalog: the expert and the engine's key.</summary>
    internal static string CatalogKey(string expert, string? engine)
        => expert + "|" + Prilalor.Core.Catalog.RenderCatalog.EngineKey(engine);

    private async Task<RenderCatalog> FetchCatalogAsync(string expert, string? engine)
    {
        var args = new Dictionary<string, object?> { ["expert"] = expert };
        if (!string.IsNullOrWhiteSpace(engine))
            args["engine"] = engine.Trim();

        // The fetch ignores the caller's token on purpose: the result is shared through the cache,
        // so one caller cancelling must not fail the read for every other caller waiting on the
        // same key.
        return ParseCatalog(await _mcp.CallToolAsync("get_render_options", args, CancellationToken.None));
    }

    // Lenient: a setting prilalor adds, renames or omits is skipped, never fatal. Only the
    // engine id and the render price are required.
    internal static RenderCatalog ParseCatalog(JsonElement o)
    {
        var engineId = o.TryGetProperty("engine", out var e) ? Str(e, "id") : null;
        var engineName = o.TryGetProperty("engine", out var e2) ? Str(e2, "name") : null;
        // A price that is present but not a whole number that fits in an int reads as null here,
        // and so fails the call like a missing one.
        var price = o.TryGetProperty("price", out var p) ? Int(p, "render") : null;
        if (price is null || engineId is null)
            throw new PrilalorException("prilalor did not say what this engine offers. Try again.", "BAD_RESPONSE");

        var settings = new List<CatalogSetting>();
        if (o.TryGetProperty("settings", out var ss) && ss.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in ss.EnumerateArray())
            {
                var name = Str(s, "name");
                // A setting without a name cannot be sent back under its key, so it is dropped
                // rather than shown.
                if (name is null || name.Length == 0) continue;

                var values = new List<SettingValue>();
                if (s.TryGetProperty("values", out var vs) && vs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var v in vs.EnumerateArray())
                    {
                        var value = Str(v, "value");
                        if (value is not null)
                            values.Add(new SettingValue(value, Str(v, "label") ?? value));
                    }
                }
                if (values.Count == 0) continue; // a setting with nothing to choose from is of no use

                settings.Add(new CatalogSetting(
                    name,
                    Str(s, "label") ?? name,
                    Str(s, "control") ?? "pills",
                    Str(s, "group"),
                    values,
                    Str(s, "default"),
                    Str(s, "shown_when")));
            }
        }

        var engines = ParseEngines(o);
        var maxReferences = o.TryGetProperty("references", out var refs)
            ? Int(refs, "max") ?? 0 : 0;

        return new RenderCatalog(
            engineId,
            engineName ?? engineId,
            Str(o, "expert") ?? "exterior",
            price.Value,
            settings,
            engines,
            maxReferences,
            o.GetRawText());
    }

    /// <summary>
    /// The engines this account may use - every one of them, at its price.
    /// </summary>
    /// <remarks>
    /// Lenient and quiet: an entry without an id is skipped, and an offer that lists no
    /// engines gives an empty list.
    /// </remarks>
    internal static IReadOnlyList<CatalogEngine> ParseEngines(JsonElement o)
    {
        var list = new List<CatalogEngine>();

        if (!o.TryGetProperty("engines", out var engines) || engines.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var e in engines.EnumerateArray())
        {
            var id = Str(e, "id");
            if (id is null || id.Length == 0) continue;

            // Only a literal JSON true marks the default; a string "true" or a number does not.
            var isDefault = e.TryGetProperty("default", out var d)
                && d.ValueKind == JsonValueKind.True;

            // The opposite default: an engine is available unless the field says false, so a
            // missing or malformed flag never hides an engine.
            var available = !e.TryGetProperty("available", out var a)
                || a.ValueKind != JsonValueKind.False;

            list.Add(new CatalogEngine(
                id,
                Str(e, "name") ?? id,
                Int(e, "credits") ?? 0,
                isDefault,
                available,
                Int(e, "max_references") ?? 0));
        }

        return list;
    }

    /// <summary>
    /// A catalog saved earlier as JSON, read back as <see cref="RenderOptionsAsync"/> would
    /// have answered it - or null when it cannot be read back.
    /// </summary>
    internal static RenderCatalog? CatalogFromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root is cloned before the document is disposed by the using block; the catalog
            // keeps its raw JSON text, but the clone keeps any element read during parsing valid
            // past the dispose.
            return ParseCatalog(doc.RootElement.Clone());
        }
        catch (Exception e) when (e is JsonException or PrilalorException or InvalidOperationException)
        {
            // Only the expected parse failures are swallowed; anything else still propagates, so a
            // real fault is not hidden as a missing catalog.
            return null; // a file prilalor never wrote is of no use to any panel
        }
    }

    /// <summary>
    /// Reads an image and writes the prompt that would make something like it: the panel's
    /// <b>Image</b> button. <paramref name="expert"/> is the tool the user has open.
    /// </summary>
    public async Task<string> DescribeImageAsync(DescribeSource source, string? expert, CancellationToken ct)
    {
        var args = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(source.UploadId)) args["source_upload_id"] = source.UploadId;
        else if (!string.IsNullOrWhiteSpace(source.RenderId)) args["source_render_id"] = source.RenderId;
        else if (!string.IsNullOrWhiteSpace(source.ImageUrl)) args["image_url"] = source.ImageUrl;
        else throw new PrilalorException("Give an image to describe.", "VALIDATION_FAILED");

        if (!string.IsNullOrWhiteSpace(expert)) args["expert"] = expert;

        var o = await _mcp.CallToolAsync("describe_image", args, ct);
        return Str(o, "prompt")
               ?? throw new PrilalorException("prilalor did not write a prompt. Try again.", "BAD_RESPONSE");
    }

    /// <summary>
    /// Writes the prose a text box wants - the concept a designer hands over as keywords.
    /// </summary>
    /// <param name="keywords">The brief, however rough - clipped to prilalor's 600 first.</param>
    /// <param name="length">An approximate word count, taken to the nearest length prilalor accepts.</param>
    public async Task<string> WriteConceptAsync(string keywords, string? designer, int length, CancellationToken ct)
    {
        var args = new Dictionary<string, object?>
        {
            ["keywords"] = ClampKeywords(keywords),
            ["length"] = ConceptLength(length),
        };
        if (!string.IsNullOrWhiteSpace(designer)) args["designer"] = designer;

        var o = await _mcp.CallToolAsync("write_concept", args, ct);
        return Str(o, "concept") ?? throw new PrilalorException("prilalor did not write a concept. Try again.", "BAD_RESPONSE");
    }

    /// <summary>
    /// The length prilalor accepts that is nearest the one a panel offers - it only takes
    /// three.
    /// </summary>
    internal static int ConceptLength(int words)
    {
        var nearest = ConceptLengths[0];
        foreach (var l in ConceptLengths)
            if (Math.Abs(l - words) < Math.Abs(nearest - words)) nearest = l;
        return nearest;
    }

    /// <summary>
    /// prilalor accepts at most 600 and refuses more outright - so a longer brief is shortened
    /// here rather than coming back as an error the user cannot act on.
    /// </summary>
    internal static string ClampKeywords(string? keywords)
    {
        var t = (keywords ?? "").Trim();
        // Trimmed before clipping, so leading spaces never use up the 600. A null brief becomes an
        // empty string, not an error.
        return t.Length <= KeywordsMax ? t : t[..KeywordsMax];
    }

    /// <summary>
    /// The designer prilalor writes a brief's prose as, for each tool.
    /// </summary>
    internal static string DesignerFor(string mode) => mode?.Trim().ToLowerInvariant() switch
    {
        "interior" => "interior designer",
        "landscape" => "landscape architect",
        _ => "architect",
    };

    public const int KeywordsMax = 600;
    public static readonly int[] ConceptLengths = [100, 150, 250];

    /// <summary>What a render costs with the chosen engine, before anyone has pressed Run.</summary>
    public async Task<Price> PriceAsync(string? expert, string? engine, CancellationToken ct)
    {
        var options = await RenderOptionsAsync(expert, engine, ct);
        // A catalog that names no engine shows the engine asked for, and "prilalor" when none was
        // asked for.
        var name = string.IsNullOrEmpty(options.EngineName)
            ? engine ?? "prilalor"
            : options.EngineName;
        return new Price(name, options.Price);
    }

    /// <summary>Gets an upload link, PUTs the view to it, and returns the id prilalor knows it by.</summary>
    public async Task<string> UploadAsync(byte[] image, CancellationToken ct, bool capture = false)
    {
        var grant = await _mcp.CallToolAsync("request_image_upload", new Dictionary<string, object?>(), ct);
        var url = Str(grant, "upload_url") ?? throw new PrilalorException("prilalor did not give an upload link. Try again.", "BAD_RESPONSE");

        using var content = new ByteArrayContent(image);
        content.Headers.ContentType = new MediaTypeHeaderValue("image/png");

        using var put = new HttpRequestMessage(HttpMethod.Put, url) { Content = content };

        // A view captured in Rhino is marked as such.
        if (capture) put.Headers.TryAddWithoutValidation(OriginHeader, CaptureOrigin);

        using var res = await _http.SendAsync(put, ct);

        // The body is read before the status check, but only parsed after it, so an error page is
        // never handed to the JSON parser.
        var body = await res.Content.ReadAsStringAsync();

        if (!res.IsSuccessStatusCode)
            throw new PrilalorException(UploadError((int)res.StatusCode), $"UPLOAD_FAILED");

        // A success body that is not JSON throws JsonException here, not an PrilalorException.
        using var doc = JsonDocument.Parse(body);
        var id = Str(doc.RootElement, "source_upload_id");
        if (id is null)
            throw new PrilalorException("prilalor did not accept the view. Try again.", "UPLOAD_FAILED");

        return id;
    }

    /// <summary>Starts a render and returns its id. <paramref name="idempotencyKey"/> makes the call retry safe.</summary>
    public async Task<string> CreateRenderAsync(RenderRequest r, Guid idempotencyKey, CancellationToken ct)
    {
        var args = new Dictionary<string, object?>
        {
            ["prompt"] = r.Prompt,
            ["source_upload_id"] = r.SourceUploadId,
            ["confirm_credits"] = r.ConfirmCredits,
            ["idempotency_key"] = idempotencyKey.ToString(),
        };
        if (!string.IsNullOrWhiteSpace(r.Expert)) args["expert"] = r.Expert;
        if (!string.IsNullOrWhiteSpace(r.Engine)) args["engine"] = r.Engine;
        if (!string.IsNullOrWhiteSpace(r.AspectRatio)) args["aspect_ratio"] = r.AspectRatio;
        if (r.Seed is { } seed) args["seed"] = seed;

        // The id is the one field this call must return.
        return Raw(await _mcp.CallToolAsync("create_render", args, ct), "render_id")
               ?? throw new PrilalorException("prilalor did not start the render. Try again.", "BAD_RESPONSE");
    }

    /// <summary>
    /// Waits for a render to finish, then returns the URL of the finished image. A video
    /// is watched under the longer video deadline.
    /// </summary>
    public async Task<RenderResult> WaitAsync(string renderId, CancellationToken ct)
    {
        var since = DateTimeOffset.UtcNow;
        // The deadline is measured from the first poll, not from when the render was started.
        var deadline = since + RenderTimeout;

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            // Each poll asks prilalor to hold the call for up to 45 seconds, so the loop sleeps on
            // the server rather than spinning here.
            var args = new Dictionary<string, object?> { ["render_id"] = renderId, ["wait_seconds"] = 45 };
            // A dropped connection is retried, so that it does not orphan an already-queued render.
            var r = await Transient.ReadAsync(() => _mcp.CallToolAsync("get_render", args, ct), ct);

            // A video takes longer than a still.
            if (IsVideo(r)) deadline = since + VideoTimeout;

            switch (Str(r, "state"))
            {
                // A succeeded state without an image URL falls through to the default branch and
                // keeps polling until it arrives or the deadline passes.
                case "succeeded" when Str(r, "image_url") is { } url:
                    return new RenderResult(renderId, url, Str(r, "open_in_prilalor"), Int(r, "credits_charged") ?? 0);

                case "failed":
                    throw new PrilalorException(FailedText(Str(r, "error")), "RENDER_FAILED");

                default:
                    // Any state other than succeeded-with-image or failed, including a missing
                    // state, counts as still running.
                    if (DateTimeOffset.UtcNow > deadline)
                        throw new PrilalorException(
                            "The render is taking longer than usual. It will appear in your prilalor library.",
                            "TIMEOUT");
                    break;
            }
        }
    }

    /// <summary>A failed render's message. A reason without a full stop reads as an unfinished sentence.</summary>
    internal static string FailedText(string? reason)
    {
        var s = (reason ?? "").Trim();
        if (s.Length == 0)
            return "The render failed. Any credits it took are refunded.";

        // For example "out of memory" becomes "The render failed: out of memory. Any credits..."
        // while "Timed out!" keeps its own mark.
        var ending = s[^1] is '.' or '!' or '?' ? "" : ".";
        return $"The render failed: {s}{ending} Any credits it took are refunded.";
    }

    /// <summary>The user's renders from prilalor.</summary>
    /// <remarks>prilalor bounds <c>limit</c> at 20.</remarks>
    public async Task<IReadOnlyList<RenderSummary>> ListRendersAsync(int limit, CancellationToken ct)
    {
        var args = new Dictionary<string, object?> { ["limit"] = ClampLimit(limit) };
        return ParseRenders(await _mcp.CallToolAsync("list_renders", args, ct));
    }

    public const int MaxListed = 20;
    public const int MaxDownloadRenders = 50;
    public const string PlansUrl = "https://prilalor.ai/pricing";

    public static readonly TimeSpan RenderTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Bounds the limit to 1..20, so 0 or a negative asks for one render and 50 asks for 20.
    /// </summary>
    internal static int ClampLimit(int limit) => Math.Max(1, Math.Min(MaxListed, limit));

    internal static IReadOnlyList<RenderSummary> ParseRenders(JsonElement r)
    {
        var list = new List<RenderSummary>();
        if (r.ValueKind != JsonValueKind.Object
            || !r.TryGetProperty("renders", out var items)
            || items.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var it in items.EnumerateArray())
        {
            var id = Raw(it, "render_id");
            // A render without an id cannot be opened or downloaded later, so it is skipped.
            if (id is null || id.Length == 0) continue;

            list.Add(new RenderSummary(
                id, Str(it, "state"), Str(it, "prompt"), Str(it, "expert"),
                Str(it, "image_url"), Str(it, "thumbnail_url"),
                Time(Str(it, "created_at"))));
        }

        return list;
    }

    /// <summary>The render's page on prilalor, without waiting for it.</summary>
    public async Task<string?> LinkAsync(string renderId, CancellationToken ct)
    {
        var args = new Dictionary<string, object?> { ["render_id"] = renderId, ["wait_seconds"] = 0 };
        return Str(await _mcp.CallToolAsync("get_render", args, ct), "open_in_prilalor");
    }

    private static DateTimeOffset? Time(string? iso)
        => DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    /// <summary>Downloads a finished render to <paramref name="path"/>.</summary>
    public async Task DownloadAsync(string url, string path, CancellationToken ct)
    {
        using var res = await _http.GetAsync(url, ct);
        if (!res.IsSuccessStatusCode)
            throw new PrilalorException(
                $"The finished render could not be downloaded ({(int)res.StatusCode}).", "DOWNLOAD_FAILED");

        // The whole image is held in memory before it is written, so a failed download never
        // leaves a partial file at the path.
        var bytes = await res.Content.ReadAsByteArrayAsync();
        // Throws when the path has no directory part, since GetDirectoryName then returns null or
        // empty.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
    }

    private static string UploadError(int status) => status switch
    {
        413 => "The captured view is larger than prilalor takes (15 MB). Lower the Width.",
        429 => "Too many uploads this hour. Wait a little and press Run again.",
        401 or 410 => "The upload link ran out. Press Run again.",
        _ => $"prilalor did not accept the view ({status}). Press Run again.",
    };

    internal static string? Str(JsonElement o, string key)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    internal static int? Int(JsonElement o, string key)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n)
            ? n
            : null;

    internal static string? Raw(JsonElement o, string key)
        => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(key, out var v) ? Text(v) : null;

    // prilalor's accepted formats, in the menu's order. "original" is the render as prilalor
    // holds it.
    public static readonly string[] DownloadFormats = ["original", "png", "jpg", "webp", "dxf"];

    /// <summary>The format a download takes, normalised - or null when prilalor does not offer it.</summary>
    public static string? NormalizeDownloadFormat(string? format)
    {
        // A leading dot and case are dropped, so ".PNG" gives "png"; empty means the original
        // file.
        var f = (format ?? "").Trim().TrimStart('.').ToLowerInvariant();
        if (f.Length == 0) return "original";
        // "jpeg" is an alias prilalor does not list, so it is folded into "jpg".
        if (f == "jpeg") f = "jpg";
        return DownloadFormats.Contains(f) ? f : null;
    }

    /// <summary>
    /// A download link for one or more renders, in the chosen format.
    /// </summary>
    public async Task<DownloadLink> DownloadLinkAsync(IReadOnlyList<string> renderIds, string format, CancellationToken ct)
    {
        var args = DownloadArgs(renderIds, format);
        return ParseDownloadLink(await _mcp.CallToolAsync("get_download_link", args, ct));
    }

    /// <summary>
    /// The arguments of the call - split out so that a test can refuse a bad shape
    /// before any transport is involved.
    /// </summary>
    internal static Dictionary<string, object?> DownloadArgs(
        IReadOnlyList<string> renderIds, string format)
    {
        // Both bounds fail alike: an empty list and one over 50 are refused before any call.
        if (renderIds.Count is > MaxDownloadRenders or 0)
            throw new ArgumentOutOfRangeException(nameof(renderIds),
                $"A link takes 1–{MaxDownloadRenders} renders.");

        // A DXF is one drawing.
        if (format == "dxf" && renderIds.Count != 1)
            throw new PrilalorException("A DXF is made from one render at a time.", "VALIDATION_FAILED");

        var args = new Dictionary<string, object?> { ["render_ids"] = renderIds.ToArray() };
        // The original is asked for by leaving the format out.
        if (format != "original") args["format"] = format;
        return args;
    }

    internal static DownloadLink ParseDownloadLink(JsonElement d)
    {
        var url = Str(d, "url");
        // Only an absolute https link is accepted; anything else is treated as no link.
        if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var u)
            || u.Scheme != Uri.UriSchemeHttps)
            throw new PrilalorException("prilalor did not send a download link. Press Download again.", "BAD_RESPONSE");

        DateTimeOffset? expires = DateTimeOffset.TryParse(Str(d, "expires_at"),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? at : null;

        // A link missing its details describes a single render in the original format.
        return new DownloadLink(url, Str(d, "kind") ?? "render", Int(d, "count") ?? 1,
            Str(d, "format") ?? "original", expires);
    }

    /// <summary>
    /// What an edit costs with the chosen engine, read from the catalog.
    /// </summary>
    public async Task<Price> EditPriceAsync(string? engine, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(
            (await RenderOptionsAsync(null, engine, ct)).Json);

        return ParseEditPrice(doc.RootElement, engine);
    }

    // When the catalog names no engine, the engine the user asked for is named instead.
    internal static Price ParseEditPrice(JsonElement o, string? engine)
    {
        var name = o.TryGetProperty("engine", out var e) ? Str(e, "name") : null;
        var price = o.TryGetProperty("price", out var p) ? Int(p, "edit") : null;

        if (price is null)
            throw new PrilalorException("prilalor did not say what an edit costs. Try again.", "BAD_RESPONSE");

        return new Price(name ?? engine ?? "prilalor", price.Value);
    }

    /// <summary>
    /// Edits the view - erases an area (<paramref name="erase"/>) or changes it as
    /// <paramref name="prompt"/> says - and returns the id.
    /// </summary>
    public async Task<string> EditAsync(
        CallSource source,
        string? prompt, bool erase,
        Region? region, string? engine,
        int confirmCredits, Guid idempotencyKey,
        CancellationToken ct)
    {
        var args = EditArgs(source, prompt, erase, region, engine, confirmCredits, idempotencyKey);

        // The one field the call must return.
        return Raw(await _mcp.CallToolAsync("edit_image", args, ct), "render_id")
               ?? throw new PrilalorException("prilalor did not start the edit. Try again.", "BAD_RESPONSE");
    }

    /// <summary>
    /// An erase carries a region and no prompt, because the user drew an AREA to remove
    /// and typed nothing. Any other edit needs a prompt.
    /// </summary>
    internal static Dictionary<string, object?> EditArgs(
        CallSource source,
        string? prompt, bool erase,
        Region? region, string? engine,
        int confirmCredits, Guid idempotencyKey)
    {
        var args = new Dictionary<string, object?>
        {
            ["confirm_credits"] = confirmCredits,
            ["idempotency_key"] = idempotencyKey.ToString(),
        };

        // A render id wins over an upload id, so exactly one source field is ever sent.
        if (source.RenderId is { } renderId) args["source_render_id"] = renderId;
        else args["source_upload_id"] = source.Id;

        if (erase)
        {
            args["erase"] = true;
            // The null check comes before the region is converted, so an erase never reaches
            // prilalor without an area.
            args["region"] = RegionArgs(region
                ?? throw new ArgumentException("An erase needs a region: the area to remove."));
            // An erase returns early, so any prompt or engine given with it is dropped.
            return args;
        }

        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("An edit needs a prompt: what to change.");

        // Only edits that are not erases reach here, and they need a prompt; the region is
        // optional, making a whole-image edit when absent.
        args["prompt"] = prompt.Trim();
        if (region is not null) args["region"] = RegionArgs(region);
        if (!string.IsNullOrWhiteSpace(engine)) args["engine"] = engine.Trim();
        return args;
    }

    /// <summary>The region as <c>edit_image</c> takes it: a box, or else a polygon.</summary>
    internal static Dictionary<string, object?> RegionArgs(Region region)
    {
        var geometry = new Dictionary<string, object?>();
        // A box wins: when the region has both, the polygon is not sent.
        if (region.Box is { } box)
        {
            geometry["box"] = new Dictionary<string, object?>
            {
                ["x"] = box.X, ["y"] = box.Y, ["width"] = box.Width, ["height"] = box.Height,
            };
        }
        else
        {
            geometry["polygon"] = region.Polygon
                .Select(p => new[] { p.X, p.Y })
                .ToArray();
        }
        return geometry;
    }

    /// <summary>One Library page: the user's own renders, or the community's.</summary>
    public async Task<IReadOnlyList<LibraryItem>> LibraryAsync(LibraryQuery q, CancellationToken ct)
    {
        return ParseLibrary(await _mcp.CallToolAsync("list_renders", LibraryArgs(q), ct), q.Community);
    }

    internal static Dictionary<string, object?> LibraryArgs(LibraryQuery q)
    {
        var args = new Dictionary<string, object?> { ["limit"] = ClampLimit(q.Limit) };
        if (q.Expert is { } expert) args["expert"] = expert;

        if (q.Community)
        {
            args["scope"] = "community";
            args["sort"] = q.Trending ? "trending" : "latest";
            // Community pages return before favourites, media, search and project are added, so
            // those never filter them.
            return args; // no user filters in community
        }

        if (q.Media is { } media) args["media"] = media;
        if (q.FavouritesOnly) args["favorite"] = true;

        // A search is clipped to 200 characters, so that a pasted description searches
        // instead of being refused.
        if (!string.IsNullOrWhiteSpace(q.Words))
        {
            var words = q.Words.Trim();
            // 200 is a character count on the trimmed text.
            args["query"] = words.Length > LibraryQuery.WordsMax ? words[..LibraryQuery.WordsMax] : words;
        }

        // An explicit project here also stops WithProject from adding the current one, but
        // list_renders is not a project tool anyway.
        if (q.ProjectId is { } project) args[ProjectIdKey] = project;

        return args;
    }

    internal static IReadOnlyList<LibraryItem> ParseLibrary(JsonElement r, bool community)
    {
        var list = new List<LibraryItem>();
        if (r.ValueKind != JsonValueKind.Object
            || !r.TryGetProperty("renders", out var items)
            || items.ValueKind != JsonValueKind.Array)
            return list;

        foreach (var it in items.EnumerateArray())
        {
            var id = Raw(it, "render_id");
            if (id is null || id.Length == 0) continue;

            if (community)
            {
                // Community items carry their prompt under "remix", not at the top level.
                var prompt = it.TryGetProperty("remix", out var remix) ? Str(remix, "prompt") : null;
                list.Add(new LibraryItem(
                    id, Community: true, State: "succeeded", Prompt: prompt,
                    Expert: Str(it, "expert"),
                    ImageUrl: Str(it, "image_url"), ThumbnailUrl: Str(it, "thumbnail_url"),
                    CreatedAt: null,
                    Title: Str(it, "title"), Author: Str(it, "author")));
            }
            else
            {
                list.Add(new LibraryItem(
                    id, Community: false, State: Str(it, "state"), Prompt: Str(it, "prompt"),
                    Expert: Str(it, "expert"),
                    ImageUrl: Str(it, "image_url"), ThumbnailUrl: Str(it, "thumbnail_url"),
                    CreatedAt: Time(Str(it, "created_at"))));
            }
        }

        return list;
    }

    /// <summary>
    /// A picked render's state, image, page and media, in ONE <c>get_render</c> call
    /// that does not wait.
    /// </summary>
    public async Task<RenderDetail> DetailAsync(string renderId, CancellationToken ct)
    {
        var args = new Dictionary<string, object?> { ["render_id"] = renderId, ["wait_seconds"] = 0 };
        var r = await _mcp.CallToolAsync("get_render", args, ct);
        return new RenderDetail(Str(r, "state"), Str(r, "image_url"), Str(r, "open_in_prilalor"), Str(r, "media"));
    }

    // ---- write a render (update_render) ----------------------------------

    /// <summary>
    /// Changes one render of the user's and reads back what changed.
    /// </summary>
    public async Task<RenderUpdated> UpdateRenderAsync(string renderId, RenderUpdate update, CancellationToken ct)
    {
        var result = await _mcp.CallToolAsync("update_render", UpdateArgs(renderId, update), ct);

        var changes = new List<string>();
        if (result.ValueKind == JsonValueKind.Object
            && result.TryGetProperty("changes", out var read)
            && read.ValueKind == JsonValueKind.Array)
            changes.AddRange(read.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!));

        // The id sent is used when the answer does not echo one back.
        return new RenderUpdated(Raw(result, "render_id") ?? renderId, changes);
    }

    /// <summary>
    /// The request's fields - split out so a test can pin them, including
    /// <c>published: false</c> (withdraw from the community).
    /// </summary>
    internal static Dictionary<string, object?> UpdateArgs(string renderId, RenderUpdate update)
    {
        // Refused before any call, so an empty update never costs a round trip.
        if (update.IsEmpty)
            throw new ArgumentException("Nothing to change: give Favorite, Rating or Publish.");

        var args = new Dictionary<string, object?> { ["render_id"] = renderId };

        if (update.Favorite is { } favorite) args["favorite"] = favorite;

        if (update.Rating is { } rating)
        {
            var r = new Dictionary<string, object?> { ["verdict"] = rating.Verdict };
            // Reasons and a note only go with a "down" verdict; on any other verdict they are
            // dropped.
            if (rating.Verdict == "down" && rating.Reasons.Count > 0)
                r["reasons"] = rating.Reasons.ToArray();
            if (rating.Verdict == "down" && !string.IsNullOrWhiteSpace(rating.Note))
                r["note"] = Note(rating.Note);
            args["rating"] = r;
        }
        else if (update.ClearRating)
        {
            // null removes the verdict and its reasons - one call, no read-modify-write
            args["rating"] = null;
        }

        // published false is sent as given, which withdraws the render; null leaves it alone.
        if (update.Published is { } published) args["published"] = published;

        return args;
    }

    // prilalor's bound on a rating note
    static string Note(string note)
    {
        var n = note.Trim();
        // Trimmed before clipping, so the 500 counts the note's own characters.
        return n.Length > RatingChange.NoteMax ? n[..RatingChange.NoteMax] : n;
    }

    /// <summary>The header that marks where an upload came from.</summary>
    internal const string OriginHeader = "X-Prilalor-Upload-Origin";

    // The origin of a view captured in Rhino.
    internal const string CaptureOrigin = "rhino-capture";

    internal const string PostEngineId = "v4.5-ultra";
    internal const string PostEngineName = "v4.5 Ultra";

    /// <summary>
    /// What the paid post-actions cost, read from the catalog's prices, with the name of
    /// the engine that runs them.
    /// </summary>
    public async Task<PostPrices> PostPricesAsync(CancellationToken ct)
    {
        var offer = await RenderOptionsAsync(null, null, ct);
        // The post-actions engine's name comes from the catalog when it lists that engine, else
        // the fixed name.
        var name = offer.Engines.FirstOrDefault(e => e.Id == PostEngineId)?.Name ?? PostEngineName;
        using var doc = System.Text.Json.JsonDocument.Parse(offer.Json);
        return ParsePostPrices(doc.RootElement, name);
    }

    internal static PostPrices ParsePostPrices(JsonElement o, string engine)
    {
        // When the nested object is missing, actions is a default element; Int then sees a
        // non-object and every price reads as null instead of throwing.
        var actions = o.ValueKind == JsonValueKind.Object
            && o.TryGetProperty("price", out var price)
            && price.ValueKind == JsonValueKind.Object
            && price.TryGetProperty("post_actions", out var nested)
            ? nested : default;
        return new PostPrices(
            Int(actions, UpscaleTool),
            Int(actions, EnhanceTool),
            Int(actions, RemoveBackgroundTool),
            Int(actions, ExtendTool),
            engine);
    }

    // The post-action tool names.
    public const string UpscaleTool = "upscale_image";
    public const string EnhanceTool = "enhance_image";
    public const string RemoveBackgroundTool = "remove_background";
    public const string ExtendTool = "extend_image";
    public const string CropTool = "crop_image";
    public const string FlipTool = "flip_image";
    public const string AdjustTool = "adjust_image";

    /// <summary>
    /// Whether the account may run the paid post-actions - one <c>get_account</c> read,
    /// cached for a minute.
    /// </summary>
    public Task<PaidTools> PaidToolsAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Same reasoning as the catalog: the cached read runs with CancellationToken.None so one
        // panel giving up does not poison the shared entry. Cancellation is only checked before
        // the wait begins.
        return _paidTools.GetAsync("paid", async () => ParsePaidTools(
            await _mcp.CallToolAsync("get_account", new Dictionary<string, object?>(), CancellationToken.None)));
    }

    internal static PaidTools ParsePaidTools(JsonElement account)
    {
        var available = account.ValueKind != JsonValueKind.Object
            || !account.TryGetProperty("paid_tools_available", out var p)
            || p.ValueKind != JsonValueKind.False;

        var url = Str(account, "plans_url");
        // An empty plans link falls back to the fixed pricing page.
        return new PaidTools(available, url is { Length: > 0 } ? url : PlansUrl);
    }

    /// <summary>Upscales an image.</summary>
    public Task<ActionStart> UpscaleAsync(
        CallSource source, int confirmCredits, Guid idempotencyKey, CancellationToken ct)
        => StartPaidAsync(UpscaleTool,
            PaidArgs(source, confirmCredits, idempotencyKey), ct);

    /// <summary>
    /// Gives the selected render fresh mood and detail through prilalor's enhancement pass,
    /// at an optional <paramref name="creativity"/> and with an optional prompt.
    /// </summary>
    public Task<ActionStart> EnhanceAsync(
        CallSource source, int? creativity, string? prompt, int confirmCredits,
        Guid idempotencyKey, CancellationToken ct)
    {
        var a = PaidArgs(source, confirmCredits, idempotencyKey);
        // Creativity is sent as given; no range is enforced here.
        if (creativity is { } level) a["creativity"] = level;
        if (!string.IsNullOrWhiteSpace(prompt)) a["prompt"] = prompt.Trim();
        return StartPaidAsync(EnhanceTool, a, ct);
    }

    /// <summary>Isolates the foreground subject on a transparent canvas.</summary>
    public Task<ActionStart> RemoveBackgroundAsync(
        CallSource source, int confirmCredits, Guid idempotencyKey, CancellationToken ct)
        => StartPaidAsync(RemoveBackgroundTool,
            PaidArgs(source, confirmCredits, idempotencyKey), ct);

    /// <summary>Extends an image to a new aspect ratio.</summary>
    public Task<ActionStart> ExtendAsync(
        CallSource source, string aspectRatio, string? prompt,
        int confirmCredits, Guid idempotencyKey, CancellationToken ct)
    {
        var a = PaidArgs(source, confirmCredits, idempotencyKey);
        a["aspect_ratio"] = aspectRatio;
        if (!string.IsNullOrWhiteSpace(prompt)) a["prompt"] = prompt.Trim();
        return StartPaidAsync(ExtendTool, a, ct);
    }

    /// <summary>
    /// Crops an image to the pixel rectangle at (x, y) sized (width, height)
    /// and bakes a NEW upload. The source is never mutated.
    /// </summary>
    public Task<ActionStart> CropAsync(CallSource source, CropBox box, CancellationToken ct)
    {
        var a = SourceArgs(source);
        a["crop"] = new Dictionary<string, object?>
        {
            ["x"] = box.X,
            ["y"] = box.Y,
            ["width"] = box.Width,
            ["height"] = box.Height
        };
        return BakeAsync(CropTool, a, ct);
    }

    /// <summary>
    /// Flips an image horizontally or vertically and bakes a NEW upload. The source
    /// is never mutated.
    /// </summary>
    public Task<ActionStart> FlipAsync(CallSource source, string direction, CancellationToken ct)
    {
        var a = SourceArgs(source);
        a["flip"] = direction;
        return BakeAsync(FlipTool, a, ct);
    }

    /// <summary>
    /// Grades an image toward a named look and bakes a NEW upload. The source is never
    /// mutated.
    /// </summary>
    public Task<ActionStart> AdjustAsync(CallSource source, string look, CancellationToken ct)
    {
        var a = SourceArgs(source);
        a["look"] = look;
        return BakeAsync(AdjustTool, a, ct);
    }

    /// <summary>
    /// The argument head shared by every prilalor tool that acts on an existing image:
    /// exactly one source field. A rendered image's id wins over an upload id.
    /// </summary>
    internal static Dictionary<string, object?> SourceArgs(CallSource source)
    {
        var args = new Dictionary<string, object?>();
        // An explicit render id wins; otherwise Id is sent as the upload id.
        if (source.RenderId is { } renderId) args["source_render_id"] = renderId;
        else args["source_upload_id"] = source.Id;
        return args;
    }

    internal static Dictionary<string, object?> PaidArgs(
        CallSource source, int confirmCredits, Guid idempotencyKey)
    {
        var args = SourceArgs(source);
        args["confirm_credits"] = confirmCredits;
        args["idempotency_key"] = idempotencyKey.ToString();
        return args;
    }

    private async Task<ActionStart> StartPaidAsync(
        string tool, Dictionary<string, object?> args, CancellationToken ct)
        => ParsePaidStart(await _mcp.CallToolAsync(tool, args, ct));

    // A paid start answers with a render id, watched like any render.
    internal static ActionStart ParsePaidStart(JsonElement c)
    {
        var renderId = Raw(c, "render_id");
        // A render id of an empty string counts as missing.
        if (string.IsNullOrEmpty(renderId))
            throw new PrilalorException("prilalor did not start it. Press Run again.", "BAD_RESPONSE");

        return ActionStart.Render(renderId);
    }

    private async Task<ActionStart> BakeAsync(
        string tool, Dictionary<string, object?> args, CancellationToken ct)
        => ParseBake(await _mcp.CallToolAsync(tool, args, ct));

    // The bake parse (crop / flip / adjust): upload_id + image_url.
    internal static ActionStart ParseBake(JsonElement b)
    {
        // Both fields are needed: a bake without its new upload id or its image URL is refused.
        if (Str(b, "upload_id") is not { Length: > 0 } id
            || Str(b, "image_url") is not { Length: > 0 } url)
            throw new PrilalorException("prilalor did not send the new image. Press Run again.", "BAD_RESPONSE");

        return ActionStart.Image(id, url);
    }

    /// <summary>
    /// The arguments with the current project added, or <paramref name="arguments"/> untouched.
    ///
    /// <para>Covers <see cref="ProjectTools"/> only. A caller's own value wins; the scope
    /// never has to be passed at every call site.</para>
    /// </summary>
    internal static object WithProject(string tool, object arguments)
    {
        var project = ProjectScope.Current;
        // Returns the same object when nothing is added, so callers can compare by reference. The
        // current project is only added to tools in the list, only to dictionary arguments, and
        // never over a project id the caller set.
        if (project is null || !ProjectTools.Contains(tool)
            || arguments is not Dictionary<string, object?> args
            || args.ContainsKey(ProjectIdKey))
            return arguments;

        // A copy is made with the same key comparer, so the caller's dictionary is never changed.
        return new Dictionary<string, object?>(args, args.Comparer) { [ProjectIdKey] = project };
    }

    internal static readonly IReadOnlyCollection<string> ProjectTools = new HashSet<string>(StringComparer.Ordinal)
    {
        "request_image_upload", "create_render", "edit_image", "upscale_image", "enhance_image",
        "remove_background", "extend_image", "crop_image", "flip_image", "adjust_image", "create_video",
    };

    /// <summary>The account's plan, balance and today's usage, one <c>get_account</c> call.</summary>
    public async Task<Account> AccountAsync(CancellationToken ct)
    {
        var account = await _mcp.CallToolAsync("get_account", new Dictionary<string, object?>(), ct);

        return new Account(
            Str(account, "plan") ?? "free",
            Int(account, "credits") ?? 0,
            Int(account, "daily_limit") ?? 0,
            Int(account, "used_today") ?? 0,
            account.TryGetProperty("watermark_free", out var w) && w.ValueKind == JsonValueKind.True);
    }

    // ---- projects (list_projects / get_project / create_project / update_project)

    /// <summary>A page of the user's own projects.</summary>
    public async Task<ProjectPage> ListProjectsAsync(int limit, string? cursor, CancellationToken ct)
    {
        var args = new Dictionary<string, object?>
        {
            ["limit"] = Math.Max(1, Math.Min(MaxProjectsListed, limit)),
        };
        if (!string.IsNullOrWhiteSpace(cursor)) args["cursor"] = cursor;

        return ParseProjectPage(await _mcp.CallToolAsync("list_projects", args, ct));
    }

    internal static ProjectPage ParseProjectPage(JsonElement r)
    {
        var items = new List<ProjectInfo>();
        if (r.ValueKind == JsonValueKind.Object
            && r.TryGetProperty("projects", out var ps)
            && ps.ValueKind == JsonValueKind.Array)
        {
            foreach (var p in ps.EnumerateArray())
            {
                // A count that is absent or not an int stays null, so the panel can tell unknown
                // from zero.
                var project = ParseProject(p, Int(p, "renders"));
                if (project is not null) items.Add(project);
            }
        }

        var next = Str(r, "next_cursor");
        // An empty cursor is treated as the last page.
        return new ProjectPage(items, next is { Length: > 0 } ? next : null);
    }

    // A project without an id is skipped; one without a name is named by its id.
    private static ProjectInfo? ParseProject(JsonElement o, int? renders)
    {
        var id = Raw(o, ProjectIdKey);
        if (id is null || id.Length == 0) return null;

        var name = Str(o, "name");
        return new ProjectInfo(id, name is { Length: > 0 } ? name : id, Str(o, "open_in_prilalor"), renders);
    }

    /// <summary>One project and its recent renders.</summary>
    public async Task<ProjectView> GetProjectAsync(string projectId, int limit, CancellationToken ct)
    {
        var args = new Dictionary<string, object?>
        {
            [ProjectIdKey] = projectId.Trim(),
            ["limit"] = Math.Max(1, Math.Min(MaxProjectRenders, limit)),
        };

        return ParseProjectView(await _mcp.CallToolAsync("get_project", args, ct));
    }

    internal static ProjectView ParseProjectView(JsonElement r)
    {
        var project = ParseProject(r, null)
                      ?? throw new PrilalorException("prilalor did not send the project. Try again.", "BAD_RESPONSE");

        return new ProjectView(project, ParseRenders(r));
    }

    /// <summary>Creates a project for new renders and edits to carry.</summary>
    public async Task<ProjectInfo> CreateProjectAsync(string name, CancellationToken ct)
    {
        var args = new Dictionary<string, object?> { ["name"] = ProjectName(name) };

        // A new project starts with zero renders; a rename leaves the count unknown.
        return ParseProject(await _mcp.CallToolAsync("create_project", args, ct), 0)
               ?? throw new PrilalorException("prilalor did not create the project. Try again.", "BAD_RESPONSE");
    }

    /// <summary>Renames a project.</summary>
    public async Task<ProjectInfo> RenameProjectAsync(string projectId, string name, CancellationToken ct)
    {
        var args = new Dictionary<string, object?>
        {
            [ProjectIdKey] = projectId.Trim(),
            ["name"] = ProjectName(name),
        };

        return ParseProject(await _mcp.CallToolAsync("update_project", args, ct), null)
               ?? throw new PrilalorException("prilalor did not rename the project. Try again.", "BAD_RESPONSE");
    }

    /// <summary>The first project with this name, if any, looked for page by page.</summary>
    public async Task<ProjectInfo?> FindProjectAsync(string name, CancellationToken ct)
        => await ScanProjectsAsync(p => SameName(p.Name, name), ct);

    /// <summary>The first project a predicate accepts, over at most <see cref="MaxProjectPages"/> pages.</summary>
    public async Task<ProjectInfo?> ScanProjectsAsync(Func<ProjectInfo, bool> match, CancellationToken ct)
    {
        string? cursor = null;
        for (var page = 0; page < MaxProjectPages; page++)
        {
            var found = await ListProjectsAsync(MaxProjectsListed, cursor, ct);
            var project = found.Projects.FirstOrDefault(match);
            if (project is not null) return project;
            // No next cursor ends the scan early; otherwise at most 10 pages of 30, so 300
            // projects, are looked through.
            if (found.NextCursor is not { } next) return null;
            cursor = next;
        }

        return null;
    }

    internal static bool SameName(string a, string b)
        => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    internal static string ProjectName(string? name)
    {
        var t = (name ?? "").Trim();
        // The name is trimmed before the empty check, so a name of spaces is refused, and 120
        // counts trimmed characters.
        if (t.Length == 0) throw new ArgumentException("Give the project a name.");
        if (t.Length > MaxProjectName)
            throw new ArgumentException($"A project name is at most {MaxProjectName} characters.");
        return t;
    }

    // All numbers prilalor's schema states.
    public const int MaxProjectsListed = 30;
    public const int MaxProjectRenders = 20;
    public const int MaxProjectName = 120;
    public const int MaxProjectsCreatedPerDay = 20;
    internal const int MaxProjectPages = 10;
    private const string ProjectIdKey = "project_id";

    // ----------------------------------------------------------------------
    // Generate (create_render) and its in-flight INSPECTION (get_batch_card).
    // ----------------------------------------------------------------------

    /// <summary>One Run: one render, or all of them for a batch.</summary>
    public async Task<RenderStart> StartAsync(RenderCall call, Guid idempotencyKey, CancellationToken ct)
        => ParseStart(await _mcp.CallToolAsync("create_render", StartArgs(call, idempotencyKey), ct));

    internal static Dictionary<string, object?> StartArgs(RenderCall call, Guid idempotencyKey)
    {
        // Exactly one source form: a single source by its own field, several as a list.
        var args = new Dictionary<string, object?>
        {
            ["prompt"] = call.Prompt,
            ["confirm_credits"] = call.ConfirmCredits,
            ["idempotency_key"] = idempotencyKey.ToString(),
        };

        // One source goes under its own field, so a single render id is kept; in the list form
        // only Id is sent, so render ids of several sources are not sent as such.
        if (call.Sources.Count == 1)
        {
            var only = call.Sources[0];
            if (only.RenderId is { } renderId) args["source_render_id"] = renderId;
            else args["source_upload_id"] = only.Id;
        }
        else
        {
            args["sources"] = call.Sources.Select(s => s.Id).ToArray();
        }

        // A count of one is left out, so a single render reads as the default.
        if (call.Count > 1) args["count"] = call.Count;
        if (!string.IsNullOrWhiteSpace(call.Expert)) args["expert"] = call.Expert;
        if (!string.IsNullOrWhiteSpace(call.Engine)) args["engine"] = call.Engine;
        if (!string.IsNullOrWhiteSpace(call.Mode)) args["mode"] = call.Mode;
        if (!string.IsNullOrWhiteSpace(call.AspectRatio)) args["aspect_ratio"] = call.AspectRatio;
        if (call.Seed is { } seed) args["seed"] = seed;

        // The settings the catalog offered, under their exact names.
        if (call.Settings is { Count: > 0 } settings)
            args["settings"] = settings.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);

        // Reference images, each with its mode.
        if (call.References.Count > 0)
        {
            args["references"] = call.References
                .Select(r => new Dictionary<string, object?>
                {
                    ["upload_id"] = r.UploadId,
                    ["mode"] = r.Role,
                })
                .ToList();
        }

        return args;
    }

    internal static RenderStart ParseStart(JsonElement c)
    {
        // A batch answers with its id and total, and no render ids.
        if (Str(c, "batch_id") is { Length: > 0 } batchId)
            return new RenderStart(
                Array.Empty<string>(), batchId, Int(c, "total") ?? 0);

        var ids = new List<string>();

        if (c.ValueKind == JsonValueKind.Object && c.TryGetProperty("render_ids", out var many) && many.ValueKind == JsonValueKind.Array)
        {
            foreach (var id in many.EnumerateArray())
                if (Text(id) is { Length: > 0 } s) ids.Add(s);
        }
        else if (Raw(c, "render_id") is { Length: > 0 } one)
            ids.Add(one);

        // An answer with neither a batch id nor any render id is refused.
        if (ids.Count == 0) throw new PrilalorException("prilalor did not start the render. Try again.", "BAD_RESPONSE");

        return new RenderStart(ids, null, ids.Count);
    }

    // ----------------------------------------------------------------------
    // One cheap INSPECTION of a background job (get_batch_card).
    // ----------------------------------------------------------------------

    /// <summary>
    /// A batch, one inspection: every item prilalor has, each with where it stands.
    /// </summary>
    public async Task<BatchCard> BatchCardAsync(string batchId, CancellationToken ct)
    {
        var args = new Dictionary<string, object?> { ["batch_id"] = batchId };

        // A dropped connection is retried, so that it does not orphan an already-queued batch.
        var card = await Transient.ReadAsync(() => _mcp.CallToolAsync("get_batch_card", args, ct), ct);
        return ParseBatchCard(card, batchId);
    }

    /// <summary>
    /// Turns one raw prilalor batch card into the ordered <see cref="BatchCard"/> the add-in
    /// uses - position-sorted, with a missing <c>position</c> taking its array index so no
    /// item silently sorts first.
    /// </summary>
    internal static BatchCard ParseBatchCard(JsonElement card, string batchId)
    {
        var items = new List<BatchItem>();
        if (card.ValueKind == JsonValueKind.Object
            && card.TryGetProperty("items", out var rawItems)
            && rawItems.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var it in rawItems.EnumerateArray())
            {
                items.Add(new BatchItem(
                    Int(it, "position") ?? index,
                    Str(it, "state") ?? "queued",
                    Raw(it, "render_id"),
                    Str(it, "image_url"),
                    Str(it, "error")));
                index++;
            }
        }

        return new BatchCard(
            batchId,
            Str(card, "status"),
            Int(card, "total") ?? items.Count,
            items.OrderBy(x => x.Position).ToList());

    }

    private static string? Text(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetRawText(),
        _ => null,
    };

    // The workflow listing's caps.
    public const int MaxWorkflows = 24;
    public const int MaxWorkflowTag = 40;

    // ----------------------------------------------------------------------
    // Video (create_video).
    // ----------------------------------------------------------------------

    /// <summary>
    /// Starts an animation of one picture and returns the id of the render prilalor
    /// answered with - watched with <see cref="WaitAsync"/>, which gives a video the
    /// video deadline.
    /// </summary>
    public async Task<string> CreateVideoAsync(VideoCall call, Guid idempotencyKey, CancellationToken ct)
    {
        return Raw(await _mcp.CallToolAsync("create_video", VideoArgs(call, idempotencyKey), ct), "render_id")
               ?? throw new PrilalorException("prilalor did not start the animation. Try again.", "BAD_RESPONSE");
    }

    /// <summary>
    /// The argument shape of the video call, split out so a test can pin it: exactly
    /// one source field, and an optional end frame.
    /// </summary>
    internal static Dictionary<string, object?> VideoArgs(VideoCall call, Guid idempotencyKey)
    {
        var args = new Dictionary<string, object?>
        {
            ["model"] = call.Model,
            ["camera_movement"] = call.Camera,
            ["motion"] = call.Motion,
            ["confirm_credits"] = call.ConfirmCredits,
            ["idempotency_key"] = idempotencyKey.ToString(),
        };
        if (call.Source.RenderId is { } renderId) args["source_render_id"] = renderId;
        else args["source_upload_id"] = call.Source.Id;
        if (call.DurationSeconds is { } seconds) args["duration_seconds"] = seconds;
        if (!string.IsNullOrWhiteSpace(call.Prompt)) args["prompt"] = call.Prompt.Trim();

        if (call.Cinematic) args["cinematic"] = true;

        if (call.EndFrame is { } end)
        {
            // The end frame uses render_id/upload_id inside its own object, not the source_
            // prefixed names; a render id wins over the upload id.
            args["end_frame"] = end.RenderId is { } r
                ? new Dictionary<string, object?> { ["render_id"] = r }
                : new Dictionary<string, object?> { ["upload_id"] = end.Id };
        }

        return args;
    }

    /// <summary>
    /// The video prices - one <c>get_render_options</c> read, cached for
    /// <see cref="CatalogLifetime"/> like the still catalog.
    /// </summary>
    public Task<VideoPriceTable> VideoPricesAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // The video read also runs uncancelled, because the cached task may be awaited by several
        // callers at once.
        return _videoPrices.GetAsync("video", async () => ParseVideoPrices(
            await _mcp.CallToolAsync("get_render_options", new Dictionary<string, object?>(), CancellationToken.None)));
    }

    /// <summary>
    /// The video price table from <c>price.video</c>: one price per known, non-cinematic
    /// model and duration. A read with no such price is an error.
    /// </summary>
    internal static VideoPriceTable ParseVideoPrices(JsonElement o)
    {
        var list = new List<VideoPrice>();

        if (o.ValueKind == JsonValueKind.Object
            && o.TryGetProperty("price", out var price)
            && price.ValueKind == JsonValueKind.Object
            && price.TryGetProperty("video", out var video)
            && video.ValueKind == JsonValueKind.Array)
        {
            foreach (var v in video.EnumerateArray())
            {
                var key = Str(v, "model");
                if (key is null || key.Length == 0) continue;

                var model = VideoOptions.ParseModel(key);
                // An unknown model and cinematic ones are skipped; cinematic prices are not in
                // this table.
                if (model is null || model.Cinematic) continue;

                // An entry without an int credit price is skipped; a missing duration stays null.
                if (Int(v, "credits") is { } credits)
                    list.Add(new VideoPrice(model.Id, Int(v, "duration_seconds"), credits));
            }
        }

        // Refused when nothing priced is left, so the panel never shows an animation as free.
        if (list.Count == 0)
            throw new PrilalorException("prilalor did not say what an animation costs. Try again.", "BAD_RESPONSE");

        return new VideoPriceTable(list);
    }

    /// <summary>
    /// A render's poster: its thumbnail, asked WITHOUT waiting. Null when prilalor has none yet.
    /// </summary>
    public async Task<string?> PosterUrlAsync(string renderId, CancellationToken ct)
    {
        var args = new Dictionary<string, object?> { ["render_id"] = renderId, ["wait_seconds"] = 0 };
        return Str(await _mcp.CallToolAsync("get_render", args, ct), "thumbnail_url");
    }

    /// <summary>
    /// Whether a render is a video, by its own <c>media</c>. A render without the field
    /// is a still.
    /// </summary>
    internal static bool IsVideo(JsonElement g) => Str(g, "media") == "video";

    /// <summary>
    /// Video watch deadline: twenty minutes.
    /// </summary>
    public static readonly TimeSpan VideoTimeout = TimeSpan.FromMinutes(20);

    // ----------------------------------------------------------------------
    // Workflows (list_workflows / use_workflow) - the curated, reusable workflow library.
    // ----------------------------------------------------------------------

    /// <summary>The library's Workflows tabs, in its order.</summary>
    public static readonly string[] WorkflowScopes = ["featured", "verified", "public", "mine"];

    /// <summary>
    /// Normalizes a tab - lowercased, the spoken <c>mine</c> spellings accepted, empty as
    /// <c>featured</c>, anything else null so the caller never ships an unknown value.
    /// </summary>
    public static string? NormalizeWorkflowScope(string? scope)
    {
        var value = (scope ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0) return "featured";
        // "yours", "my" and "own" all mean "mine".
        if (value is "yours" or "my" or "own") value = "mine";
        // Any other value gives null, so no unknown scope is ever sent.
        return Array.IndexOf(WorkflowScopes, value) < 0 ? null : value;
    }

    /// <summary>
    /// Member workflow summaries the prompt library can browse.
    /// </summary>
    /// <remarks>
    /// Read-only metadata. A selected row may be applied later with
    /// <see cref="UseWorkflowAsync"/>.
    /// </remarks>
    public async Task<IReadOnlyList<WorkflowSummary>> ListWorkflowsAsync(
        string? scope, string? tag, int limit, CancellationToken ct)
    {
        var args = WorkflowListArgs(scope, tag, limit);
        return ParseWorkflows(await _mcp.CallToolAsync("list_workflows", args, ct));
    }

    /// <summary>The argument shape of a workflow listing, with the limit and tag bounded.</summary>
    internal static Dictionary<string, object?> WorkflowListArgs(string? scope, string? tag, int limit)
    {
        var args = new Dictionary<string, object?>
        {
            ["scope"] = scope,
            ["limit"] = Math.Max(1, Math.Min(MaxWorkflows, limit)),
        };

        var t = (tag ?? "").Trim();
        // Empty tags are left out; longer ones are cut to 40 characters after trimming.
        if (t.Length > 0) args["tag"] = t.Length > MaxWorkflowTag ? t[..MaxWorkflowTag] : t;
        return args;
    }

    /// <summary>Parses the workflow list; absent collections are empty, not fatal.</summary>
    internal static IReadOnlyList<WorkflowSummary> ParseWorkflows(JsonElement w)
    {
        var list = new List<WorkflowSummary>();
        if (w.ValueKind != JsonValueKind.Object || !w.TryGetProperty("workflows", out var items)
            || items.ValueKind != JsonValueKind.Array) return list;

        foreach (var it in items.EnumerateArray())
        {
            var id = Str(it, "workflow_id");
            // A workflow without an id could not be applied, so it is skipped.
            if (id is null || id.Length == 0) continue;
            var tags = new List<string>();
            if (it.ValueKind == JsonValueKind.Object && it.TryGetProperty("tags", out var ts) && ts.ValueKind == JsonValueKind.Array)
                tags.AddRange(ts.EnumerateArray()
                    .Where(x => x.ValueKind == JsonValueKind.String)
                    .Select(x => x.GetString()!));
            list.Add(new WorkflowSummary(
                id, Str(it, "name") ?? "Untitled workflow", Str(it, "description"),
                Str(it, "kind"), Str(it, "product"), tags,
                Str(it, "cover_url"), Str(it, "open_in_prilalor")));
        }

        return list;
    }

    /// <summary>
    /// Applies one workflow: prilalor makes a project from it and hands back its prompt,
    /// expert, engine and settings.
    /// </summary>
    public async Task<WorkflowUse> UseWorkflowAsync(string workflowId, CancellationToken ct)
    {
        var args = new Dictionary<string, object?> { ["workflow_id"] = workflowId };
        return ParseWorkflowUse(await _mcp.CallToolAsync("use_workflow", args, ct));
    }

    /// <summary>
    /// One <c>use_workflow</c> response - split out so a test can run it without a transport.
    /// </summary>
    internal static WorkflowUse ParseWorkflowUse(JsonElement u)
    {
        // A use that carries no project id is refused here, where the panel can say
        // what happened.
        if (Str(u, "project_id") is not { } projectId)
            throw new PrilalorException("prilalor did not make the project. Press Apply again.", "BAD_RESPONSE");

        // Engine and expert are passed both on their own and inside the settings set, so the set
        // carries them wherever it goes.
        var engine = Str(u, "engine");
        var expert = Str(u, "expert");
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only string settings are kept; numbers, booleans and nested values are dropped.
        if (u.TryGetProperty("settings", out var o) && o.ValueKind == JsonValueKind.Object)
            foreach (var p in o.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String) settings[p.Name] = p.Value.GetString()!;

        return new WorkflowUse(
            projectId, Str(u, "product"), Str(u, "open_in_prilalor"),
            engine, expert, Str(u, "prompt"),
new RenderSettingsSet(settings) { Expert = expert, Engine = engine });
    }

    // ----------------------------------------------------------------------
    // Save a workflow (save_workflow).
    // ----------------------------------------------------------------------

    /// <summary>
    /// Saves a project's renders as a reusable workflow. <b>Private</b> is the default.
    /// </summary>
    public async Task<WorkflowSaved> SaveWorkflowAsync(
        string projectId, IReadOnlyList<string> renderIds, string name, bool isPublic, CancellationToken ct)
    {
        var args = SaveWorkflowArgs(projectId, renderIds, name, isPublic);
        return ParseWorkflowSaved(await _mcp.CallToolAsync("save_workflow", args, ct));
    }

    internal static Dictionary<string, object?> SaveWorkflowArgs(
        string projectId, IReadOnlyList<string> renderIds, string name, bool isPublic)
    {
        // Both bounds fail alike: an empty list and one over 50 are refused before any call.
        if (renderIds.Count is > MaxWorkflowRenders or 0)
            throw new ArgumentOutOfRangeException(nameof(renderIds), $"A workflow takes 1–{MaxWorkflowRenders} renders.");

        var trimmedName = name.Trim();
        var args = new Dictionary<string, object?>
        {
            [ProjectIdKey] = projectId.Trim(),
            ["render_ids"] = renderIds.ToArray(),
            ["name"] = trimmedName.Length > MaxWorkflowName ? trimmedName[..MaxWorkflowName] : trimmedName,
        };
        // Public is only sent when true, so leaving it out saves the workflow as private.
        if (isPublic) args["public"] = true;
        return args;
    }

    internal static WorkflowSaved ParseWorkflowSaved(JsonElement s)
    {
        // A save without an id is refused here, where the panel can say what happened.
        if (Str(s, "workflow_id") is not { } workflowId)
            throw new PrilalorException("prilalor did not save the workflow. Press Save again.", "BAD_RESPONSE");

        // A save that names no visibility is shown as private.
        return new WorkflowSaved(workflowId, Str(s, "visibility") ?? "private", Str(s, "open_in_prilalor"));
    }

    // The save_workflow caps.
    public const int MaxWorkflowRenders = 50;
    public const int MaxWorkflowName = 120;
}
