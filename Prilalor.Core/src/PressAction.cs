using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

namespace Prilalor.Core;

/// <summary>
/// A non-generative tool called once per Source, producing one image each.
/// </summary>
internal abstract class PressAction
{
    /// <summary>The tool's profile name.</summary>
    public abstract string Verb { get; }

    /// <summary>The profile price key.</summary>
    public abstract string PriceKey { get; }

    /// <summary>What one press costs for this press's arguments.</summary>
    public abstract Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct);

    /// <summary>The arguments to key the request on.</summary>
    public abstract IEnumerable<string> Key { get; }

    /// <summary>Makes the call for one Source.</summary>
    public abstract Task<ActionStart> StartAsync(
        PrilalorApi api, CallSource source, int confirmCredits, Guid idempotencyKey,
        CancellationToken ct);

    /// <summary>The lower-case phrase for this action.</summary>
    public virtual string SourcePhrase => Verb.ToLowerInvariant();

    /// <summary>What each press produces, for the check panel.</summary>
    public virtual string Noun => "image";

    /// <summary>The action's prompt; <c>null</c> when it has none.</summary>
    public virtual string? Prompt => null;

    /// <summary>The action's engine; <c>null</c> when it has none.</summary>
    public virtual string? Engine => null;

    /// <summary>A complaint about a Source this action cannot take, or <c>null</c> for none.</summary>
    public virtual string? Check(IReadOnlyList<PressSource> sources) => null;
}
