namespace Prilalor.Core;

using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

/// <summary>Animate turns stills into videos. The first thing a press asks prilalor
/// for that is not an image. The plan speaks in stills and only in stills,
/// because you asked for a stack of stills and that is what you may spend on.</summary>
internal sealed class VideoAction(VideoSpec spec) : PressAction
{
    public VideoSpec Spec { get; } = spec;

    public override string Verb => "Animate";
    public override string Noun => "video";
    public override string Prompt => Spec.Prompt;
    public override string Engine => Spec.Model.Label;

    /// <summary>
    /// The lock state is part of the price key, so a price looked up while Animate was locked is
    /// never reused once it unlocks, or the other way round.
    /// </summary>
    public override string PriceKey => $"video|{Spec.Model.Id}|{Spec.Model.Cinematic}|{Spec.Seconds}{VideoAccess.LockKey}";

    public override async Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct)
    {
        var table = await api.VideoPricesAsync(ct).ConfigureAwait(false);
        // The paid-tools answer is recorded while pricing, so Check can refuse a locked account
        // before anything is uploaded or spent.
        VideoAccess.Record((await api.PaidToolsAsync(ct).ConfigureAwait(false)).Available);
        // A model and length the table has no entry for is an error rather than a zero price, so
        // the dialog never offers a clip for free.
        return table.For(Spec.Model, Spec.Seconds) is { } credits
            ? new Price(Spec.Model.Label, credits)
            : throw new PrilalorException($"prilalor did not say what a {Spec.Summary} animation costs. Try again.", "BAD_RESPONSE");
    }

    /// <summary>
    /// Every setting that changes the clip is part of the key, including the End frame's source, so
    /// two presses that differ only there are not treated as the same work.
    /// </summary>
    public override IEnumerable<string> Key =>
    [
        Spec.Model.Id, Spec.Model.Cinematic ? "cinematic" : "", Spec.Seconds.ToString(),
        Spec.Camera, Spec.Motion, Spec.Prompt ?? "",
        Spec.EndFrame is { } endFrame ? SourceKey(endFrame) : ""
    ];

    /// <summary>Both stills get checked, and only stills: a video as an Animate input
    /// or an End frame would be uploaded as its first thumbnail frame, so the press
    /// the dialog approved is not the press that runs.</summary>
    public override string? Check(IReadOnlyList<PressSource> sources)
    {
        if (VideoAccess.Locked)
        {
            return "prilalor Animate is for accounts on a plan or with purchased credits: see prilalor.ai/pricing. Nothing is spent until then.";
        }

        if (sources.Any(IsVideo))
        {
            return "A Source is a video. Animate a still: a render or an image.";
        }

        if (Spec.EndFrame is { } end && IsVideo(end))
        {
            return "The End frame is a video. Use a still: a render or an image.";
        }

        // Only sources without a render id upload; a path or name that repeats counts once, and an
        // End frame not already in the library adds one. For example, 29 new stills plus a new End
        // frame make 30, which passes, and one more is refused.
        var uploads = sources.Where(s => s.RenderId == null).Select(s => s.Path ?? s.Name).Distinct().Count()
                    + (Spec.EndFrame is { RenderId: null } ? 1 : 0);
        return uploads <= RenderPress.MaxUploadsPerHour
            ? null
            : $"This press would upload {uploads} images, and prilalor takes {RenderPress.MaxUploadsPerHour} an hour. Animate a shorter list.";
    }

    public override async Task<ActionStart> StartAsync(PrilalorApi api, CallSource source, int confirmCredits, Guid idempotencyKey, CancellationToken ct)
    {
        // The End frame is resolved before the call is built, so every clip in the press carries
        // the same uploaded frame.
        CallSource? end = Spec.EndFrame != null ? await EndFrameAsync(api, ct).ConfigureAwait(false) : null;
        var call = new VideoCall(source, Spec.Model.Id, Spec.Model.Cinematic, Spec.Model.PerSecond ? Spec.Duration : null,
            Spec.Camera, Spec.Motion, Spec.Prompt, end, confirmCredits);
        try
        {
            return ActionStart.Render(await api.CreateVideoAsync(call, idempotencyKey, ct).ConfigureAwait(false));
        }
        catch (PrilalorException ex) when (ex.Code == "PLAN_REQUIRED")
        {
            // A server refusal locks Animate locally as well, so the next Check gives the plan
            // message without another round trip.
            VideoAccess.Record(false);
            throw new PrilalorException("prilalor Animate is for accounts on a plan or with purchased credits: see prilalor.ai/pricing. Nothing is spent until then.", ex.Code);
        }
    }

    /// <summary>The End frame uploads once for the press, and one already in the
    /// library passes the render id it already has. Started here, not in the
    /// constructor, for the same reason as AlbumAction's previews.</summary>
    private Task<CallSource> EndFrameAsync(PrilalorApi api, CancellationToken ct)
    {
        lock (_gate)
        {
            // A finished or running upload is reused; a faulted or cancelled one is started again,
            // so one failed upload does not fail every later clip.
            if (_endFrame is { IsFaulted: false, IsCanceled: false } started)
            {
                return started;
            }

            var end = Spec.EndFrame!;
            // A frame already in the library goes by its render id and is never uploaded.
            return _endFrame = end.RenderId is { } renderId
                ? Task.FromResult(new CallSource(null, renderId))
                : UploadAsync(api, end, ct);
        }
    }

    private Task<CallSource>? _endFrame;
    private readonly object _gate = new();

    private static async Task<CallSource> UploadAsync(PrilalorApi api, PressSource end, CancellationToken ct) =>
        new(await api.UploadAsync(end.Bytes(), ct, end.Captured).ConfigureAwait(false), null);

    /// <summary>A clip: the picker and capture list only stills, but a
    /// file you pointed it at or a button paste can still be one.</summary>
    private static bool IsVideo(PressSource s) =>
        string.Equals(Path.GetExtension(s.Path ?? ""), ".mp4", StringComparison.OrdinalIgnoreCase);

    private static string SourceKey(PressSource s) => RememberedKeys.SourceKey(s);
}

/// <summary>A video press: the model, the moves, the End frame. Otherwise an
/// ordinary queued stack: it can close while the clips finish.</summary>
internal sealed class VideoWork(VideoAction action) : IPressWork, IPressQuestion
{
    private readonly ActionWork _work = new(action);

    public VideoAction Action { get; } = action;

    internal RenderEvents? Events { get; init; }

    public string PriceKey => _work.PriceKey;
    public Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct) => _work.PriceAsync(api, ct);
    public bool CapturesView => false;
    public PressPlan Plan(int sources, int perRender) => _work.Plan(sources, perRender);
    public string? Check(IReadOnlyList<PressSource> sources) => _work.Check(sources);
    public string InputsHash(IEnumerable<string> sourceKeys) => _work.InputsHash(sourceKeys);

    /// <summary>Queued, like anything that spends: a video stack can close into the
    /// library while the clips finish, and must not slip in ahead of renders the
    /// user was told had gone in first. Each finished clip then gets its poster
    /// (VideoPosters): one image on the Results card instead of a bare clip.</summary>
    public async Task<PressResult> RunAsync(PrilalorApi api, RenderQueue queue, ResultCache cache,
        IReadOnlyList<PressSource> sources, int perRender, string? folder, Action<PressProgress> progress,
        Action<PendingWork>? started, CancellationToken ct, PressKeys? keys = null)
    {
        var result = await RenderPress.RunActionAsync(api, queue, cache, sources, Action, perRender, folder,
            progress, started, ct, Events, keys).ConfigureAwait(false);
        // Posters are fetched one at a time after the whole press returns; TryEnsureAsync gives
        // null on failure, so a missing poster never fails the press.
        foreach (var outcome in result.Outcomes)
        {
            await VideoPosters.TryEnsureAsync(api, cache, outcome.RenderId, ct).ConfigureAwait(false);
        }

        return result;
    }

    /// <summary>How long it takes is not knowable, and the dialog is honest
    /// about that: a few minutes, and you can keep working meanwhile.</summary>
    public string Question(PressPlan plan)
    {
        var spec = Action.Spec;
        // The wording follows the plan's count: one still reads "a still" and leaves out the
        // per-render part.
        var stills = plan.Renders == 1 ? "a still" : $"{plan.Renders} stills";
        var each = plan.Renders == 1 ? "" : $" ({plan.PerRender} each)";
        return $"Animate {stills} with prilalor for {plan.Total} credits{each}?\n\n" +
            $"{spec.Summary}, camera: {spec.CameraName}, motion: {spec.Motion}.\n\n" +
            $"{(plan.Renders == 1 ? "It is" : "Each animation is")} charged as it starts, and refunded if it" +
            " fails. An animation takes a few minutes. You can keep working meanwhile.";
    }
}
