namespace Prilalor.Core.Jobs;

/// <summary>
/// What changed. A job is queued, started, moved between stages, and then
/// either finishes or fails.
/// </summary>
internal enum RenderEventKind
{
    /// <summary>
    /// Queued always comes first; Finished and Failed end a job and nothing after them is raised
    /// for it.
    /// </summary>
    Queued,
    Started,
    StageChanged,
    Finished,
    Failed,
}

internal sealed record RenderEvent(
    RenderEventKind Kind,
    RenderJobState State,
    RenderOutcome? Outcome,
    string? SourcePath,
    string? Message);
