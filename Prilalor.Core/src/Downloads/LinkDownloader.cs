using System.IO.Compression;
using Prilalor.Core.Mcp;

namespace Prilalor.Core.Downloads;

/// <summary>
/// Puts what a download link points at on disk, within a time allowance that depends on
/// what kind of file it is.
/// </summary>
internal sealed class LinkDownloader
{
    // a single render
    internal static TimeSpan RenderTimeout { get; set; } = TimeSpan.FromMinutes(2);

    // a ZIP of many renders is the slowest to arrive
    internal static TimeSpan ZipTimeout { get; set; } = TimeSpan.FromMinutes(10);

    // a DXF has to be converted before it is sent
    internal static TimeSpan DxfTimeout { get; set; } = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Any kind other than "dxf" or "zip" gets the single-render allowance.
    /// </summary>
    public static TimeSpan TimeoutFor(string kind) => kind switch
    {
        "dxf" => DxfTimeout,
        "zip" => ZipTimeout,
        _ => RenderTimeout,
    };

    private readonly HttpClient _http;
    public LinkDownloader(HttpClient http) => _http = http;

    /// <summary>
    /// A single lazily built client is shared by every download, so connections are reused rather
    /// than a socket being opened per request.
    /// </summary>
    private static readonly Lazy<HttpClient> LazyHttp = new(() =>
    {
        // no client timeout: each download carries its own deadline, sized by its kind
        var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        // The version is taken to three parts (for example 1.4.2), with 0.1.0 used when the
        // assembly has no version.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("prilalor-grasshopper/" + (typeof(LinkDownloader).Assembly.GetName().Version?.ToString(3) ?? "0.1.0"));
        return client;
    });

    private static readonly Lazy<LinkDownloader> LazyShared = new(() => new LinkDownloader(LazyHttp.Value));

    /// <summary>The shared one, so every component reuses one connection.</summary>
    public static LinkDownloader Shared => LazyShared.Value;
    internal static HttpClient Http => LazyHttp.Value;

    /// <summary>
    /// Downloads and lands the file(s): a render as itself, a DXF as itself, a ZIP
    /// unzipped and removed — the user asked for files, not an archive.
    /// A file already under the same name is replaced. Returned as a list, because a ZIP
    /// holds several files.
    /// </summary>
    public async Task<IReadOnlyList<string>> FetchAsync(DownloadLink link, string folder, string fallbackName, CancellationToken ct)
    {
        // Creates the run folder on first use and does nothing if it already exists.
        Directory.CreateDirectory(folder);

        // the bytes land in the folder they will live in, so the rename never crosses a drive
        var temp = Path.Combine(folder, $".prilalor-{Guid.NewGuid():N}.part");
        // Linked to the caller's token, so either the user's cancel or the per-kind deadline stops
        // the request.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeoutFor(link.Kind));
        try
        {
            // Reading headers only lets the body be streamed to disk, so the whole body is never
            // held in memory.
            using var res = await _http.GetAsync(link.Url, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
            {
                // This read ignores the deadline token, so a slow error body can outlast the
                // allowance.
                var said = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                throw new PrilalorException(Refused((int)res.StatusCode, said), "DOWNLOAD_FAILED");
            }

            // The server's name is tried first, then the fallback, then a fixed name, and each
            // candidate is stripped of paths and characters the file system refuses.
            var name = SafeName(res.Content.Headers.ContentDisposition?.FileName) ?? SafeName(fallbackName) ?? "prilalor-download";
            using (var file = File.Create(temp))
            using (var body = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                await body.CopyToAsync(file, 81920, deadline.Token).ConfigureAwait(false);

            // the ZIP is a transport, not a package: nobody asked for an archive,
            // they asked for renders
            if (link.Kind == "zip") return Unzip(temp, folder);

            var final = Path.Combine(folder, name);
            // The file moves only after it has been fully written, so a failed transfer never
            // overwrites a good file.
            Replace(temp, final);
            return [final];
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only a cancel the caller did not ask for is turned into a timeout, so a user's
            // cancel still surfaces as cancellation.
            throw new PrilalorException(TimedOut(link.Kind), "TIMEOUT");
        }
        finally
        {
            // Runs on every exit path; after a successful move the temp file is gone and this does
            // nothing.
            TryDelete(temp);
        }
    }

    /// <summary>Every file in a prilalor ZIP, flattened into the same folder, each safe-named.</summary>
    internal static IReadOnlyList<string> Unzip(string zipPath, string folder)
    {
        var landed = new List<string>();
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // Folders inside the archive are dropped, so entries with the same name in different
            // folders overwrite each other and the last one wins.
            var name = SafeName(entry.FullName.Replace('\\', '/').Split('/').Last());
            // An entry whose name is empty once cleaned, such as a directory entry, is skipped.
            if (name is null) continue;
            var final = Path.Combine(folder, name);
            var part = final + ".part";
            using (var from = entry.Open())
            using (var to = File.Create(part))
                from.CopyTo(to);
            Replace(part, final);
            landed.Add(final);
        }
        // An archive with no usable files counts as a failure rather than a run that produced
        // nothing.
        if (landed.Count == 0) throw new PrilalorException("The ZIP prilalor sent was empty. Press Download again.", "DOWNLOAD_FAILED");
        return landed;
    }

    /// <summary>The bare file name the answer offered, with anything a file system would refuse taken out. Null when there is nothing usable left.</summary>
    internal static string? SafeName(string? name)
    {
        var clean = (name ?? "").Trim().Trim('"').Trim();
        clean = clean.Replace('\\', '/');
        // Keeps only the part after the last separator, so "a/b/../x.png" becomes "x.png" and a
        // name can never climb out of the folder.
        clean = clean[(clean.LastIndexOf('/') + 1)..];
        var bad = Path.GetInvalidFileNameChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        // Trailing dots and spaces are trimmed as well because Windows will not keep them on a
        // file name.
        clean = new string(clean.Select(c => bad.Contains(c) || char.IsControl(c) ? '-' : c).ToArray()).Trim(' ', '.');
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>Lands the bytes: a file already wearing the name is deleted first, then the new one moved in.</summary>
    private static void Replace(string from, string to)
    {
        // Deleting before the move lets an existing file be replaced; if the move then fails, the
        // old file is already gone.
        if (File.Exists(to)) File.Delete(to);
        File.Move(from, to);
    }

    /// <summary>Throwaway files are the plugin's job to clean up — there is no one else.</summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { /* a leftover temporary file is not the user's problem */ }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>What the server said when it refused, with its advice reworded for the canvas, or a plain reason by status when it said nothing usable.</summary>
    internal static string Refused(int status, string? said)
    {
        // a short plain-text answer is the reason; markup is a mistake, not a reason
        var plain = said?.Trim() ?? "";
        // Only a short answer that does not start with "<" is shown as the reason; an HTML error
        // page falls through to the reason by status.
        if (plain.Length is > 0 and <= 300 && !plain.StartsWith("<", StringComparison.Ordinal))
            return plain.Replace("Ask your assistant for a new link.", "Press Download again.").Replace("Ask your assistant for a new one.", "Press Download again.");
        return status switch
        {
            404 => "The download link has expired. Press Download again.",
            429 => "Too many DXF conversions this hour. Wait a little and press Download again.",
            _ => $"prilalor could not send the file ({status}). Press Download again.",
        };
    }

    /// <summary>The timeout, said honestly — the allowance for a DXF or a ZIP is named.</summary>
    internal static string TimedOut(string kind) => kind switch
    {
        "dxf" => $"prilalor took longer than {DxfTimeout.TotalMinutes:0} minutes to make the DXF. Press Download again.",
        "zip" => $"The ZIP took longer than {ZipTimeout.TotalMinutes:0} minutes to arrive. Press Download again, or download fewer at a time.",
        _ => "The file took too long to arrive. Press Download again.",
    };
}
