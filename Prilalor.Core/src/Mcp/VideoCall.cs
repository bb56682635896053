using System.Text.Json;

namespace Prilalor.Core.Mcp;

/// <summary>
/// A validated <c>video_generate</c> call.
/// </summary>
internal sealed record VideoCall(
    CallSource Source,
    string? Model,
    bool Cinematic,
    int? DurationSeconds,
    string? Camera,
    string? Motion,
    string Prompt,
    CallSource? EndFrame,
    int ConfirmCredits);

/// <summary>One priced row.</summary>
internal sealed record VideoPrice(string Model, int? Seconds, int Credits);

/// <summary>
/// The video price table.
///
/// <para>A row matches on the model, and on the duration only for a per-second model.
/// An absent price is an unknown price.</para>
/// </summary>
internal sealed record VideoPriceTable(IReadOnlyList<VideoPrice> Rows)
{
    /// <summary>
    /// Returns null when no row matches, which callers must treat as an unknown price rather than a
    /// free one.
    /// </summary>
    public int? For(VideoModel model, int seconds)
    {
        // This pairing is priced at 200 credits here before the table is consulted, so any row for
        // it is never read.
        if (model.Id == VideoOptions.V11 && model.Cinematic)
            return VideoOptions.V11CinematicCredits;
        // The first matching row wins; for a per-second model a row with null Seconds never
        // matches.
        return Rows.FirstOrDefault(r =>
            r.Model == model.Id && (!model.PerSecond || r.Seconds == seconds))?.Credits;
    }
}
