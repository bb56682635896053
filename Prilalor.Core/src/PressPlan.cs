using System.Collections.Generic;

namespace Prilalor.Core;

/// <summary>
/// What a batch of renders is about to cost, decided up front, in one place,
/// and shown to the person before anything is bought.
/// </summary>
internal sealed record PressPlan(int Renders, int PerRender, IReadOnlyList<int> Calls)
{
    /// <summary>Credits above which a batch is not started without asking.</summary>
    public const int ConfirmAboveCredits = 100;

    /// <summary>Renders above which a batch is not started without asking,
    /// whatever their cost.</summary>
    public const int ConfirmAboveRenders = 4;

    /// <summary>
    /// Example: 3 renders at 8 credits each total 24.
    /// </summary>
    public int Total => Renders * PerRender;

    /// <summary>"Render" or "Describe": what this plan is for, and therefore what it
    /// says. Defaults to render.</summary>
    public string Verb { get; init; } = "Render";
    /// <summary>
    /// Used as the plural stem with "s" appended, so it must be a singular word.
    /// </summary>
    public string Noun { get; init; } = "render";

    /// <summary>Whether starting this is worth a question, in credits or in renders.</summary>
    public bool NeedsConfirmation => Total > ConfirmAboveCredits || (Total > 0 && Renders > ConfirmAboveRenders);

    /// <summary>"3 renders · 24 credits". A single render is just its credits.</summary>
    public string Label => (Renders == 1 ? "" : $"{Renders} {Noun}s · ") + CreditsText.Of(Total);

    /// <summary>
    /// A render plan speaks of images in the question; other nouns are used as they stand.
    /// </summary>
    private string Thing => Noun == "render" ? "image" : Noun;

    /// <summary>The sentence behind the confirmation.</summary>
    public string Question =>
        $"{Verb} {Renders} {Thing}{(Renders == 1 ? "" : "s")} with prilalor for {Total} credits" +
        $"{(Renders == 1 ? "" : $" ({PerRender} each)")}?\n\n" +
        (Calls.Count > 1 && Noun == "render" ? $"They run as {Calls.Count} batches, one after the other. " : "") +
        $"{(Renders == 1 ? "It is" : "Each " + Thing + " is")} charged as it starts, and refunded if it fails.";
}
