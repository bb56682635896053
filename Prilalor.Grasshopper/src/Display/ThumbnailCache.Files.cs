namespace Prilalor.Grasshopper.Display;

using System.IO;

internal static partial class ThumbnailCache
{
    /// <summary>
    /// What is known of the file now. A path is looked at again only once RecheckEvery has passed,
    /// and its header is read again only when the file was written since.
    /// </summary>
    private static FileState Current(string path)
    {
        DateTime now = DateTime.UtcNow;
        FileState? known;
        lock (Gate)
        {
            Files.TryGetValue(path, out known);
            if (known != null && now - known.CheckedAt < RecheckEvery) return known;
        }
        FileState state;
        try
        {
            var file = new FileInfo(path);
            state = !file.Exists ? new FileState(false, default, 0, 0, now)
                : known is { Exists: true } && known.Written == file.LastWriteTimeUtc ? known with { CheckedAt = now }
                : Measure(path, file.LastWriteTimeUtc, now);
        }
        catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A path that cannot even be looked at counts as a missing file.
            state = new FileState(false, default, 0, 0, now);
        }
        lock (Gate)
        {
            // The record of paths is forgotten wholesale past a few thousand, rather than growing
            // for as long as the host runs.
            if (Files.Count > 4096) Files.Clear();
            Files[path] = state;
        }
        return state;
    }
}
