namespace Prilalor.Core.Mcp;

/// <summary>The changes applied to one render.</summary>
internal sealed record RenderUpdated(string RenderId, IReadOnlyList<string> Changes);
