// Stands in for the hosted render service's MCP tools: the 27 the plug-ins call, each reading and writing the
// books (Books.cs) and making its pictures from the request's inputs (Pictures.cs).
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace RenderService;

/// <summary>
/// CallAsync sends each tools/call name to a handler that checks its arguments and reads or writes
/// the shared Books under its Gate. The charged tools go through Start, which checks the confirmed
/// price, the daily and running limits and the balance, then stores the answer under the
/// idempotency key. Their work runs on a background task after Books.RenderSeconds, doubled for
/// video and plus any batch queue time. That work makes the result from the source pictures, and a
/// failure gives the credits back.
/// </summary>
sealed class UnknownTool(string name) : Exception($"Unknown tool: {name}");

sealed class Tools
{
    static readonly string[] Experts = ["exterior", "interior", "masterplan", "landscape", "plan", "product", "text-to-render"];
    static readonly string[] Roles = ["auto", "style", "material", "atmosphere", "color", "geometry"];
    static readonly string[] Moves =
    [
        "dolly-in", "dolly-out", "truck-left", "truck-right", "pedestal-up", "pedestal-down", "pan-left", "pan-right",
        "tilt-up", "tilt-down", "orbit-left", "orbit-right", "zoom-in", "zoom-out",
    ];
    static readonly string[] Reasons =
        ["instruction_missed", "unrequested_change", "no_change", "style_or_material_wrong", "geometry_drift", "quality_artifacts"];

    readonly Books _books;

    public Tools(Books books)
    {
        _books = books;
        Seed("Nordic timber house at blue hour", "featured", "A timber house among pines at blue hour, warm windows, wet stone path",
            "exterior", "v4.5-ultra", new() { ["timeOfDay"] = "blue_hour", ["weather"] = "clear", ["renderStyle"] = "cgi_render" },
            ["exterior", "residential", "timber"]);
        Seed("Warm Scandinavian living room", "verified", "A calm living room in oak and linen, low sun across the floor",
            "interior", "v4.5-ultra", new() { ["ambience"] = "sun", ["renderStyle"] = "cgi_render" }, ["interior", "living"]);
        Seed("Pencil sketch masterplan", "featured", "A masterplan drawn as a loose pencil sketch with soft shading",
            "masterplan", "v4-fast", new() { ["renderStyle"] = "freehand_sketch" }, ["masterplan", "sketch"]);
    }

    void Seed(string name, string visibility, string prompt, string expert, string engine, JsonObject settings, List<string> tags)
    {
        var id = Guid.NewGuid().ToString();
        _books.Workflows[id] = new Workflow
        {
            Id = id, Name = name, Visibility = visibility, Prompt = prompt, Expert = expert, Engine = engine,
            Settings = settings, Tags = tags, Description = prompt + ".", Cover = _books.Keep(Cover(prompt), "png"),
        };
    }

    /// <summary>A workflow's cover: a sky-to-ground gradient in the colours its prompt hashes to.</summary>
    static byte[] Cover(string prompt)
    {
        var h = Pictures.Hash(prompt);
        var top = new Rgba32((byte)(h & 0xFF), (byte)(h >> 8 & 0xFF), 200);
        var bottom = new Rgba32(60, (byte)(h >> 16 & 0xFF), (byte)(h >> 24 & 0xFF));
        using var image = new Image<Rgba32>(320, 200);
        for (var y = 0; y < 200; y++)
        {
            var t = y / 199f;
            var row = new Rgba32((byte)(top.R + (bottom.R - top.R) * t), (byte)(top.G + (bottom.G - top.G) * t), (byte)(top.B + (bottom.B - top.B) * t));
            for (var x = 0; x < 320; x++) image[x, y] = row;
        }
        return Pictures.Encode(image, "png");
    }

    public async Task<JsonObject> CallAsync(string name, JsonObject a, string site, CancellationToken ct) => name switch
    {
        "get_render_options" => Options(a),
        "get_account" => AccountInfo(site),
        "request_image_upload" => RequestUpload(a, site),
        "describe_image" => Describe(a, site),
        "write_concept" => Concept(a),
        "create_render" => CreateRender(a, site),
        "get_render" => await GetRenderAsync(a, site, ct),
        "get_batch_card" => BatchCard(a, site),
        "list_renders" => ListRenders(a, site),
        "update_render" => UpdateRender(a),
        "get_download_link" => DownloadLink(a, site),
        "edit_image" => EditImage(a),
        "upscale_image" or "enhance_image" or "remove_background" or "extend_image" => PostAction(name, a, site),
        "crop_image" or "flip_image" or "adjust_image" => Bake(name, a, site),
        "create_video" => CreateVideo(a, site),
        "list_projects" => ListProjects(a, site),
        "get_project" => GetProject(a, site),
        "create_project" => CreateProject(a, site),
        "update_project" => UpdateProject(a, site),
        "list_workflows" => ListWorkflows(a, site),
        "use_workflow" => UseWorkflow(a, site),
        "save_workflow" => SaveWorkflow(a, site),
        _ => throw new UnknownTool(name),
    };

    public static readonly string[] Names =
    [
        "get_render_options", "get_account", "request_image_upload", "describe_image", "write_concept", "create_render",
        "get_render", "get_batch_card", "list_renders", "update_render", "get_download_link", "edit_image",
        "upscale_image", "enhance_image", "remove_background", "extend_image", "crop_image", "flip_image", "adjust_image",
        "create_video", "list_projects", "get_project", "create_project", "update_project", "list_workflows",
        "use_workflow", "save_workflow",
    ];

    // ---- argument readers -------------------------------------------------

    static string? S(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>A string or a number, as its text: ids may come either way.</summary>
    static string? Raw(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<string>(out var s) ? s : v.TryGetValue<long>(out var l) ? l.ToString() : null
        : null;

    static int? I(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;
    static double? D(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;
    static bool? B(JsonObject a, string k) => a[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
    static ToolError Bad(string message) => new(message, "VALIDATION_FAILED");
    static ToolError Missing(string what) => new($"No {what} on this account.", "NOT_FOUND");

    static string Trimmed(JsonObject a, string k, int max, bool required)
    {
        var s = (S(a, k) ?? "").Trim();
        if (required && s.Length == 0) throw Bad($"{k} is required.");
        if (s.Length > max) throw Bad($"{k} is at most {max} characters.");
        return s;
    }

    static string Now() => DateTimeOffset.UtcNow.ToString("O");

    // ---- catalog, prices and account --------------------------------------

    static string EngineName(string id) => id switch { "v4.5-ultra" => "v4.5 Ultra", "v4-fast" => "v4 Fast", "v5-studio" => "v5 Studio", _ => id };
    static int MaxReferences(string engine) => engine == "v4-fast" ? 4 : 15;

    static JsonObject Setting(string name, string label, string group, string @default, params (string Value, string Label)[] values) => new()
    {
        ["name"] = name, ["label"] = label, ["control"] = "pills", ["group"] = group, ["default"] = @default,
        ["values"] = new JsonArray(values.Select(v => (JsonNode)new JsonObject { ["value"] = v.Value, ["label"] = v.Label }).ToArray()),
    };

    static JsonArray SettingsFor(string expert)
    {
        var list = new JsonArray(Setting("renderStyle", "Render style", "look", "cgi_render",
            ("cgi_render", "CGI render"), ("freehand_sketch", "Freehand sketch"), ("auto", "Auto")));
        if (expert == "interior")
            list.Add(Setting("ambience", "Ambience", "light", "sun", ("sun", "Sunlight"), ("blue_hour", "Blue hour"), ("lamps", "Lamps")));
        else
        {
            list.Add(Setting("weather", "Weather", "sky", "clear", ("clear", "Clear"), ("overcast", "Overcast")));
            list.Add(Setting("timeOfDay", "Time of day", "light", "day",
                ("day", "Day"), ("golden_hour", "Golden hour"), ("blue_hour", "Blue hour"), ("night", "Night")));
        }
        return list;
    }

    static string Expert(JsonObject a)
    {
        var expert = S(a, "expert") ?? "exterior";
        return Experts.Contains(expert) ? expert : throw Bad($"Unknown expert \"{expert}\". Use one of: {string.Join(", ", Experts)}.");
    }

    string Engine(JsonObject a)
    {
        var engine = S(a, "engine") ?? Books.DefaultEngine;
        lock (_books.Gate)
        {
            // An engine is named by its id or by its name, as the catalogue lists both.
            return _books.EngineCredits.Keys.FirstOrDefault(id => id == engine || string.Equals(EngineName(id), engine, StringComparison.OrdinalIgnoreCase))
                ?? throw Bad($"Unknown engine \"{engine}\". Use one of: {string.Join(", ", _books.EngineCredits.Keys)}.");
        }
    }

    JsonObject Options(JsonObject a)
    {
        var expert = Expert(a);
        var engine = Engine(a);
        lock (_books.Gate)
            return new JsonObject
            {
                ["expert"] = expert,
                ["engine"] = new JsonObject { ["id"] = engine, ["name"] = EngineName(engine) },
                ["engines"] = new JsonArray(_books.EngineCredits.Select(e => (JsonNode)new JsonObject
                {
                    ["id"] = e.Key, ["name"] = EngineName(e.Key), ["credits"] = e.Value, ["default"] = e.Key == Books.DefaultEngine,
                    ["available"] = e.Key != "v5-studio" || _books.Account.PaidTools, ["max_references"] = MaxReferences(e.Key),
                }).ToArray()),
                ["price"] = new JsonObject
                {
                    ["render"] = _books.EngineCredits[engine],
                    ["edit"] = _books.EditCredits,
                    ["post_actions"] = new JsonObject(_books.PostCredits.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
                    ["video"] = new JsonArray(_books.VideoCredits.Select(v => (JsonNode)new JsonObject
                    {
                        ["model"] = v.Key.Model, ["duration_seconds"] = v.Key.Seconds, ["credits"] = v.Value,
                    }).ToArray()),
                },
                ["references"] = new JsonObject { ["max"] = MaxReferences(engine) },
                ["settings"] = SettingsFor(expert),
            };
    }

    JsonObject AccountInfo(string site)
    {
        lock (_books.Gate)
        {
            var account = _books.Account;
            account.Roll();
            return new JsonObject
            {
                ["name"] = account.Name, ["plan"] = account.Plan, ["credits"] = account.Credits,
                ["daily_limit"] = account.DailyLimit, ["used_today"] = account.UsedToday,
                ["watermark_free"] = account.PaidTools, ["paid_tools_available"] = account.PaidTools,
                ["plans_url"] = site + "/pricing",
            };
        }
    }

    // ---- sources, uploads and prompt helpers -------------------------------

    string? Project(JsonObject a)
    {
        var id = S(a, "project_id");
        if (id is null) return null;
        lock (_books.Gate) return _books.Projects.ContainsKey(id) ? id : throw Missing($"project {id}");
    }

    /// <summary>The picture an id names: a finished still of the account's (digits) or an upload (a GUID).</summary>
    byte[] Picture(string id)
    {
        lock (_books.Gate)
        {
            if (_books.Renders.TryGetValue(id, out var r))
            {
                if (r.State != "succeeded") throw Bad($"Render {id} has not finished.");
                if (r.Media != "image") throw Bad($"Render {id} is a video, not a picture.");
                return _books.Files[r.Work.Result.Image].Bytes;
            }
            return _books.Uploads.TryGetValue(id, out var u) ? u.Bytes : throw Missing($"image {id}");
        }
    }

    (string Id, byte[] Bytes) Source(JsonObject a)
    {
        var render = Raw(a["source_render_id"]);
        var upload = S(a, "source_upload_id");
        if ((render is null) == (upload is null)) throw Bad("Give exactly one of source_render_id or source_upload_id.");
        var id = render ?? upload!;
        return (id, Picture(id));
    }

    /// <summary>The render a source id names, to carry its prompt and expert on; null for an upload.</summary>
    Render? SourceRender(string id)
    {
        lock (_books.Gate) return _books.Renders.GetValueOrDefault(id);
    }

    JsonObject RequestUpload(JsonObject a, string site)
    {
        var project = Project(a);
        var ticket = Books.Secret();
        var expires = DateTimeOffset.UtcNow.AddMinutes(15);
        lock (_books.Gate) _books.Tickets[ticket] = new Ticket(project, expires);
        return new JsonObject
        {
            ["upload_url"] = $"{site}/upload/{ticket}", ["method"] = "PUT", ["expires_at"] = expires.ToString("O"),
            ["max_bytes"] = Program.MaxUpload,
        };
    }

    JsonObject Describe(JsonObject a, string site)
    {
        var render = Raw(a["source_render_id"]);
        var upload = S(a, "source_upload_id");
        var url = S(a, "image_url");
        if (new[] { render, upload, url }.Count(x => x is not null) != 1)
            throw Bad("Give exactly one of source_upload_id, source_render_id or image_url.");
        byte[] bytes;
        if (url is not null)
        {
            // Only this service's own files can be read here: it reaches nothing else.
            var prefix = site + "/media/";
            lock (_books.Gate)
                bytes = url.StartsWith(prefix, StringComparison.Ordinal) && _books.Files.TryGetValue(url[prefix.Length..], out var m)
                    ? m.Bytes : throw Bad("image_url must be an image this service gave out.");
        }
        else bytes = Picture(render ?? upload!);
        var expert = S(a, "expert") is null ? null : Expert(a);
        using var image = Pictures.Load(bytes);
        return new JsonObject { ["prompt"] = Pictures.Describe(image, expert) };
    }

    static readonly string[] ConceptFrames =
    [
        "The design begins with {0} and lets it shape every decision that follows.",
        "{0} is felt from the approach, at the threshold and in the rooms within.",
        "Light is used to draw out {0}, changing through the day without losing clarity.",
        "Materials are chosen so that {0} feels honest, durable and close at hand.",
        "Each space answers {0} with a measured, human rhythm.",
        "Details stay quiet so that {0} carries the idea.",
        "Movement through the project keeps {0} in view, one framed moment after another.",
        "The result holds {0} together as a calm, legible whole.",
    ];

    static JsonObject Concept(JsonObject a)
    {
        var keywords = Trimmed(a, "keywords", 600, true);
        var length = I(a, "length") ?? 150;
        if (length is not (100 or 150 or 250)) throw Bad("length is 100, 150 or 250.");
        var designer = S(a, "designer") ?? "architect";
        if (designer is not ("architect" or "interior designer" or "landscape architect"))
            throw Bad("designer is architect, interior designer or landscape architect.");

        var terms = keywords.Split([',', ';', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length < 2) terms = keywords.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var article = "aeiou".Contains(designer[0]) ? "an" : "a";
        var sentences = new List<string> { $"As {article} {designer}, I see this project through {string.Join(", ", terms.Take(3))}." };
        var words = sentences[0].Split(' ').Length;
        for (var i = 0; words < length - 6; i++)
        {
            var s = string.Format(ConceptFrames[i % ConceptFrames.Length], terms[i % terms.Length]);
            s = char.ToUpperInvariant(s[0]) + s[1..];
            sentences.Add(s);
            words += s.Split(' ').Length;
        }
        var concept = string.Join(" ", sentences);
        return new JsonObject { ["concept"] = concept, ["words"] = words };
    }

    // ---- starting work: prices, limits and the books -----------------------

    /// <summary>
    /// Charges and starts one call. A key sent again gets its first answer and starts and charges nothing new;
    /// otherwise the price must be what confirm_credits says, and today's limit, the account's running starts
    /// and its balance must allow it.
    /// </summary>
    JsonObject Start(JsonObject a, int perRender, int renders, Func<string, JsonObject> begin)
    {
        var key = S(a, "idempotency_key");
        if (!Guid.TryParse(key, out _)) throw Bad("idempotency_key must be a UUID.");
        var confirm = I(a, "confirm_credits") ?? throw Bad("confirm_credits is required.");
        lock (_books.Gate)
        {
            if (_books.Answers.TryGetValue(key!, out var earlier)) return (JsonObject)earlier.DeepClone();
            var total = perRender * renders;
            if (confirm != total)
                throw new ToolError($"The price is now {total} credits for this call, not {confirm}. Nothing was spent.",
                    "VALIDATION_FAILED", total);
            var account = _books.Account;
            account.Roll();
            if (account.UsedToday + renders > account.DailyLimit)
                throw new ToolError($"Today's limit of {account.DailyLimit} renders is used up. It resets at midnight UTC.", "DAILY_LIMIT");
            if (_books.RunningJobs() >= account.ConcurrentLimit)
                throw new ToolError($"{account.ConcurrentLimit} renders are already running on this account. Try again when one finishes.",
                    "CONCURRENCY_LIMIT");
            if (account.Credits < total)
                throw new ToolError($"This needs {total} credits and the account has {account.Credits}.", "INSUFFICIENT_CREDITS");
            account.Credits -= total;
            account.UsedToday += renders;
            var answer = begin(key!);
            _books.Answers[key!] = (JsonObject)answer.DeepClone();
            return answer;
        }
    }

    /// <summary>A render on the books; its work runs after its queue time and render time. A failure refunds it.</summary>
    Render NewRender(string job, string tool, string prompt, string expert, string? engine, string? project, int credits,
        Func<Made> make, string media = "image", double queued = 0)
    {
        var seconds = _books.RenderSeconds * (media == "video" ? 2 : 1);
        var r = new Render
        {
            Id = _books.NextRenderId(), Job = job, Tool = tool, Prompt = prompt, Expert = expert, Engine = engine,
            ProjectId = project, Credits = credits, Media = media, Starts = DateTimeOffset.UtcNow.AddSeconds(queued),
        };
        r.Work = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(queued + seconds));
            return make();
        });
        r.Work.ContinueWith(_ =>
        {
            lock (_books.Gate) (_books.Account.Credits, r.Credits) = (_books.Account.Credits + r.Credits, 0);
        }, TaskContinuationOptions.OnlyOnFaulted);
        _books.Renders[r.Id] = r;
        return r;
    }

    Made Keep(Image<Rgba32> image)
    {
        using (image) return new Made(_books.Keep(Pictures.Encode(image, "png"), "png"), _books.Keep(Pictures.Thumb(image), "png"));
    }

    void PlanRequired(string what, string site)
    {
        lock (_books.Gate)
            if (!_books.Account.PaidTools)
                throw new ToolError($"{what} needs a paid plan: {site}/pricing", "PLAN_REQUIRED");
    }

    // ---- renders ---------------------------------------------------------

    JsonObject CreateRender(JsonObject a, string site)
    {
        var prompt = Trimmed(a, "prompt", 4000, true);
        var mode = S(a, "mode");
        if (mode is not (null or "staging" or "style_transfer")) throw Bad("mode is staging or style_transfer.");
        var expert = mode == "staging" ? "interior" : Expert(a);
        var engine = Engine(a);
        if (engine == "v5-studio") PlanRequired(EngineName(engine), site);
        var aspect = S(a, "aspect_ratio");
        if (aspect is not null && aspect != "auto" && !Pictures.Aspects.Contains(aspect))
            throw Bad($"aspect_ratio is auto or one of {string.Join(", ", Pictures.Aspects)}.");
        var seed = I(a, "seed");
        var count = I(a, "count") ?? 1;
        if (count is < 1 or > 4) throw Bad("count is 1 to 4.");

        var settings = a["settings"] as JsonObject ?? new JsonObject();
        var offered = SettingsFor(expert);
        foreach (var (name, value) in settings)
        {
            var setting = offered.FirstOrDefault(s => (string?)s!["name"] == name)
                          ?? throw Bad($"{name} is not a setting of {expert}.");
            if (!setting["values"]!.AsArray().Any(v => (string?)v!["value"] == value?.ToString()))
                throw Bad($"{value} is not a value of {name}.");
        }

        var references = new List<byte[]>();
        if (a["references"] is JsonArray refs)
        {
            if (refs.Count > MaxReferences(engine)) throw Bad($"{EngineName(engine)} takes up to {MaxReferences(engine)} references.");
            foreach (var r in refs.OfType<JsonObject>())
            {
                if (S(r, "mode") is { } role && !Roles.Contains(role)) throw Bad($"Unknown reference mode \"{role}\".");
                var id = S(r, "upload_id") ?? throw Bad("A reference needs its upload_id.");
                lock (_books.Gate) references.Add(_books.Uploads.TryGetValue(id, out var u) ? u.Bytes : throw Missing($"upload {id}"));
            }
        }
        if (mode == "style_transfer" && references.Count == 0) throw Bad("Style transfer needs a reference.");
        var project = Project(a);

        List<string> ids;
        if (a["sources"] is JsonArray list)
        {
            if (a.ContainsKey("source_upload_id") || a.ContainsKey("source_render_id")) throw Bad("Give sources or one source, not both.");
            ids = list.Select(n => Raw(n) ?? throw Bad("A source is an id.")).ToList();
            if (ids.Count is < 1 or > 8) throw Bad("A batch takes 1 to 8 sources.");
        }
        else ids = [Source(a).Id];
        if (ids.Count > 1 && count > 1) throw Bad("count works with one source; several sources make one render each.");
        var pictures = ids.Select(Picture).ToList();

        var renders = ids.Count > 1 ? ids.Count : count;
        int price;
        lock (_books.Gate) price = _books.EngineCredits[engine];
        var look = settings.ToJsonString();
        return Start(a, price, renders, job =>
        {
            var made = new List<Render>();
            for (var i = 0; i < renders; i++)
            {
                var bytes = pictures[ids.Count > 1 ? i : 0];
                // A seed given makes the same picture again; variations of one call differ from each other.
                var hash = Pictures.Hash(prompt, expert, engine, mode, look, seed?.ToString() ?? Guid.NewGuid().ToString(), i);
                var r = NewRender(job, "create_render", prompt, expert, engine, project, price, () =>
                {
                    using var source = Pictures.Load(bytes);
                    var tones = references.Select(b => { using var x = Pictures.Load(b); return Pictures.Average(x); }).ToList();
                    return Keep(Pictures.Render(source, prompt, expert, engine, mode, aspect, hash, settings, tones));
                }, queued: ids.Count > 1 ? i / 4 * _books.RenderSeconds : 0);
                r.Settings = (JsonObject)settings.DeepClone();
                made.Add(r);
            }
            if (ids.Count > 1)
            {
                var batch = new Batch("batch_" + Books.Secret(9), job, made);
                for (var i = 0; i < made.Count; i++) (made[i].BatchId, made[i].Position) = (batch.Id, i);
                _books.Batches[batch.Id] = batch;
                return new JsonObject { ["batch_id"] = batch.Id, ["total"] = renders, ["status"] = "running", ["credits"] = price * renders };
            }
            return renders == 1
                ? new JsonObject { ["render_id"] = made[0].Id, ["state"] = made[0].State, ["credits"] = price }
                : new JsonObject
                {
                    ["render_ids"] = new JsonArray(made.Select(r => (JsonNode)r.Id).ToArray()), ["credits"] = price * renders,
                };
        });
    }

    JsonObject View(Render r, string site)
    {
        var o = new JsonObject
        {
            ["render_id"] = r.Id, ["state"] = r.State, ["media"] = r.Media, ["prompt"] = r.Prompt, ["expert"] = r.Expert,
            ["engine"] = r.Engine, ["project_id"] = r.ProjectId, ["created_at"] = r.Created.ToString("O"),
            ["favorite"] = r.Favorite, ["published"] = r.Published, ["rating"] = r.Rating?.DeepClone(),
            ["open_in_prilalor"] = $"{site}/open/render/{r.Id}",
        };
        if (r.BatchId is { } batch) o["batch_id"] = batch;
        if (r.State == "succeeded")
        {
            o["image_url"] = $"{site}/media/{r.Work.Result.Image}";
            o["thumbnail_url"] = $"{site}/media/{r.Work.Result.Thumb}";
            o["credits_charged"] = r.Credits;
        }
        else if (r.State == "failed") o["error"] = r.Error;
        return o;
    }

    Render Find(JsonObject a, string key = "render_id")
    {
        var id = Raw(a[key]) ?? throw Bad($"{key} is required.");
        lock (_books.Gate) return _books.Renders.TryGetValue(id, out var r) ? r : throw Missing($"render {id}");
    }

    async Task<JsonObject> GetRenderAsync(JsonObject a, string site, CancellationToken ct)
    {
        var r = Find(a);
        var wait = Math.Clamp(I(a, "wait_seconds") ?? 0, 0, 60);
        // Held until it settles or the wait runs out, so a poller sleeps here and not in a loop.
        if (wait > 0 && !r.Work.IsCompleted)
            await Task.WhenAny(r.Work, Task.Delay(TimeSpan.FromSeconds(wait), ct));
        lock (_books.Gate) return View(r, site);
    }

    JsonObject BatchCard(JsonObject a, string site)
    {
        var id = S(a, "batch_id") ?? throw Bad("batch_id is required.");
        lock (_books.Gate)
        {
            var batch = _books.Batches.TryGetValue(id, out var b) ? b : throw Missing($"batch {id}");
            return new JsonObject
            {
                ["batch_id"] = batch.Id,
                ["status"] = batch.Items.All(r => r.Work.IsCompleted) ? "completed" : "running",
                ["total"] = batch.Items.Count,
                ["items"] = new JsonArray(batch.Items.Select(r =>
                {
                    var view = View(r, site);
                    var item = new JsonObject { ["position"] = r.Position, ["state"] = r.State, ["render_id"] = r.Id };
                    if (view["image_url"] is { } url) item["image_url"] = url.DeepClone();
                    if (view["error"] is { } error) item["error"] = error.DeepClone();
                    return (JsonNode)item;
                }).ToArray()),
            };
        }
    }

    // ---- library -----------------------------------------------------------

    JsonObject ListRenders(JsonObject a, string site)
    {
        var limit = Math.Clamp(I(a, "limit") ?? 20, 1, 20);
        var expert = S(a, "expert");
        lock (_books.Gate)
        {
            var all = _books.Renders.Values.Where(r => expert is null || r.Expert == expert);
            if (S(a, "scope") == "community")
            {
                var shared = all.Where(r => r.Published && r.State == "succeeded");
                shared = S(a, "sort") == "trending"
                    ? shared.OrderByDescending(r => (r.Favorite ? 1 : 0) + ((string?)r.Rating?["verdict"] == "up" ? 1 : 0)).ThenByDescending(r => r.Created)
                    : shared.OrderByDescending(r => r.Created);
                return new JsonObject
                {
                    ["renders"] = new JsonArray(shared.Take(limit).Select(r => (JsonNode)new JsonObject
                    {
                        ["render_id"] = r.Id, ["title"] = string.Join(' ', r.Prompt.Split(' ').Take(6)),
                        ["author"] = _books.Account.Name, ["expert"] = r.Expert,
                        ["image_url"] = $"{site}/media/{r.Work.Result.Image}", ["thumbnail_url"] = $"{site}/media/{r.Work.Result.Thumb}",
                        ["remix"] = new JsonObject { ["prompt"] = r.Prompt },
                    }).ToArray()),
                };
            }
            if (S(a, "media") is { } media) all = all.Where(r => r.Media == media);
            if (B(a, "favorite") == true) all = all.Where(r => r.Favorite);
            if (S(a, "project_id") is { } project) all = all.Where(r => r.ProjectId == project);
            if (S(a, "query") is { } query)
                all = all.Where(r => query.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .All(w => r.Prompt.Contains(w, StringComparison.OrdinalIgnoreCase)));
            return new JsonObject
            {
                ["renders"] = new JsonArray(all.OrderByDescending(r => r.Created).ThenByDescending(r => long.Parse(r.Id))
                    .Take(limit).Select(r => (JsonNode)View(r, site)).ToArray()),
            };
        }
    }

    JsonObject UpdateRender(JsonObject a)
    {
        var r = Find(a);
        var changes = new JsonArray();
        lock (_books.Gate)
        {
            if (B(a, "favorite") is { } favorite)
            {
                if (favorite != r.Favorite) changes.Add("favorite");
                r.Favorite = favorite;
            }
            if (a.ContainsKey("rating"))
            {
                if (a["rating"] is JsonObject rating)
                {
                    var verdict = S(rating, "verdict");
                    if (verdict is not ("up" or "down")) throw Bad("rating.verdict is up or down.");
                    if (rating["reasons"] is JsonArray reasons && reasons.Any(x => !Reasons.Contains((string?)x)))
                        throw Bad($"rating.reasons are from: {string.Join(", ", Reasons)}.");
                    if ((S(rating, "note") ?? "").Length > 500) throw Bad("rating.note is at most 500 characters.");
                    r.Rating = rating.DeepClone();
                }
                else r.Rating = null;
                changes.Add("rating");
            }
            if (B(a, "published") is { } published)
            {
                if (published && r.State != "succeeded") throw Bad("Only a finished render can be published.");
                if (published != r.Published) changes.Add("published");
                r.Published = published;
            }
            if (!a.ContainsKey("favorite") && !a.ContainsKey("rating") && !a.ContainsKey("published"))
                throw Bad("Nothing to change: give favorite, rating or published.");
            return new JsonObject
            {
                ["render_id"] = r.Id, ["changes"] = changes, ["favorite"] = r.Favorite, ["published"] = r.Published,
                ["rating"] = r.Rating?.DeepClone(),
            };
        }
    }

    JsonObject DownloadLink(JsonObject a, string site)
    {
        var ids = (a["render_ids"] as JsonArray ?? throw Bad("render_ids is required.")).Select(n => Raw(n) ?? throw Bad("A render id is a string.")).ToArray();
        if (ids.Length is < 1 or > 50) throw Bad("A link takes 1 to 50 renders.");
        var format = S(a, "format");
        if (format is not (null or "png" or "jpg" or "webp" or "dxf")) throw Bad("format is png, jpg, webp or dxf.");
        lock (_books.Gate)
        {
            foreach (var id in ids)
            {
                var r = _books.Renders.TryGetValue(id, out var found) ? found : throw Missing($"render {id}");
                if (r.State != "succeeded") throw Bad($"Render {id} has not finished.");
                if (format == "dxf" && r.Media != "image") throw Bad("A DXF is drawn from a picture, not a video.");
            }
            if (format == "dxf" && ids.Length != 1) throw Bad("A DXF is made from one render at a time.");
            var kind = format == "dxf" ? "dxf" : ids.Length > 1 ? "zip" : "render";
            var token = Books.Secret();
            var expires = DateTimeOffset.UtcNow.AddMinutes(15);
            _books.Links[token] = new Link(ids, kind, format, expires);
            return new JsonObject
            {
                ["url"] = $"{site}/dl/{token}", ["expires_at"] = expires.ToString("O"), ["kind"] = kind,
                ["count"] = ids.Length, ["format"] = format ?? "original",
            };
        }
    }

    // ---- edits and post actions -------------------------------------------

    static JsonObject Region(JsonObject a)
    {
        var region = a["region"] as JsonObject ?? throw Bad("region is required.");
        static bool Unit(double? v) => v is >= 0 and <= 1;
        if (region["box"] is JsonObject box)
        {
            double? x = D(box["x"]), y = D(box["y"]), w = D(box["width"]), h = D(box["height"]);
            if (!Unit(x) || !Unit(y) || !(w > 0) || !(h > 0) || x + w > 1.00001 || y + h > 1.00001)
                throw Bad("region.box is x, y, width and height in 0-1 image space.");
        }
        else if (region["polygon"] is JsonArray polygon)
        {
            if (polygon.Count is < 3 or > 64) throw Bad("region.polygon has 3 to 64 points.");
            if (polygon.Any(p => p is not JsonArray { Count: 2 } xy || !Unit(D(xy[0])) || !Unit(D(xy[1]))))
                throw Bad("region.polygon points are [x, y] in 0-1 image space.");
        }
        else throw Bad("region is a box or a polygon.");
        return region;
    }

    JsonObject EditImage(JsonObject a)
    {
        var erase = B(a, "erase") == true;
        var region = erase || a.ContainsKey("region") ? Region(a) : null;
        var prompt = erase ? "Erase" : Trimmed(a, "prompt", 4000, true);
        var engine = Engine(a);
        var (id, bytes) = Source(a);
        var project = Project(a);
        var from = SourceRender(id);
        int price;
        lock (_books.Gate) price = _books.EditCredits;
        return Start(a, price, 1, job =>
        {
            var r = NewRender(job, "edit_image", prompt, from?.Expert ?? "exterior", engine, project, price, () =>
            {
                using var source = Pictures.Load(bytes);
                return Keep(erase ? Pictures.Erase(source, region!) : Pictures.Edit(source, prompt, region));
            });
            return new JsonObject { ["render_id"] = r.Id, ["credits"] = price };
        });
    }

    JsonObject PostAction(string tool, JsonObject a, string site)
    {
        var verb = tool switch { "upscale_image" => "Upscale", "enhance_image" => "Enhance", "extend_image" => "Extend", _ => "Remove Background" };
        // Remove Background runs on any plan (and is charged); the others are for paid plans.
        if (tool != "remove_background") PlanRequired(verb, site);
        var (id, bytes) = Source(a);
        var project = Project(a);
        var aspect = S(a, "aspect_ratio");
        if (tool == "extend_image" && (aspect is null || !Pictures.Aspects.Contains(aspect)))
            throw Bad($"aspect_ratio is one of {string.Join(", ", Pictures.Aspects)}.");
        var creativity = I(a, "creativity") ?? 40;
        if (creativity is < 0 or > 100) throw Bad("creativity is 0 to 100.");
        var prompt = Trimmed(a, "prompt", 4000, false);
        var from = SourceRender(id);
        int price;
        lock (_books.Gate) price = _books.PostCredits[tool];
        return Start(a, price, 1, job =>
        {
            var r = NewRender(job, tool, prompt.Length > 0 ? prompt : from?.Prompt ?? verb, from?.Expert ?? "exterior",
                Books.DefaultEngine, project, price, () =>
                {
                    using var source = Pictures.Load(bytes);
                    return Keep(tool switch
                    {
                        "upscale_image" => Pictures.Upscale(source),
                        "enhance_image" => Pictures.Enhance(source, creativity, prompt),
                        "extend_image" => Pictures.Extend(source, aspect!, prompt),
                        _ => Pictures.RemoveBackground(source),
                    });
                });
            return new JsonObject { ["render_id"] = r.Id, ["credits"] = price };
        });
    }

    /// <summary>The free bakes: finished inside the call, kept as a new upload; the source is left as it was.</summary>
    JsonObject Bake(string tool, JsonObject a, string site)
    {
        var (_, bytes) = Source(a);
        var project = Project(a);
        Func<Image<Rgba32>, Image<Rgba32>> change;
        switch (tool)
        {
            case "crop_image":
                var crop = a["crop"] as JsonObject ?? throw Bad("crop is required.");
                double? x = D(crop["x"]), y = D(crop["y"]), w = D(crop["width"]), h = D(crop["height"]);
                if (x is not (>= 0 and < 1) || y is not (>= 0 and < 1) || !(w > 0) || !(h > 0) || x + w > 1.00001 || y + h > 1.00001)
                    throw Bad("crop is x, y, width and height as fractions of the image from its top left.");
                change = s => Pictures.Crop(s, x!.Value, y!.Value, w!.Value, h!.Value);
                break;
            case "flip_image":
                var flip = S(a, "flip");
                if (flip is not ("horizontal" or "vertical")) throw Bad("flip is horizontal or vertical.");
                change = s => Pictures.Flip(s, flip);
                break;
            default:
                var look = S(a, "look");
                if (look is null || !Pictures.Looks.Contains(look)) throw Bad($"look is one of {string.Join(", ", Pictures.Looks)}.");
                change = s => Pictures.Adjust(s, look);
                break;
        }
        using var source = Pictures.Load(bytes);
        using var result = change(source);
        var png = Pictures.Encode(result, "png");
        var id = Guid.NewGuid().ToString();
        var name = _books.Keep(png, "png");
        lock (_books.Gate) _books.Uploads[id] = new Upload(id, png, project, tool, name, DateTimeOffset.UtcNow);
        return new JsonObject
        {
            ["upload_id"] = id, ["image_url"] = $"{site}/media/{name}", ["width"] = result.Width, ["height"] = result.Height,
        };
    }

    JsonObject CreateVideo(JsonObject a, string site)
    {
        PlanRequired("Animate", site);
        var model = S(a, "model");
        if (model is not ("v2.0-flash" or "v2.0" or "v1.1")) throw Bad("model is v2.0-flash, v2.0 or v1.1.");
        var camera = S(a, "camera_movement") ?? "auto";
        var moves = camera.Split(',');
        if (camera is not ("auto" or "static") && (moves.Length > 2 || moves.Any(m => !Moves.Contains(m))))
            throw Bad("camera_movement is auto, static or up to two moves joined with a comma.");
        var motion = S(a, "motion") ?? "auto";
        if (motion is not ("auto" or "subtle" or "balanced" or "dynamic")) throw Bad("motion is auto, subtle, balanced or dynamic.");
        var cinematic = B(a, "cinematic") == true;
        if (cinematic && model != "v1.1") throw Bad("Cinematic is a v1.1 look.");
        int? seconds = model == "v1.1" ? null : I(a, "duration_seconds");
        if (model != "v1.1" && seconds is not (10 or 15)) throw Bad("duration_seconds is 10 or 15 for this model.");
        var prompt = Trimmed(a, "prompt", 4000, false);
        var (id, bytes) = Source(a);
        byte[]? end = null;
        if (a["end_frame"] is JsonObject e)
            end = Picture(Raw(e["render_id"]) ?? S(e, "upload_id") ?? throw Bad("end_frame is {render_id} or {upload_id}."));
        var project = Project(a);
        var from = SourceRender(id);
        int price;
        lock (_books.Gate) price = _books.VideoCredits[(cinematic ? "v1.1-cinematic" : model, seconds)];
        return Start(a, price, 1, job =>
        {
            var r = NewRender(job, "create_video", prompt.Length > 0 ? prompt : from?.Prompt ?? "Animate", from?.Expert ?? "exterior",
                model, project, price, () =>
                {
                    using var source = Pictures.Load(bytes);
                    using var last = end is null ? null : Pictures.Load(end);
                    const int fps = 4;
                    var (frames, w, h) = Pictures.Frames(source, last, camera, motion, seconds ?? (cinematic ? 10 : 8), fps);
                    return new Made(_books.Keep(Files.Mp4(frames, w, h, fps), "mp4"), _books.Keep(Pictures.Thumb(source), "png"));
                }, media: "video");
            return new JsonObject { ["render_id"] = r.Id, ["credits"] = price };
        });
    }

    // ---- projects ----------------------------------------------------------

    JsonObject ProjectView(Project p, string site, bool count) => new()
    {
        ["project_id"] = p.Id, ["name"] = p.Name, ["open_in_prilalor"] = $"{site}/open/project/{p.Id}",
        ["created_at"] = p.Created.ToString("O"),
        ["renders"] = count ? _books.Renders.Values.Count(r => r.ProjectId == p.Id) : null,
    };

    JsonObject ListProjects(JsonObject a, string site)
    {
        var limit = Math.Clamp(I(a, "limit") ?? 30, 1, 30);
        var cursor = S(a, "cursor");
        var from = 0;
        if (cursor is not null && !(cursor.StartsWith('p') && int.TryParse(cursor[1..], out from))) throw Bad("That cursor is not one this list gave.");
        lock (_books.Gate)
        {
            var all = _books.Projects.Values.OrderByDescending(p => p.Created).ToList();
            var page = all.Skip(from).Take(limit).ToList();
            return new JsonObject
            {
                ["projects"] = new JsonArray(page.Select(p => (JsonNode)ProjectView(p, site, true)).ToArray()),
                ["next_cursor"] = from + limit < all.Count ? $"p{from + limit}" : null,
            };
        }
    }

    JsonObject GetProject(JsonObject a, string site)
    {
        var id = Project(a) ?? throw Bad("project_id is required.");
        var limit = Math.Clamp(I(a, "limit") ?? 20, 1, 20);
        lock (_books.Gate)
        {
            var o = ProjectView(_books.Projects[id], site, false);
            o["renders"] = new JsonArray(_books.Renders.Values.Where(r => r.ProjectId == id).OrderByDescending(r => r.Created)
                .Take(limit).Select(r => (JsonNode)View(r, site)).ToArray());
            return o;
        }
    }

    Project MakeProject(string name)
    {
        var today = DateTimeOffset.UtcNow.AddDays(-1);
        _books.ProjectsMade.RemoveAll(t => t < today);
        if (_books.ProjectsMade.Count >= 20) throw new ToolError("20 projects were made today, the most a day takes.", "PROJECT_LIMIT");
        _books.ProjectsMade.Add(DateTimeOffset.UtcNow);
        var p = new Project { Id = Guid.NewGuid().ToString(), Name = name };
        _books.Projects[p.Id] = p;
        return p;
    }

    JsonObject CreateProject(JsonObject a, string site)
    {
        var name = Trimmed(a, "name", 120, true);
        lock (_books.Gate) return ProjectView(MakeProject(name), site, true);
    }

    JsonObject UpdateProject(JsonObject a, string site)
    {
        var id = Project(a) ?? throw Bad("project_id is required.");
        var name = Trimmed(a, "name", 120, true);
        lock (_books.Gate)
        {
            _books.Projects[id].Name = name;
            return ProjectView(_books.Projects[id], site, true);
        }
    }

    // ---- workflows ---------------------------------------------------------

    JsonObject WorkflowView(Workflow w, string site) => new()
    {
        ["workflow_id"] = w.Id, ["name"] = w.Name, ["description"] = w.Description, ["kind"] = w.Kind, ["product"] = w.Product,
        ["tags"] = new JsonArray(w.Tags.Select(t => (JsonNode)t).ToArray()), ["visibility"] = w.Visibility,
        ["cover_url"] = w.Cover is null ? null : $"{site}/media/{w.Cover}", ["open_in_prilalor"] = $"{site}/open/workflow/{w.Id}",
    };

    JsonObject ListWorkflows(JsonObject a, string site)
    {
        var scope = S(a, "scope");
        if (scope is not (null or "featured" or "verified" or "public" or "mine")) throw Bad("scope is featured, verified, public or mine.");
        var limit = Math.Clamp(I(a, "limit") ?? 24, 1, 24);
        var tag = S(a, "tag");
        lock (_books.Gate)
        {
            var found = _books.Workflows.Values.Where(w => scope switch
            {
                "featured" => w.Visibility == "featured",
                "verified" => w.Visibility == "verified",
                "public" => w.Visibility != "private",
                "mine" => w.Mine,
                _ => w.Mine || w.Visibility != "private",
            });
            if (tag is not null) found = found.Where(w => w.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
            return new JsonObject { ["workflows"] = new JsonArray(found.Take(limit).Select(w => (JsonNode)WorkflowView(w, site)).ToArray()) };
        }
    }

    JsonObject UseWorkflow(JsonObject a, string site)
    {
        var id = S(a, "workflow_id") ?? throw Bad("workflow_id is required.");
        lock (_books.Gate)
        {
            var w = _books.Workflows.TryGetValue(id, out var found) && (found.Mine || found.Visibility != "private")
                ? found : throw Missing($"workflow {id}");
            var project = MakeProject(w.Name);
            return new JsonObject
            {
                ["workflow_id"] = w.Id, ["project_id"] = project.Id, ["name"] = project.Name, ["product"] = w.Product,
                ["open_in_prilalor"] = $"{site}/open/project/{project.Id}", ["engine"] = w.Engine, ["expert"] = w.Expert,
                ["prompt"] = w.Prompt, ["settings"] = w.Settings.DeepClone(),
            };
        }
    }

    JsonObject SaveWorkflow(JsonObject a, string site)
    {
        Project(a);
        _ = S(a, "project_id") ?? throw Bad("project_id is required.");
        var ids = (a["render_ids"] as JsonArray ?? throw Bad("render_ids is required.")).Select(n => Raw(n) ?? throw Bad("A render id is a string.")).ToList();
        if (ids.Count is < 1 or > 50) throw Bad("A workflow takes 1 to 50 renders.");
        var name = Trimmed(a, "name", 120, true);
        lock (_books.Gate)
        {
            var renders = ids.Select(id => _books.Renders.TryGetValue(id, out var r) && r.State == "succeeded" ? r
                : throw Bad($"Render {id} is not a finished render of this account.")).ToList();
            var first = renders[0];
            var w = new Workflow
            {
                Id = Guid.NewGuid().ToString(), Name = name, Mine = true, Visibility = B(a, "public") == true ? "public" : "private",
                Prompt = first.Prompt, Expert = first.Expert, Engine = first.Engine ?? Books.DefaultEngine,
                Settings = (JsonObject)first.Settings.DeepClone(), Cover = first.Work.Result.Thumb, Description = first.Prompt,
                Tags = [first.Expert],
            };
            _books.Workflows[w.Id] = w;
            return new JsonObject
            {
                ["workflow_id"] = w.Id, ["name"] = w.Name, ["visibility"] = w.Visibility, ["open_in_prilalor"] = $"{site}/open/workflow/{w.Id}",
            };
        }
    }
}
