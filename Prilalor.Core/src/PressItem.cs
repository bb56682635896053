namespace Prilalor.Core;

/// <summary>
/// What happened to one piece of a batch.
/// </summary>
/// <remarks>
/// A batch returns one of these for <i>every</i> item, in order, rather than the
/// successes and an exception, so the caller can see what already happened
/// when a later item fails.
/// </remarks>
internal sealed record PressItem(int Index, RenderOutcome? Outcome, string? Error)
{
    /// <summary>The item is currently running.</summary>
    public bool Running { get; init; }

    /// <summary>The exchange was severed after the request left, so the server
    /// may already have started (and charged for) the work.</summary>
    public bool MayHaveStarted { get; init; }
}
