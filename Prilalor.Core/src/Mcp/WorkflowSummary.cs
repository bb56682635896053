using System.Text.Json;

namespace Prilalor.Core.Mcp;

/// <summary>A workflow as the list shows it — the compact form, not the full object.</summary>
internal sealed record WorkflowSummary(
    string Id,
    string Name,
    string Description,
    string Kind,
    string? Product,
    IReadOnlyList<string> Tags,
    string CoverUrl,
    string OpenInPrilalor);

/// <summary>
/// What a caller sends when it runs a catalog workflow.
/// </summary>
internal sealed record WorkflowUse(
    string ProjectId,
    string Product,
    string OpenInPrilalor,
    string Engine,
    string Expert,
    string Prompt,
    RenderSettingsSet Settings);
