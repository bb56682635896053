namespace Prilalor.Core.Mcp;

/// <summary>A workflow prilalor kept: its id, who may see it, and where it opens.</summary>
internal sealed record WorkflowSaved(string WorkflowId, string Visibility, string? OpenInPrilalor);
