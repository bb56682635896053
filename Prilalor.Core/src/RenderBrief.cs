namespace Prilalor.Core;

/// <summary>
/// Everything needed to render once.
/// </summary>
/// <remarks>
/// This exists so that <c>prilalor render</c> and the bulk commands describe a
/// render the same way and go through identical code.
/// </remarks>
internal sealed record RenderBrief(
    string Prompt,
    string? Expert,
    string? Mode,
    string? Engine,
    int? Seed,
    RenderSettingsSet? Settings,
    System.Collections.Generic.IReadOnlyList<ReferenceImage>? References,
    int Variations = 1);
