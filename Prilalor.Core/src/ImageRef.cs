using System.Text.Json;
using System.Text.Json.Serialization;

namespace Prilalor.Core;

/// <summary>
/// Kind is compared exactly, so only the lower-case names count as taken from the viewport.
/// </summary>
public sealed record ImageRef(string Path, int Width, int Height, string Kind)
{
    /// <summary>An image taken from the viewport: a capture, depth or line pass.</summary>
    public bool FromViewport => Kind is "capture" or "depth" or "line";
}
