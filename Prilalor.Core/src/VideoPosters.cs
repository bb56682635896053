namespace Prilalor.Core;

using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

/// <summary>A finished clip's poster: a frame of it, in place of the page glyph.
/// The library caches the card's thumbnail and the full animation under no
/// relationship at all, so the clip's own render id is what the two share.</summary>
internal static class VideoPosters
{
    /// <summary>The render id a saved file name carries, or null: Save names a
    /// movie <c>{preset}-{render_id}.mp4</c>, and that id is the only link from
    /// the file back to the job whose poster it is.</summary>
    public static string? RenderIdOf(string? path)
    {
        if (path == null
            || !string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        //the id is the last dash-delimited token, whatever a preset itself contains
        var stem = Path.GetFileNameWithoutExtension(path);
        // With no dash, LastIndexOf gives -1 and the whole stem is tried as the id.
        var id = stem[(stem.LastIndexOf('-') + 1)..];
        // A token that does not look like a render id gives null rather than a poster for the
        // wrong job.
        return Prilalor.Core.Downloads.DownloadRun.IsRenderId(id) ? id : null;
    }

    /// <summary>
    /// A full source image is preferred over a thumbnail when both are cached.
    /// </summary>
    public static string? Find(ResultCache cache, string renderId) =>
        cache.FindSource(renderId) ?? cache.FindThumb(renderId);

    /// <summary>The poster, downloading it if nothing already has it. It is the
    /// clip library's own preview image, so a clip whose card was never fetched
    /// still gets one from this call. Null when there is none to be had.</summary>
    public static async Task<string?> EnsureAsync(PrilalorApi api, ResultCache cache, string renderId, CancellationToken ct)
    {
        // A cached poster makes no network call.
        if (Find(cache, renderId) is { } cached)
        {
            return cached;
        }

        // No poster URL from the service gives null, not an error.
        return await api.PosterUrlAsync(renderId, ct).ConfigureAwait(false) is { } url
            ? await cache.EnsureThumbAsync(renderId, url, api.DownloadAsync, ct).ConfigureAwait(false)
            : null;
    }

    /// <summary>For callers that must not fail over a poster: one that refuses
    /// to download gives null. A cancelled call still cancels.</summary>
    public static async Task<string?> TryEnsureAsync(PrilalorApi api, ResultCache cache, string renderId, CancellationToken ct)
    {
        try
        {
            return await EnsureAsync(api, cache, renderId, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when ((ex is PrilalorException or IOException or UnauthorizedAccessException
            or ArgumentException or HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            return null;
        }
    }
}
