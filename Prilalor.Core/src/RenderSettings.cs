namespace Prilalor.Core;

/// <summary>
/// The settings a render request is made with: the prompt, the mode,
/// the engine and the seed. Empty fields leave the service default.
/// </summary>
internal sealed record RenderSettings(string? Prompt, string? Mode, string? Engine, int? Seed);
