namespace Prilalor.Core.Jobs;

/// <summary>
/// Since is set when the job is queued, not when execution is claimed.
/// </summary>
internal sealed record RenderJobState(
    long Job,
    Stage Stage,
    string? RenderId,
    RenderDetails Details,
    DateTimeOffset Since);

internal sealed record JobOutcome(string RenderId, string? Link, string? Path, int Credits, string Text);

internal enum JobStage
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
