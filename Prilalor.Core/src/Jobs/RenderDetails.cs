namespace Prilalor.Core.Jobs;

/// <summary>
/// What a render was asked for, as the queue shows it: the prompt, the mode, the engine and the
/// view it was made from. A value, so two renders of one press compare equal.
/// </summary>
internal readonly record struct RenderDetails(string? Prompt, string? Mode, string? Engine, string? ViewName);
