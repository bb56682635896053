using System.Collections.Generic;

namespace Prilalor.Core.Mcp;

/// <summary>
/// The shapes an MCP tool produces. Nothing here serializes itself to JSON.
/// </summary>
sealed record CallReference(string UploadId, string Role);

/// <summary>
/// One image call, exactly as an agent assembled it. Every field is the raw string or
/// number that was received.
/// </summary>
sealed record RenderCall(
    string Prompt,
    string Expert,
    string Engine,
    string Mode,
    IReadOnlyList<CallSource> Sources,
    int Count,
    IReadOnlyList<CallReference> References,
    IReadOnlyDictionary<string, string> Settings,
    int ConfirmCredits,
    string AspectRatio,
    int? Seed);

/// <summary>The answer to a render accepted.</summary>
sealed record RenderStart(IReadOnlyList<string> RenderIds, string BatchId, int Total);

/// <summary>
/// One slot of a batch. A slot is settled once it has succeeded, failed or been skipped.
/// </summary>
sealed record BatchItem(int Position, string State, string RenderId, string ImageUrl, string Error)
{
    /// <summary>
    /// The comparison is ordinal and case-sensitive, so a state of "Succeeded" or " succeeded"
    /// counts as neither succeeded nor settled.
    /// </summary>
    public bool Succeeded => State == "succeeded";
    /// <summary>
    /// Any state outside these three, including null, leaves the slot unsettled, so a caller
    /// waiting on every slot keeps waiting.
    /// </summary>
    public bool Settled => State is "succeeded" or "failed" or "skipped";
}

/// <summary>
/// What a batch card shows. The batch is over once it is completed or cancelled.
/// </summary>
sealed record BatchCard(string BatchId, string Status, int Total, IReadOnlyList<BatchItem> Items)
{
    /// <summary>
    /// Only these two exact statuses end a batch; Over does not look at the items, so it can stay
    /// false after every slot is settled.
    /// </summary>
    public bool Over => Status is "completed" or "cancelled";
}
