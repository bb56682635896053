namespace Prilalor.Core.Mcp;

/// <summary>
/// Where the picture being described comes from.
/// </summary>
internal sealed record DescribeSource(string? UploadId = null, string? RenderId = null, string? ImageUrl = null);
