namespace Prilalor.Core;

/// <summary>One claim on a definition's location.</summary>
internal sealed record DefinitionProject(string ProjectId, string Name, string? Link);
