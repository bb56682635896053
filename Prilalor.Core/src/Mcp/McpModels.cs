/*
 * Immutable records carrying render, crop, price, project and source data, where PostPrices maps a
 * tool name to its price and CallSource picks one id.
 */
namespace Prilalor.Core.Mcp;

internal sealed record RenderDetail(string State, string? ImageUrl, string? Link, string? Media);
internal sealed record CropBox(double X, double Y, double Width, double Height);

internal sealed record PostPrices(int? Upscale, int? Enhance, int? RemoveBackground, int? Extend, string Engine) {
    /// <summary>
    /// An unknown tool name returns null, which looks the same as a known tool with no price, so
    /// "extend_image" with Extend unset also gives null.
    /// </summary>
    public int? Of(string tool) => tool switch {
        "upscale_image" => Upscale, "enhance_image" => Enhance,
        "remove_background" => RemoveBackground, "extend_image" => Extend, _ => null,
    };
}

internal sealed record PaidTools(bool Available, string PlansUrl);
internal sealed record ProjectInfo(string ProjectId, string Name, string Link, int? Renders = null);
internal sealed record ProjectPage(IReadOnlyList<ProjectInfo> Projects, string? NextCursor);
internal sealed record ProjectView(ProjectInfo Project, IReadOnlyList<RenderSummary> Renders);
/// <summary>
/// Id prefers RenderId over UploadId and throws only when both are null.
/// </summary>
internal sealed record CallSource(string? UploadId, string? RenderId) { public string Id => RenderId ?? UploadId ?? throw new InvalidOperationException("A source needs an upload or a render id."); }
