using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;
using Prilalor.Core.Regions;

namespace Prilalor.Core;

/// <summary>Remove what is inside a region and fill it in. There is no prompt and no engine to
/// choose; a region is required.</summary>
internal sealed class EraseAction(Region? region) : PressAction
{
    /// <summary>What goes. Null when there is no region at all, which <see cref="Check"/> refuses.</summary>
    public Region? Region { get; } = region;

    /// <summary>
    /// The verb feeds PanelActionText.Doing, which maps Erase through its default case unchanged.
    /// </summary>
    public override string Verb => "Erase";

    /// <summary>
    /// Erase has no engine, so one fixed key is enough to cache its price.
    /// </summary>
    public override string PriceKey => "erase";

    /// <summary>
    /// Priced as an edit with no engine; the erase mode is only set when the job starts.
    /// </summary>
    public override Task<Price> PriceAsync(PrilalorApi api, CancellationToken ct) =>
        api.EditPriceAsync(null, ct);

    /// <summary>
    /// Only the region matters to the key; "none" marks the missing region that Check refuses.
    /// </summary>
    public override IEnumerable<string> Key => ["region=" + (Region?.Key ?? "none")];

    public override string? Check(IReadOnlyList<PressSource> sources) =>
        Region is not null ? null : NextStep.Say("Connect a Region from prilalor Mask: the area to erase.");

    public override async Task<ActionStart> StartAsync(
        PrilalorApi api, CallSource source, int confirmCredits, Guid idempotencyKey, CancellationToken ct) =>
        ActionStart.Render(await api.EditAsync(source, prompt: null, erase: true,
            Region, engine: null, confirmCredits, idempotencyKey, ct).ConfigureAwait(false));
}
