namespace Prilalor.Core;

using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// The files a session keeps on disk by render id: results, thumbnails and the sources they were
/// made from, each kind in its own folder under <see cref="Root"/>. The folder is held under the
/// cap: past it, the files used longest ago go first.
/// </summary>
internal sealed class ResultCache
{
    readonly long _capBytes;
    readonly object _gate = new();

    /// <param name="root">With no folder given, the cache lives in the per-user default place.</param>
    public ResultCache(string? root, long capBytes)
    {
        Root = root ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "prilalor", "cache");
        _capBytes = capBytes;
    }

    public string Root { get; }

    public string? Find(string renderId) => Lookup("results", renderId);

    public string? FindThumb(string renderId) => Lookup("thumbs", renderId);

    public string? FindSource(string renderId) => Lookup("sources", renderId);

    /// <summary>Keeps the image a render was made from; returns where it is.</summary>
    public string SaveSource(string renderId, byte[] bytes)
    {
        var path = PathFor("sources", renderId, ".png");
        File.WriteAllBytes(path, bytes);
        Trim();
        return path;
    }

    /// <summary>The result's file, fetched with <paramref name="download"/> the first time.</summary>
    public async Task<string> EnsureAsync(string renderId, string url,
        Func<string, string, CancellationToken, Task> download, CancellationToken ct)
        => Find(renderId) ?? await FetchAsync("results", renderId, url, download, ct).ConfigureAwait(false);

    /// <summary>The result's thumbnail, fetched with <paramref name="download"/> the first time.</summary>
    public async Task<string?> EnsureThumbAsync(string renderId, string url,
        Func<string, string, CancellationToken, Task> download, CancellationToken ct)
        => FindThumb(renderId) ?? await FetchAsync("thumbs", renderId, url, download, ct).ConfigureAwait(false);

    async Task<string> FetchAsync(string kind, string renderId, string url,
        Func<string, string, CancellationToken, Task> download, CancellationToken ct)
    {
        var path = PathFor(kind, renderId, ExtensionOf(url));
        await download(url, path, ct).ConfigureAwait(false);
        Trim();
        return path;
    }

    string? Lookup(string kind, string name)
    {
        var folder = Path.Combine(Root, kind);
        if (!Directory.Exists(folder)) return null;
        var found = Directory.GetFiles(folder, name + ".*").FirstOrDefault();
        // A file that is read counts as used, so the cap removes it last.
        if (found != null) File.SetLastAccessTimeUtc(found, DateTime.UtcNow);
        return found;
    }

    string PathFor(string kind, string name, string extension)
    {
        var folder = Path.Combine(Root, kind);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name + extension);
    }

    static string ExtensionOf(string url)
    {
        var ext = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetExtension(uri.AbsolutePath).ToLowerInvariant() : "";
        return ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".mp4" ? ext : ".png";
    }

    /// <summary>Removes the files used longest ago until the folder is under the cap.</summary>
    void Trim()
    {
        lock (_gate)
        {
            var files = new DirectoryInfo(Root).GetFiles("*", SearchOption.AllDirectories)
                .OrderBy(f => f.LastAccessTimeUtc > f.LastWriteTimeUtc ? f.LastAccessTimeUtc : f.LastWriteTimeUtc).ToList();
            var total = files.Sum(f => f.Length);
            foreach (var f in files)
            {
                if (total <= _capBytes) break;
                total -= f.Length;
                try { f.Delete(); } catch (IOException) { }
            }
        }
    }
}
