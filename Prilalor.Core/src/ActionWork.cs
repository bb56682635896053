using System.Security.Cryptography;
using System.Text;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

namespace Prilalor.Core;

/// <summary>
/// Non-generative work: one profile-priced call per Source, each yielding one
/// finished image.
/// </summary>
internal sealed class ActionWork : IPressWork
{
    /// <summary>The call this press makes.</summary>
    public PressAction Action { get; }

    /// <summary>Creates the work for one action binding.</summary>
    public ActionWork(PressAction action) => Action = action;

    /// <summary>The action's price key.</summary>
    public string? PriceKey => Action.PriceKey;

    /// <summary>Prices the call for the arguments captured at this press.</summary>
    public Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct) => Action.PriceAsync(api, ct);

    /// <summary>An action's view is not captured.</summary>
    public bool CapturesView => false;

    /// <summary>
    /// One finished image per Source.
    /// </summary>
    public PressPlan Plan(int sources, int perRender) =>
        new(Math.Max(1, sources), perRender, Enumerable.Repeat(1, Math.Max(1, sources)).ToList())
        {
            // Plan floors the count at 1, so zero Sources still plans one call with one image.
            Verb = Action.Verb,
            Noun = Action.Noun,
        };

    /// <summary>An empty Source group or one too large, then the action's own complaint.</summary>
    public string? Check(IReadOnlyList<PressSource> sources)
    {
        // No Source means nothing to press, so the panel asks for one rather than planning zero
        // calls.
        if (sources.Count == 0)
            return NextStep.Say($"Connect a Source: the render or image to {Action.SourcePhrase}.");
        // More than 30 Sources is refused before pricing, so a long list never starts part of its
        // calls.
        if (sources.Count > RenderPress.MaxUploadsPerHour)
            return "prilalor takes 30 images an hour. Use a shorter list.";
        return Action.Check(sources);
    }

    /// <summary>
    /// A short hash of the kind, the action's arguments and every bound Source
    /// representation.
    /// </summary>
    public string InputsHash(IEnumerable<string> sourceKeys)
    {
        // The type name comes first, so two actions with the same arguments and Sources still hash
        // apart. Lines are joined by newlines, so the order of keys and Sources changes the hash.
        var text = string.Join('\n',
            new[] { Action.GetType().Name }.Concat(Action.Key).Concat(sourceKeys));
        using var sha = SHA256.Create();
        // Only the first 8 bytes are kept: 16 lower-case hex characters, such as
        // "3fa2c9d1e07b5a64".
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(text)), 0, 8)
            .ToLowerInvariant();
    }

    /// <summary>Delegates to the action pipeline, which owns keeping and progress.</summary>
    public Task<PressResult?> RunAsync(PrilalorApi api, RenderQueue queue, ResultCache cache,
        IReadOnlyList<PressSource> sources, int perRender, string folder,
        Action<PressProgress>? progress, Action<PendingWork> started,
        CancellationToken ct, PressKeys? keys = null) =>
        RenderPress.RunActionAsync(api, queue, cache, sources, Action, perRender, folder,
            progress, started, ct, null, keys);
}
