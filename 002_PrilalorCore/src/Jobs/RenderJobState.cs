namespace Prilalor.Core.Jobs;

/// <summary>
/// StartedAt is set when the job is queued, not when execution is claimed.
/// </summary>
internal sealed record RenderJobState(
    long Job,
    Stage Stage,
    string? RenderId,
    RenderDetails Details,
    DateTimeOffset StartedAt);

internal sealed record RenderOutcome(string RenderId, string? Link, string? Path, int Credits, string Text);

internal enum Stage
{
    Starting,
    Polling,
    GateWaiting,
    Downloading,
    Writing,
    Known,
    SavingLocal,
    StrokeRoundTrip,
    RetryingTransport,
    Complete,
    Error,
}
