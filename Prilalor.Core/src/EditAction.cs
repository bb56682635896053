using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Prilalor.Core.Regions;

namespace Prilalor.Core;

/// <summary>Change a render by telling it what to change. The region constrains where it works,
/// and null changes the whole image. The prompt is the whole instruction.</summary>
internal sealed class EditAction(string prompt, Region? region, string? engine) : PressAction
{
    /// <summary>What to change. The panel refuses to spend before this is here.</summary>
    public string Text { get; } = (prompt ?? "").Trim();

    /// <summary>Where it works. Null when there is no region at all (the whole image).</summary>
    public Region? Region { get; } = region;

    /// <summary>The picker's trim, or null when no engine was chosen.</summary>
    public string? EngineName { get; } = string.IsNullOrWhiteSpace(engine) ? null : engine.Trim();

    public override string Verb => "Edit";

    /// <summary>
    /// Prompt is null, not empty, when there is no text, so the shared code sees "no prompt".
    /// </summary>
    public override string? Prompt => Text.Length == 0 ? null : Text;

    public override string? Engine => EngineName;

    /// <summary>
    /// With no engine this reads "edit|", so the default engine has its own price entry, separate
    /// from every named one.
    /// </summary>
    public override string PriceKey => "edit|" + EngineName;

    public override Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct) =>
        api.EditPriceAsync(EngineName, ct);

    /// <summary>Prompt, region and engine name each, so a changed choice re-prices too.</summary>
    public override IEnumerable<string> Key =>
        ["prompt=" + Text, "region=" + (Region?.Key ?? "whole image"), "engine=" + EngineName];

    /// <summary>The prompt is the whole instruction, so text that is empty or only spaces does
    /// not go through.</summary>
    public override string? Check(IReadOnlyList<PressSource> sources)
    {
        // Null means the action may go ahead; Text is already trimmed, so whitespace-only input
        // fails here.
        if (Text.Length != 0) return null;
        // Routed through NextStep.Say so the shell prints it as guidance, not as an error.
        return NextStep.Say("Add a Prompt: what to change, e.g. \"replace the cladding with weathered copper\".");
    }

    public override async Task<ActionStart> StartAsync(
        PrilalorApi api, CallSource source, int confirmCredits, Guid idempotencyKey, CancellationToken ct) =>
        ActionStart.Render(await api.EditAsync(source, Text, erase: false,
            Region, EngineName, confirmCredits, idempotencyKey, ct).ConfigureAwait(false));
}
