namespace Prilalor.Core;

/// <summary>
/// What a verb press turned into: either a render to wait for, or an image
/// that was finished during the call.
/// </summary>
internal sealed record ActionStart(string? RenderId, string? ImageUrl = null, string? ResultId = null)
{
    /// <summary>
    /// A render still running carries only its id; the image and result stay null until it
    /// finishes.
    /// </summary>
    public static ActionStart Render(string renderId) => new(renderId);

    /// <summary>
    /// The server finished during the call. <paramref name="resultId"/> names
    /// the finished image.
    /// </summary>
    public static ActionStart Image(string resultId, string imageUrl) =>
        new(null, ImageUrl: imageUrl, ResultId: resultId);
}
