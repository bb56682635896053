using System.Collections.Concurrent;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

namespace Prilalor.Core;

/// <summary>A library item plus everything the panel draws it with.
/// <see cref="Thumb"/> and <see cref="Full"/> are LOCAL FILE PATHS, not bytes.
/// <see cref="Link"/> is the render's page, or null where none is known.</summary>
internal sealed record LibraryEntry(
    LibraryItem Item, string? Thumb, string? Full = null, string? Link = null)
{
    /// <summary>The full-size path before the thumbnail: what the panel puts in the window.</summary>
    public string? Path => Full ?? Thumb;
}

/// <summary>Fetches what a panel's <c>library.list</c> shows. Thumbnails for every finished item, concurrently
/// (small JPEGs); the full-size images on demand.
///
/// <list type="bullet">
/// <item>One item can fail, not all of them: a thumbnail or image that fails to download leaves that
/// item without a picture and keeps every other.</item>
/// <item>The list ITSELF can fail: then every thumbnail would too, so it rethrows.</item>
/// </list></summary>
internal static class LibraryFetch
{
    /// <summary>How many entries get a full-size image per fill.</summary>
    public const int FullImages = 8;

    /// <summary>The page a community render links to.</summary>
    public const string CommunityPage = "https://community.example/feed";

    /// <summary>Thumbnails downloaded at once.</summary>
    private const int ThumbsAtOnce = 4;

    public static async Task<IReadOnlyList<LibraryEntry>> ListAsync(
        PrilalorApi api, ResultCache cache, LibraryQuery q, CancellationToken ct)
    {
        var response = await api.LibraryAsync(q, ct).ConfigureAwait(false);
        // Unfinished items are left out, so both thumbs and entries are indexed by position in
        // this filtered list.
        var items = response.Where(i => i.Finished).ToList();
        var thumbs = new string?[items.Count];
        // At most four thumbnail downloads run at once; the rest wait on the semaphore.
        var gate = new SemaphoreSlim(ThumbsAtOnce);
        try
        {
            // Each task writes only its own slot, so the array needs no lock.
            await Task.WhenAll(items.Select(async (item, i) =>
            {
                // A cancellation while waiting throws out of WhenAll and ends the whole listing.
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try { thumbs[i] = await ThumbAsync(api, cache, item, ct).ConfigureAwait(false); }
                finally { gate.Release(); }
            })).ConfigureAwait(false);
            // An item whose thumbnail failed keeps its place with no picture, rather than
            // vanishing from the page.
            return items.Select((item, i) =>
                new LibraryEntry(item, thumbs[i], cache.Find(item.RenderId), LinkOf(item))).ToList();
        }
        finally { gate.Dispose(); }
    }

    /// <summary>The full image for up to <paramref name="max"/> of the entries: the cached file
    /// when there is one, else the render's image URL, downloaded and cached. Videos are skipped.
    /// Returns the input unchanged where there is nothing to fetch, and a recoverable failure on one
    /// item leaves only that item without its image.</summary>
    public static async Task<IReadOnlyList<LibraryEntry>> FillAsync(
        PrilalorApi api, ResultCache cache, IReadOnlyList<LibraryEntry> entries, CancellationToken ct,
        int max = FullImages)
    {
        // The try is per item, so one failure does not throw away the images already downloaded.
        var filled = entries.ToList();
        // Only stills use up the budget: with max 8, eight stills get images no matter how many
        // videos come between them.
        var budget = max;
        for (var i = 0; i < filled.Count && budget > 0; i++)
        {
            var e = filled[i];
            if (e.Item.IsVideo) continue;
            budget--;
            try { filled[i] = await FillOneAsync(api, cache, e, ct).ConfigureAwait(false); }
            // A transport failure on ONE item leaves IT pictureless. A cancellation is never
            // "this one item failed", and every other exception still propagates.
            catch (Exception x) when (Recoverable(x) && !ct.IsCancellationRequested) { }
        }
        return filled;
    }

    private static async Task<LibraryEntry> FillOneAsync(
        PrilalorApi api, ResultCache cache, LibraryEntry e, CancellationToken ct)
    {
        var item = e.Item;
        // A path already on the entry wins over the cache, which wins over a download.
        var full = e.Full ?? cache.Find(item.RenderId);
        var link = e.Link ?? LinkOf(item);
        var image = item.ImageUrl;
        // Details are asked for only when the page is unknown, or when neither a file nor an image
        // URL is known.
        if (!item.Community && (link is null || (full is null && image is null)))
        {
            // Ask for the render's details when its page or its image is unknown; community
            // renders have none to ask for.
            var d = await api.DetailAsync(item.RenderId, ct).ConfigureAwait(false);
            // Remembered for the process, so later listings get the link without asking again.
            if (d.Link is { } got) Links[item.RenderId] = link = got;
            // A video's media URL is not used as a still image.
            if (d.Media != "video" && image is null) image = d.ImageUrl;
        }
        if (full is null && image is not null)
            full = await cache.EnsureAsync(item.RenderId, image, api.DownloadAsync, ct).ConfigureAwait(false);
        return e with { Full = full, Link = link };
    }

    /// <summary>The thumbnail's PATH, for an item: the cached file when there is one, else the
    /// thumbnail URL downloaded and cached. Null where there is neither, or where the download failed.</summary>
    private static async Task<string?> ThumbAsync(
        PrilalorApi api, ResultCache cache, LibraryItem item, CancellationToken ct)
    {
        var cached = cache.FindThumb(item.RenderId);
        // A failed download costs this one picture, never the listing.
        if (cached is not null) return cached;
        // With no cached file and no URL, the item simply has no thumbnail.
        if (item.ThumbnailUrl is not { } thumbUrl) return null;
        try { return await cache.EnsureThumbAsync(item.RenderId, thumbUrl, api.DownloadAsync, ct).ConfigureAwait(false); }
        catch (Exception x) when (Recoverable(x) && !ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// Community items always link to the shared page; other items link only after FillOneAsync has
    /// learned their page.
    /// </summary>
    private static string? LinkOf(LibraryItem item) =>
        item.Community ? CommunityPage : Links.TryGetValue(item.RenderId, out var link) ? link : null;

    /// <summary>The failures that cost one item's picture rather than the whole page.</summary>
    private static bool Recoverable(Exception x) =>
        x is PrilalorException or IOException or UnauthorizedAccessException or ArgumentException
            or UriFormatException or System.Net.Http.HttpRequestException or TaskCanceledException;

    /// <summary>Forgets the render pages remembered from earlier listings.</summary>
    internal static void ForgetLinks() => Links.Clear();

    /// <summary>
    /// Ordinal keys: render ids are matched exactly, including case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Links =
        new(StringComparer.Ordinal);
}
