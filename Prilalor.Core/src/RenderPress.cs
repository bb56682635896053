using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using System.Security.Cryptography;
using System.Text;
using static Prilalor.Core.NextStep;

namespace Prilalor.Core;

/// <summary>
/// Collect images. Render, Staging, Style Transfer. This is the engine only: no UI.
/// </summary>
/// <remarks>
/// Render is the one tool that takes many images: it sends the sources as one batch when it
/// holds more than one image. An action sends one call per image, the queue watching the
/// pressed jobs it remembers.
/// </remarks>
internal static partial class RenderPress
{
    public static readonly string[] Modes = RenderJob.Modes
        .Concat(["staging", "style transfer"]).ToArray();

    public const int MaxBatch = 8;
    public const int MaxVariations = 4;
    public const int MaxReferences = 15;
    public const int MaxUploadsPerHour = 30;
    public const string Staging = "staging";
    public const string StyleTransfer = "style_transfer";
    public const string ModeEngine = "v4.5-ultra";

    // The ways Collect can end that are not a failure: nothing is wrong, nothing new will start.
    // An item error that says something else is shown word for word, so Removed must stay a
    // sentence a person can read.
    public const string EarlierMayRunCode = "EARLIER_MAY_RUN";
    public const string EarlierMayRunText =
        "An earlier press of this may still be running on prilalor; nothing new started.";
    public const string EarlierMayRunItem =
        EarlierMayRunText + " If it finishes, it appears in your prilalor library.";
    public const string Removed = "Removed before it started. Nothing was charged.";
    public const string LostWhileRendering =
        "Lost the connection while it rendered. It may still finish on prilalor, and then it appears in your prilalor library.";
    public const string RateLimitedWhileRendering =
        "prilalor asked this plug-in to slow down while it waited. The render keeps going on prilalor, and then it appears in your prilalor library.";
    public const string SlotWaitCode = "SLOT_WAIT_LIMIT";
    public const string SlotWaitGivenUp =
        "Every render slot on your account stayed in use for 30 minutes, so this did not start and nothing was charged. Press Run again when one is free.";
    public const string MayHaveStarted =
        "The connection dropped as this was sent, so prilalor may have started it. If it did, it appears in your prilalor library.";
    public const string FaultMayHaveStarted =
        "prilalor hit a problem as this was sent, so it may have started it. If it did, it appears in your prilalor library.";
    public const string StartUncertainCode = "START_UNCERTAIN";

    /// <summary>
    /// Run the collected list through an action: one call per image, at most two followed at once.
    /// </summary>
    public static async Task<PressResult> RunActionAsync(PrilalorApi api, RenderQueue queue, ResultCache cache,
        IReadOnlyList<PressSource> sources, PressAction action, int perItem,
        string folder, Action<PressProgress> progress, Action<PendingWork> started,
        CancellationToken ct, RenderEvents? events = null,
        PressKeys? keys = null)
    {
        keys ??= new PressKeys();
        var earlier = keys.TakenSoFar();
        var stop = new ActionWork(action).Check(sources);
        if (stop != null) throw new InvalidOperationException(stop);

        var run = new Run(api, cache, events ?? Services.Events, folder, progress, sources.Count);
        for (var i = 0; i < sources.Count; i++)
            run.Queue(i, new RenderDetails(action.Prompt, action.Verb, action.Engine, sources[i].Name), sources[i]);

        // Every call the queue may still drop (it drops nothing that is running) costs nothing.
        // A call that prilalor accepted watches its render apart from the queue, so finishing later
        // never holds the next call back.
        try
        {
            await queue.RunAsync(async slot =>
            {
                run.Stage(Stage.Uploading);

                var ids = new List<CallSource>();
                foreach (var s in sources)
                    ids.Add(s.RenderId is { } done
                        ? new CallSource(null, done)
                        : new CallSource(await UploadOnceAsync(api, s.Bytes(), keys, slot, s.Captured).ConfigureAwait(false), null));

                run.Stage(Stage.Rendering);

                var running = new List<Task>();
                for (var i = 0; i < sources.Count; i++)
                {
                    while (running.Count >= 2) running.Remove(await Task.WhenAny(running).ConfigureAwait(false));

                    // Keys are taken per index, so a press sent again reuses the same key for the
                    // same image and is not charged twice.
                    var key = keys.For(i);
                    // The loop index is copied so the retry lambda sees this call, not the value
                    // after the loop moved on.
                    var call = i;
                    var source = ids[i];
                    ActionStart start;
                    try
                    {
                        start = await Transient.RetryAsync(() => keys.SendAsync(call,
                            () => action.StartAsync(api, source, perItem, key, slot), slot), slot).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is not OperationCanceledException || !slot.IsCancellationRequested)
                    {
                        var refusal = PriceRefusal(e, 1, sources.Count);
                        // A failure on the first call throws for the whole press; later failures
                        // only mark the unsent images and keep what was started.
                        if (i == 0)
                            throw keys.AnyMayHaveStarted ? StartUncertain(e, UncertainAfter(e, refusal, slot))
                                : earlier.Contains(i) && !IsJobFailure(e) ? EarlierMayRun(UncertainAfter(e, refusal, slot))
                                : refusal;
                        // Every image from this one on is one call of one render, so the sizes are
                        // all 1.
                        run.FailUnsent(i, Enumerable.Repeat(1, sources.Count - i).ToList(), i, keys, earlier,
                            "Not started, nothing spent on it: " + RenderJob.Explain(refusal));
                        // Images after a failure are not sent; they are already marked by
                        // FailUnsent.
                        break;
                    }

                    // A render id means prilalor is still working; an image url with a result id
                    // means it finished in the call and only needs saving.
                    if (start.RenderId is { } renderId)
                    {
                        started(new PendingWork("render", renderId, 1));
                        running.Add(run.FollowOneAsync(i, renderId, slot));
                    }
                    else if (start.ImageUrl is { } url && start.ResultId is { } resultId)
                        running.Add(run.FinishImageAsync(i, resultId, url, slot));
                    else
                        run.FailOne(i, "prilalor did not answer with a result. Press Run again.");
                }
                // The slot is held until every followed render settles.
                await Task.WhenAll(running).ConfigureAwait(false);
                return true;
            }, () => run.Stage(Stage.Queued), ct, sources.Count > 1).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // FailRest words each render by whether prilalor accepted it before the throw.
            run.FailRest(e, ct);
            throw;
        }
        return run.Result();
    }

    /// <summary>
    /// Read the mode out of a word: Staging, Style Transfer, or a mode the render knows. An
    /// unknown word gives null.
    /// </summary>
    public static (string Expert, string? Mode)? ParseMode(string? text)
    {
        // Case, hyphens and underscores are ignored, so "Style-Transfer" and "style_transfer" read
        // alike.
        var word = (text ?? "").Trim().ToLowerInvariant().Replace('-', ' ').Replace('_', ' ');
        // Staging always uses the interior expert; style transfer always uses exterior.
        if (word == Staging) return ("interior", Staging);
        if (word == "style transfer") return ("exterior", StyleTransfer);

        var code = RenderJob.NormalizeMode(word);
        return code == null ? null : (code, null);
    }

    /// <summary>What the price is asked for: a mode costs linked to its engine, v4.5-ultra.</summary>
    public static (string Expert, string? Engine) PriceQuery(RenderBrief b) => b.Mode switch
    {
        Staging => ("interior", ModeEngine),
        StyleTransfer => (b.Expert, b.Engine ?? ModeEngine),
        _ => (b.Expert, b.Engine)
    };

    internal static string? EngineSent(RenderBrief b) => PriceQuery(b).Engine;

    /// <summary>
    /// How many calls a press sends, and how many renders each call makes. One source with
    /// variations is one call; anything else is split into calls of at most
    /// <see cref="MaxBatch"/> sources, as even in size as they can be.
    /// </summary>
    public static PressPlan Plan(int sources, int variations, int perRender)
    {
        // Zero or one source is one call; the variations become its renders, and a count below 1
        // is raised to 1.
        if (sources <= 1)
        {
            var n = Math.Max(1, variations);
            return new PressPlan(n, perRender, new[] { n });
        }
        // Ceiling division gives the fewest calls of at most MaxBatch; e.g. 19 sources: (19+7)/8 =
        // 3 calls.
        var batches = (sources + MaxBatch - 1) / MaxBatch;
        return new PressPlan(sources, perRender,
            Enumerable.Range(0, batches).Select(i => sources / batches + (i < sources % batches ? 1 : 0)).ToArray());
    }

    /// <summary>
    /// The ways a render is refused before it costs anything, each worded as a fix
    /// (<see cref="NextStep"/>).
    /// </summary>
    public static string? Check(IReadOnlyList<PressSource> sources, RenderBrief b)
    {
        if (string.IsNullOrWhiteSpace(b.Prompt))
            return Say("Add a Prompt: say what to render.");
        // Variations must be 1 to MaxVariations; this is checked before the rules that use it.
        if (b.Variations is < 1 or > MaxVariations)
            return $"Variations is 1 to {MaxVariations}.";
        // Variations with several sources would multiply the renders beyond what Plan sends, so
        // the two are refused together.
        if (b.Variations > 1 && sources.Count > 1)
            return "Variations work on one Source. A list of sources is a batch already: one render each.";
        if (b.Variations > 1 && b.Mode != null)
            return ModeName(b.Mode) + " makes one render a source: set Variations to 1.";
        if (b.Mode == StyleTransfer && b.References.Count == 0)
            return Say("Style Transfer needs a Reference: connect the image to take the style from, from prilalor Reference.");
        if (b.References.Count > MaxReferences)
            return $"prilalor takes up to {MaxReferences} references.";

        // The hourly upload cap is checked before anything is sent, so a long list is refused
        // without spending anything.
        var uploads = Uploads(sources, b);
        if (uploads > MaxUploadsPerHour)
            return $"This press would upload {uploads} images, and prilalor takes {MaxUploadsPerHour} an hour. Render a shorter list.";
        return null;
    }

    /// <summary>How many images a press uploads: one per distinct source file, one per reference.</summary>
    internal static int Uploads(IReadOnlyList<PressSource> sources, RenderBrief b)
        => sources.Select((s, i) => s.RenderId != null ? null
                                  : s.Path ?? $"capture {i}")
            .Where(key => key != null).Distinct().Count()
        + b.References.Select(r => r.Image.Path).Distinct().Count();

    internal static string ModeName(string mode) => mode switch
    {
        Staging => "Staging",
        StyleTransfer => "Style Transfer",
        _ => "prilalor Render",
    };

    /// <summary>
    /// Everything a press sends, reduced to one key: the prompt, the mode, the engine, the seed,
    /// the count, the sampling controls, the references and the Sources. A setting missing from
    /// it would serve a stale result after the setting changed.
    /// </summary>
    public static string InputsHash(RenderBrief b, IEnumerable<string> sourceKeys)
    {
        // Parts are joined with a newline; the order of this list is part of the key, so
        // reordering it changes every remembered hash.
        var parts = new List<string>
        {
            b.Prompt.Trim(),
            b.Expert,
            b.Mode ?? "",
            b.Engine ?? "",
            b.Seed?.ToString() ?? "",
            b.Variations.ToString(),
            string.Join(";", b.Settings.Values.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value)),
            // The references change the image, so they are part of what was rendered; a press with
            // different references must not serve a result remembered for the last ones. Each one is
            // its file (and modified time, so a replaced file is a replaced reference) and its role.
            string.Join(";", b.References.Select(r => FileKey(r.Image.Path) + "|" + r.Role)),
            string.Join(";", sourceKeys),
        };
        using var sha = SHA256.Create();
        // Only the first 16 hex characters (64 bits) of the SHA-256 are kept, lower-cased, so keys
        // stay short and compare the same whatever the case.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\n", parts))))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// The key of a file: its path and modified time, so the same file rendered again matches
    /// and an edited one does not.
    /// </summary>
    public static string FileKey(string path)
    {
        try
        {
            // A missing file keys on its path alone, so it still matches itself, but a later edit
            // is not seen until the file exists.
            return File.Exists(path) ? $"{path}@{File.GetLastWriteTimeUtc(path).Ticks}" : path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return path;
        }
    }

    public static string Status(PressProgress p)
    {
        // One render shows the plain stage; only a multi-render press shows counts.
        if (p.Total <= 1) return StageText.Status(p.Stage);

        return p.Stage switch
        {
            // Another press' renders hold every queue slot; this one is waiting its turn.
            Stage.Queued => "Waiting for the prilalor renders already running here: these run together.",
            Stage.Uploading => "Uploading the images to prilalor…",
            _ => $"Rendering on prilalor: {p.Done} of {p.Total} done. prilalor runs up to 4 at once.",
        };
    }

    /// <summary>The short word beside the bar.</summary>
    public static string Label(PressProgress p)
        => p.Total > 1 && p.Stage >= Stage.Rendering
            ? $"{p.Done} of {p.Total} done"
            : StageText.Label(p.Stage);

    /// <summary>
    /// A start refused for prilalor's price (VALIDATION_FAILED with the credits of the call),
    /// restated as the price of one render for the whole press.
    /// </summary>
    internal static Exception PriceRefusal(Exception e, int inCall, int renders)
    {
        // Only a VALIDATION_FAILED that carries credits, and a call with at least one render, is
        // read as a price change; anything else passes through as it was.
        if (e is PrilalorException { Code: "VALIDATION_FAILED", Credits: { } perCall } && inCall > 0)
            return new PriceChangedException((perCall + inCall - 1) / inCall, renders);
        return e;
    }

    /// <summary>
    /// A start refused before anything else in the press arrived, while an earlier press of it
    /// may already be on prilalor.
    /// </summary>
    internal static PrilalorException EarlierMayRun(Exception? after)
        => new(EarlierMayRunText + (after == null ? " Asked again, the connection dropped."
                : $" Then {AfterNoAnswer(after)}.")
            + " If it finishes, it appears in your prilalor library; pressing this again sends the same request, so it is not charged twice.",
            EarlierMayRunCode, null, after);

    /// <summary>An answer about the press itself, not about a render: a price change, a busy or limited account.</summary>
    internal static bool IsGateRefusal(Exception e) => e is PriceChangedException
        || e is PrilalorException { Code: "CONCURRENCY_LIMIT" or SlotWaitCode or "DAILY_LIMIT" or "RATE_LIMITED" }
            or PrilalorException { Code: "VALIDATION_FAILED", Credits: not null };

    /// <summary>A render prilalor settled as failed, after it accepted the start. The render is known not to have survived.</summary>
    internal static bool IsJobFailure(Exception e) => e is PrilalorException { Code: "RENDER_FAILED" };

    /// <summary>
    /// The renders for the images listed, in the order they are listed, all at the same settings
    /// (prompt, mode, engine, seed, count), sent in the calls <see cref="Plan"/> makes, and every
    /// finished picture saved to <paramref name="folder"/>.
    /// </summary>
    public static async Task<PressResult> RunAsync(PrilalorApi api, RenderQueue queue, ResultCache cache,
        IReadOnlyList<PressSource> sources, RenderBrief brief, int perRender,
        string folder, Action<PressProgress> progress, Action<PendingWork> started, CancellationToken ct,
        RenderEvents? events = null, CancellationToken waitCancel = default,
        Action<IReadOnlyList<long>>? queuedJobs = null, PressKeys? keys = null)
    {
        // An empty list would build a plan of one render with no source, so it is refused first.
        if (sources.Count == 0)
            throw new InvalidOperationException("Nothing to render: connect a Source, or leave it empty to render the view.");
        var stop = Check(sources, brief);
        if (stop != null) throw new InvalidOperationException(stop);

        var plan = Plan(sources.Count, brief.Variations, perRender);
        keys ??= new PressKeys();
        var earlier = keys.TakenSoFar();
        var run = new Run(api, cache, events ?? Services.Events, folder, progress, plan.Renders) { Brief = brief };
        // The mode, when set, stands in for the expert in the job's shown details.
        var details = new RenderDetails(brief.Prompt, brief.Mode ?? brief.Expert, brief.Engine, Name(0));
        for (var i = 0; i < plan.Renders; i++)
            run.Queue(i, details with { ViewName = Name(i) }, Source(i));
        // Jobs are reported before the queue wait, so the window can list them while queued.
        queuedJobs?.Invoke(run.Jobs);

        try
        {
            await queue.RunAsync(async slot =>
            {
                // A stop while queued ends here, before any upload is spent.
                waitCancel.ThrowIfCancellationRequested();
                run.Stage(Stage.Uploading);

                var ids = new List<CallSource>();
                foreach (var s in sources)
                    ids.Add(s.RenderId is { } done
                        ? new CallSource(null, done)
                        : new CallSource(await UploadOnceAsync(
                            api, s.Bytes(), keys, slot, s.Captured)
                            .ConfigureAwait(false), null));

                var refs = new List<CallReference>();
                foreach (var r in brief.References)
                {
                    // A reference is checked on disk before reading, so a missing file fails with
                    // its path named.
                    if (!File.Exists(r.Image.Path))
                        throw new InvalidOperationException("A Reference image is not on this computer: " + r.Image.Path);
                    refs.Add(new CallReference(await UploadOnceAsync(
                        api, File.ReadAllBytes(r.Image.Path), keys, slot).ConfigureAwait(false), r.Role));
                }

                run.Stage(Stage.Rendering);

                var offset = 0;
                for (var callNo = 0; callNo < plan.Calls.Count; callNo++)
                {
                    var n = plan.Calls[callNo];
                    // A full batch, or the image alone; the rest of the list is the next call.
                    var callIds = sources.Count == 1 ? ids : ids.Skip(offset).Take(n).ToList();
                    var source = Source(offset);

                    // Each call asks for exactly the renders it is sent for.
                    var call = new RenderCall(
                        Prompt: brief.Prompt.Trim(), Expert: brief.Expert,
                        Engine: EngineSent(brief), Mode: brief.Mode,
                        Sources: callIds, Count: sources.Count == 1 ? n : 1,
                        References: refs,
                        Settings: brief.Settings.Values,
                        ConfirmCredits: perRender * n, AspectRatio: RenderJob.AspectFor(source.Width, source.Height),
                        Seed: brief.Seed);
                    var key = keys.For(callNo);
                    // Allows a stop or close to remove this press before prilalor receives a start call.
                    RenderStart start;
                    try
                    {
                        // Checked again right before the start call, so a stop after uploads still
                        // sends nothing.
                        waitCancel.ThrowIfCancellationRequested();
                        start = await StartWhenFreeAsync(() => Transient.RetryAsync(
                            () => keys.SendAsync(callNo, () => api.StartAsync(call, key, slot), slot), slot),
                            waiting => run.Stage(waiting ? Stage.Queued : Stage.Rendering), waitCancel, slot).ConfigureAwait(false);
                    }
                    catch (Exception e) when (e is not OperationCanceledException || !slot.IsCancellationRequested)
                    {
                        // A quit is a cancel from the waiting stop, not from the slot.
                        var quit = e is OperationCanceledException && waitCancel.IsCancellationRequested;
                        var refusal = PriceRefusal(e, n, plan.Renders);
                        // Nothing in this press has been sent yet; no credits are spent.
                        if (offset == 0)
                        {
                            var maybeStarted = keys.AnyMayHaveStarted;
                            // A refusal on a call an earlier press already sent is shown as
                            // possibly running there, unless prilalor said the render failed.
                            if (!maybeStarted && !quit && earlier.Contains(callNo) && !IsJobFailure(e))
                                throw EarlierMayRun(UncertainAfter(e, refusal, slot));
                            // A plain quit with nothing possibly started rethrows the cancel as it
                            // came.
                            if (quit && !maybeStarted) throw;
                            throw maybeStarted ? StartUncertain(e, quit ? e : UncertainAfter(e, refusal, slot)) : refusal;
                        }
                        // Calls from this one on are marked with their own sizes; the ones before
                        // were accepted and keep their results.
                        run.FailUnsent(offset, plan.Calls.Skip(callNo).ToList(), callNo, keys, earlier,
                            quit ? Removed : "Not started, nothing spent on it: " + RenderJob.Explain(refusal));
                        break;
                    }

                    if (start.BatchId is { } batchId)
                    {
                        // One watched piece of work, one batch to renew, however many images it was sent with.
                        started(new PendingWork("batch", batchId, n));
                        // Batches are followed in turn within the slot, so the next call waits for
                        // this batch to settle.
                        await run.FollowBatchAsync(batchId, offset, n, slot).ConfigureAwait(false);
                    }
                    else
                    {
                        // No batch was made: each render is followed on its own.
                        foreach (var render in start.RenderIds) started(new PendingWork("render", render, 1));
                        await run.FollowRendersAsync(start.RenderIds, offset, n, slot).ConfigureAwait(false);
                    }
                    // Offset moves by the call's size so the next call's renders index after
                    // these.
                    offset += n;
                }
                return true;
            }, () => run.Stage(Stage.Queued), ct, plan.Renders > 1, waitCancel).ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException && waitCancel.IsCancellationRequested
            && (keys.AnyMayHaveStarted || earlier.Count > 0))
        {
            // Left while a start was uncertain: sometimes the server had it. Nothing new is sent.
            var told = keys.AnyMayHaveStarted ? StartUncertain(e, e) : EarlierMayRun(e);
            run.FailRest(told, ct);
            throw told;
        }
        catch (Exception e)
        {
            if (e is OperationCanceledException && waitCancel.IsCancellationRequested)
                run.FailRest(Removed);
            else
                run.FailRest(e, ct);
            throw;
        }

        return run.Result();

        string? Name(int i) => Source(i).Name;
        // A single source fills every variation's render, so every index maps to source 0.
        PressSource Source(int i) => sources.Count == 1 ? sources[0] : sources[i];
    }

    /// <summary>
    /// The question asking again, worded the same way wherever a press is asked about, with the
    /// library said first.
    /// </summary>
    public static string RunAgainQuestion(PressPlan plan) =>
        $"A {plan.Noun} from the last {plan.Verb} may still be on prilalor: the connection dropped, or prilalor hit a problem, before it said whether it started. " +
        $"Look in prilalor Library first.\n\n{plan.Verb} again? A new {plan.Noun} is charged.";

    /// <summary>
    /// Finish what a press started but did not see finish. A render is watched until prilalor settles
    /// it, a batch until prilalor finishes it, and a finished picture is saved to
    /// <paramref name="folder"/>.
    /// </summary>
    public static async Task<PressResult> ResumeAsync(PrilalorApi api, RenderQueue queue, ResultCache cache,
        IReadOnlyList<PendingWork> pending, IReadOnlyList<string> names,
        string folder, Action<PressProgress> progress, CancellationToken ct,
        RenderEvents? events = null, RenderDetails? details = null,
        Action<IReadOnlyList<long>>? queuedJobs = null, bool followsEarlier = false)
    {
        // Follow the work first: the press is shown the renders, and the queue waits its turn.
        var total = pending.Sum(p => p.Count);
        var run = new Run(api, cache, events ?? Services.Events, folder, progress, total);
        for (var i = 0; i < total; i++)
        {
            // Renders beyond the names given are called "view".
            var name = i < names.Count ? names[i] : "view";
            run.Queue(i, details is null ? new RenderDetails(null, null, null, name) : details.Value with { ViewName = name }, null);
        }
        queuedJobs?.Invoke(run.Jobs);

        try
        {
            await queue.RunAsync(async slot =>
            {
                run.Stage(Stage.Rendering);
                var offset = 0;
                foreach (var work in pending)
                {
                    if (work.Kind == "batch")
                        await run.FollowBatchAsync(work.Id, offset, work.Count, slot).ConfigureAwait(false);
                    else
                        await run.FollowRendersAsync([work.Id], offset, 1, slot).ConfigureAwait(false);
                    // Offsets follow the pending order, so names line up only when given in that
                    // order.
                    offset += work.Count;
                }
                return true;
            }, () => run.Stage(Stage.Queued), ct, total > 1).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            run.FailRest(e, ct);
            throw;
        }

        var result = run.Result() with { FollowsEarlierWork = followsEarlier };
        // The result is reported so remembered keys can be updated for what finished and what
        // still runs.
        RememberedKeys.Report(result);
        return result;
    }

    /// <summary>Upload an image once per press: the same bytes sent again reuse the id of the first upload.</summary>
    internal static async Task<string> UploadOnceAsync(PrilalorApi api, byte[] bytes,
        PressKeys keys, CancellationToken ct, bool capture = false)
    {
        // The key is the hash of the bytes, not the path, so two paths holding the same image
        // share one upload within the press.
        var hash = Convert.ToBase64String(SHA256.HashData(bytes));
        // A hash already in keys returns its id with no call; the id is recorded only after the
        // upload succeeds, so a failed upload is tried again next time.
        if (keys.Upload(hash) is { } taken) return taken;
        var id = await api.UploadAsync(bytes, ct, capture).ConfigureAwait(false);
        keys.Uploaded(hash, id);
        return id;
    }

    internal static string WaitStopped(Exception e, CancellationToken ct)
        => Transient.Is(e, ct) ? LostWhileRendering
            : Transient.IsRateLimit(e) ? RateLimitedWhileRendering
            : RenderJob.Explain(e);

    /// <summary>
    /// Send a start call, holding the queue slot and retrying while every render slot on the
    /// account is in use by other runs, for at most <see cref="SlotWaitLimit"/>. A start refused
    /// for that spends nothing. Only the wait for at least one free slot is given a limit, never
    /// the render.
    /// </summary>
    internal static async Task<T> StartWhenFreeAsync<T>(Func<Task<T>> start, Action<bool> waiting,
        CancellationToken waitCancel, CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + SlotWaitLimit;
        while (true)
        {
            waitCancel.ThrowIfCancellationRequested();
            try
            {
                return await start().ConfigureAwait(false);
            }
            catch (PrilalorException e) when (e.Code == "CONCURRENCY_LIMIT" && DateTimeOffset.UtcNow >= deadline)
            {
                throw new PrilalorException(SlotWaitGivenUp, SlotWaitCode, null, null);
            }
            catch (PrilalorException e) when (e.Code == "CONCURRENCY_LIMIT")
            {
                // The window shows queued while waiting and rendering again before each try.
                waiting(true);
                // The pause ends on either a stop or a slot cancel.
                using var both = CancellationTokenSource.CreateLinkedTokenSource(waitCancel, ct);
                await Task.Delay(SlotPoll, both.Token).ConfigureAwait(false);
                waiting(false);
            }
        }
    }

    /// <summary>Names the cause in the sentence a person sees: a fault is not a dropped connection.</summary>
    internal static string MayHaveStartedText(PressKeys keys, int call)
        => keys.Faulted(call) ? FaultMayHaveStarted : MayHaveStarted;

    /// <summary>The start of a render did not get an answer, so prilalor may already be rendering it: told plainly rather than dropped.</summary>
    internal static PrilalorException StartUncertain(Exception e, Exception? after = null) => after is StartFault
        ? new("prilalor hit a problem as the render was sent, so it may have started it. Look in prilalor Library before you press Run again.",
            StartUncertainCode, null, after)
        : new("The connection dropped as the render was sent, so prilalor may have started it."
            + (after == null ? "" : $" Then {AfterNoAnswer(after)}.")
            + " Look in prilalor Library before you press Run again.", StartUncertainCode, null, after);

    /// <summary>What the check sent after an uncertain start got back, when it was an answer (not another drop): kept to tell the user.</summary>
    internal static Exception? UncertainAfter(Exception e, Exception refusal, CancellationToken ct)
        => Transient.Is(e, ct) ? null : StartErrors.IsFault(e, ct) ? new StartFault(e) : refusal;

    /// <summary>The answer the check got, told in a sentence: <see cref="RenderPress.StartUncertain"/>.</summary>
    internal static string AfterNoAnswer(Exception after) => after is OperationCanceledException ? "it was removed here, but prilalor may already have it"
            : after is StartFault ? "asked again, prilalor hit a problem"
            : after is PrilalorException { Code: "CONCURRENCY_LIMIT" } or PrilalorException { Code: SlotWaitCode } ? "prilalor said every render slot is in use, which the render it started would explain"
            : after is PriceChangedException changed ? "asked again, prilalor said the price is now " + CreditsText.Of(changed.PerRender) + " a render"
            : after is PrilalorException { Code: "VALIDATION_FAILED", Credits: { } credits } ? "asked again, prilalor said the price is now " + CreditsText.Of(credits)
            : after is PrilalorException { Code: "DAILY_LIMIT" } ? "asked again, prilalor said today's limit is used up"
            : after is PrilalorException && Transient.IsRateLimit(after) ? "asked again, prilalor asked to slow down"
            : "asked again, prilalor refused it";

    // How often a batch's cards are read once a start is followed (Run.FollowBatchAsync).
    internal static TimeSpan BatchPoll { get; set; } = TimeSpan.FromSeconds(4);
    public static readonly TimeSpan BatchTimeout = TimeSpan.FromMinutes(30);

    /// <summary>
    /// How often a start refused with CONCURRENCY_LIMIT is tried again, and how long it is tried
    /// (<see cref="StartWhenFreeAsync"/>); past this limit it gives up in a sentence that names
    /// the cause (<see cref="SlotWaitGivenUp"/>).
    /// </summary>
    internal static TimeSpan SlotPoll { get; set; } = TimeSpan.FromSeconds(10);
    internal static TimeSpan SlotWaitLimit { get; set; } = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The renders behind a press. Owns the window's statuses and the single
    /// <see cref="PressProgress"/> they fill.
    /// </summary>
    sealed partial class Run
    {
        readonly PrilalorApi _api;
        readonly ResultCache _cache;
        readonly RenderEvents _hub;
        readonly string _folder;
        readonly Action<PressProgress> _progress;
        readonly long[] _jobs;
        readonly PressSource?[] _sources;
        readonly string?[] _names;
        readonly PressItem?[] _items;
        RenderDetails?[]? _details;

        /// <summary>The press's own choices, written into each render's notes.</summary>
        public RenderBrief? Brief { get; init; }

        void Remember(int i, RenderDetails details)
        {
            // Details are made only when a render is queued; a render with none gets null notes.
            _details ??= new RenderDetails?[_jobs.Length];
            _details[i] = details;
        }

        void Note(int i, RenderOutcome outcome)
            => RenderNotes.For(outcome, _details?[i], Brief, _sources[i], DateTimeOffset.UtcNow).TryWrite();

        readonly object _gate = new();
        Stage _stage = Prilalor.Core.Stage.Starting;
        int _done;

        /// <summary>
        /// Every call prilalor accepted, with the position of its first render in this press's list,
        /// so a press that fails later knows what to finish (<see cref="ResumeAsync"/>).
        /// </summary>
        readonly List<(PendingWork Work, int Offset)> _started = [];

        public Run(PrilalorApi api, ResultCache cache, RenderEvents hub, string folder,
            Action<PressProgress> progress, int total)
        {
            _api = api;
            _cache = cache;
            _hub = hub;
            _folder = folder;
            _progress = progress;
            _jobs = new long[total];
            _sources = new PressSource?[total];
            _names = new string?[total];
            _items = new PressItem?[total];
        }

        /// <summary>The jobs the press created, in the order of the renders it plans to make.</summary>
        public IReadOnlyList<long> Jobs => _jobs.ToList();

        public void Queue(int i, RenderDetails details, PressSource? source)
        {
            _jobs[i] = _hub.Queued(details);
            _sources[i] = source;
            _names[i] = details.ViewName;
            Remember(i, details);
        }

        void Report()
        {
            PressProgress snapshot;
            // Total is the renders in the press: it never shrinks, so the bar only moves forward.
            lock (_gate) snapshot = new PressProgress(_stage, _done, _jobs.Length);
            _progress(snapshot);
        }

        void Settle(PressItem item)
        {
            lock (_gate)
            {
                // A finished picture and a failed read arriving together must not tick the count
                // twice; whoever is first wins.
                if (_items[item.Index] != null) return;
                _items[item.Index] = item;
                _done++;
            }
            // Progress is reported outside the lock so the callback cannot hold it.
            Report();
        }

        /// <summary>Fail <paramref name="count"/> renders from <paramref name="from"/>, as far as the list goes.</summary>
        public void FailRange(int from, int count, string message, bool running = false, bool mayHaveStarted = false)
        {
            // Ranges past the end are cut off, so an oversized count cannot overrun the arrays.
            for (var j = from; j < from + count && j < _jobs.Length; j++)
                Fail(j, message, running, mayHaveStarted);
        }

        /// <summary>The calls that were not sent: the press's wording when nothing was sent, the start's when one may have been.</summary>
        public void FailUnsent(int offset, IReadOnlyList<int> sizes, int firstCall, PressKeys keys,
            IReadOnlyCollection<int> earlier, string said)
        {
            for (var i = 0; i < sizes.Count; i++)
            {
                var mayHaveStarted = keys.MayHaveStarted(firstCall + i);
                // An earlier press only counts when this send did not possibly start; a possible
                // start is told first.
                var before = !mayHaveStarted && earlier.Contains(firstCall + i);
                FailRange(offset, sizes[i], mayHaveStarted ? RenderPress.MayHaveStartedText(keys, firstCall + i)
                    : before ? EarlierMayRunItem : said, mayHaveStarted: mayHaveStarted || before);
                offset += sizes[i];
            }
        }

        /// <summary>Every render of the press left as it is: the press was removed before it could be sent.</summary>
        public void FailRest(string message)
            => FailRange(0, _jobs.Length, message);

        /// <summary>A press that threw: each render is told the failure, worded by whether prilalor accepted it.</summary>
        public void FailRest(Exception error, CancellationToken ct)
        {
            for (var i = 0; i < _jobs.Length; i++)
                Fail(i, RenderJob.Failure(error, ct, IsAccepted(i)));
        }

        /// <summary>Records that prilalor accepted it, so a press that fails later remembers what to finish (<see cref="IsAccepted"/>).</summary>
        void Accepted(PendingWork work, int offset) { lock (_gate) _started.Add((work, offset)); }
        /// <summary>True when prilalor accepted this as a render or a batch, whatever became of it afterwards.</summary>
        bool IsAccepted(int i) { lock (_gate) return _started.Any(s => i >= s.Offset && i < s.Offset + s.Work.Count); }

        /// <summary>
        /// The window's outcome: every render with no result is told it did not finish, and the
        /// accepted work with a render still running is kept to resume.
        /// </summary>
        public PressResult Result()
        {
            // Any index never settled is filled as not finished, so the result always holds one
            // item per render.
            var items = _items.Select((item, i) => item ?? new PressItem(i, null, "This render did not finish.")).ToList();
            List<(PendingWork Work, int Offset)> accepted;
            lock (_gate) accepted = _started.OrderBy(s => s.Offset).ToList();
            // Only accepted work with a render still running is kept to resume; finished or failed
            // work is dropped.
            var unfinished = accepted.Where(s => Enumerable.Range(s.Offset, s.Work.Count)
                .Any(i => i < items.Count && items[i].Running)).ToList();
            return new PressResult(items)
            {
                Started = accepted.Select(s => s.Work).ToList(),
                Resume = unfinished.Select(s => s.Work).ToList(),
                ResumeNames = unfinished.SelectMany(s => Enumerable.Range(s.Offset, s.Work.Count)
                    .Select(i => i < _names.Length ? _names[i] : "view")).ToList(),
            };
        }

        /// <summary>A render prilalor accepted: its job is marked started and its source image kept beside it.</summary>
        string? Started(int i, string renderId)
        {
            _hub.Started(_jobs[i], renderId);
            var bytes = _sources[i]?.TryBytes();
            // Without source bytes at hand the cache is asked for a source saved earlier under the
            // same render id.
            return bytes == null ? _cache.FindSource(renderId) : _cache.SaveSource(renderId, bytes);
        }

        /// <summary>Watch each accepted render (<see cref="Started"/>) until prilalor answers with its result.</summary>
        public async Task FollowRendersAsync(IReadOnlyList<string> ids, int offset, int asked, CancellationToken ct)
        {
            var followed = new List<Task>();
            // Only as many ids as asked are followed; extra ids are ignored.
            for (var j = 0; j < ids.Count && j < asked; j++)
            {
                Accepted(new PendingWork("render", ids[j], 1), offset + j);
                followed.Add(FinishAsync(offset + j, ids[j], Started(offset + j, ids[j]), null, ct));
            }
            await Task.WhenAll(followed).ConfigureAwait(false);
            // A short answer: the rest were never started or charged, so they are shown as told.
            if (ids.Count < asked)
                FailRange(offset + ids.Count, asked - ids.Count,
                    $"prilalor started {ids.Count} of these {asked}; the rest were not started or charged.");
        }

        /// <summary>Follow one batch: each finished image is saved like a single render.</summary>
        public async Task FollowBatchAsync(string batchId, int offset, int count, CancellationToken ct)
        {
            // The batch is recorded as accepted before polling, so a failure later still leaves it
            // to resume.
            Accepted(new PendingWork("batch", batchId, count), offset);
            var settled = new bool[count];
            var sources = new string?[count];
            var ids = new string?[count];
            var deadline = DateTimeOffset.UtcNow + RenderPress.BatchTimeout;
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                BatchCard card;
                try
                {
                    card = await _api.BatchCardAsync(batchId, ct).ConfigureAwait(false);
                }
                catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // A failed read leaves the whole batch marked running, since it may still
                    // finish on prilalor.
                    FailRange(offset, count, RenderPress.WaitStopped(e, ct), running: true);
                    return;
                }

                foreach (var item in card.Items)
                {
                    var index = item.Position;
                    // Positions outside the batch or already settled are skipped, so each image
                    // settles once.
                    if (index < 0 || index >= count || settled[index]) continue;
                    // The render id is kept the first time it appears; later cards do not replace
                    // it.
                    if (item.RenderId is { } renderId && ids[index] is null)
                    {
                        ids[index] = renderId;
                        sources[index] = Started(offset + index, renderId);
                    }
                    // Success without a known render id waits for a card that names it.
                    if (item.Succeeded && ids[index] is { } id)
                    {
                        settled[index] = true;
                        await FinishAsync(offset + index, id, sources[index], item.ImageUrl, ct).ConfigureAwait(false);
                    }
                    else if (item.Settled)
                    {
                        settled[index] = true;
                        Fail(offset + index, item.State == "skipped"
                            ? "Skipped: the batch was canceled before this image started. Nothing was charged for it."
                            : PrilalorApi.FailedText(item.Error));
                    }
                }
                // All settled ends the follow before Over is read, so a finished batch is not
                // failed.
                if (settled.All(s => s)) return;
                if (card.Over)
                {
                    // FailRange reaches settled images too, but Settle ignores any index already
                    // settled.
                    FailRange(offset, count,
                        "The batch stopped before this image rendered. Any credits it took are refunded.");
                    return;
                }
                if (DateTimeOffset.UtcNow > deadline)
                {
                    // Only the follow times out; the batch keeps running on prilalor, so rows stay
                    // marked running.
                    FailRange(offset, count,
                        "Still rendering after 30 minutes. It will appear in your prilalor library.",
                        running: true);
                    return;
                }
                // A cancel during the pause ends the follow with the cancel, unhandled here.
                await Task.Delay(RenderPress.BatchPoll, ct).ConfigureAwait(false);
            }
        }

        /// <summary>Follow one accepted render apart from the queue: the queue moves on as soon as the call returns.</summary>
        public Task FollowOneAsync(int i, string renderId, CancellationToken ct)
        {
            Accepted(new PendingWork("render", renderId, 1), i);
            return FinishAsync(i, renderId, Started(i, renderId), null, ct);
        }

        /// <summary>Finish a render whose result is already in hand: its picture is saved and recorded, no wait.</summary>
        public async Task FinishImageAsync(int i, string resultId, string imageUrl, CancellationToken ct)
        {
            try
            {
                var bytes = _sources[i]?.TryBytes();
                var source = bytes != null ? _cache.SaveSource(resultId, bytes) : null;
                // Started is told only after the source is saved, with the result id standing in
                // for a render id.
                _hub.Started(_jobs[i], resultId);
                _hub.StageChanged(_jobs[i], Prilalor.Core.Stage.Saving);
                var imageFile = await _cache.EnsureAsync(resultId, imageUrl, _api.DownloadAsync, ct).ConfigureAwait(false);
                Directory.CreateDirectory(_folder);
                var path = Path.Combine(_folder, RenderJob.FileName(_names[i], resultId, imageUrl));
                // A file with the same name is overwritten, so pressing again replaces the last
                // picture.
                File.Copy(imageFile, path, overwrite: true);
                var done = new RenderOutcome(resultId, path, imageFile, null, 0);
                Note(i, done);
                _hub.Finished(_jobs[i], done, source);
                Settle(new PressItem(i, done, null));
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                Fail(i, RenderJob.Explain(e));
            }
        }

        public void FailOne(int i, string message)
            => Fail(i, message);

        /// <summary>
        /// Wait for one render, save its image to the folder and record the outcome. A failed render
        /// is told in prilalor's words; a wait that stopped leaves the render marked as still running.
        /// </summary>
        async Task FinishAsync(int i, string renderId, string? sourcePath, string? imageUrl, CancellationToken ct)
        {
            try
            {
                var result = await _api.WaitAsync(renderId, ct).ConfigureAwait(false);
                _hub.StageChanged(_jobs[i], Prilalor.Core.Stage.Saving);
                var url = imageUrl ?? result.ImageUrl;
                var imageFile = await _cache.EnsureAsync(renderId, url, _api.DownloadAsync, ct).ConfigureAwait(false);
                Directory.CreateDirectory(_folder);
                var path = Path.Combine(_folder, RenderJob.FileName(_names[i], renderId, url));
                File.Copy(imageFile, path, overwrite: true);
                var done = new RenderOutcome(renderId, path, imageFile, result.OpenInPrilalor, result.CreditsCharged);
                Note(i, done);
                _hub.Finished(_jobs[i], done, sourcePath);
                Settle(new PressItem(i, done, null));
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A render prilalor finished and failed says why, in prilalor's words.
                if (e is PrilalorException { Code: "RENDER_FAILED" })
                    Fail(i, RenderJob.Explain(e));
                else
                    Fail(i, RenderPress.WaitStopped(e, ct), true);
            }
        }
    }
}
