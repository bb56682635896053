using System.Security.Cryptography;
using Prilalor.Core.Display;

namespace Prilalor.Core.Capture;

/// <summary>
/// Pictures brought in from a file on this computer or from an https address, as images a render
/// can start from. A download is kept in the cache folder, named by its contents.
/// </summary>
internal static class ImageFiles
{
    /// <summary>The five formats the header reader and the service take.</summary>
    private const string Formats = "PNG, JPEG, WebP, GIF or BMP";

    /// <summary>The image in <paramref name="path"/>; an InvalidOperationException says why it cannot be used.</summary>
    public static ImageRef FromFile(string path)
    {
        if (!File.Exists(path)) throw new InvalidOperationException("No file at " + path + ".");
        if (!ImageHeader.TryReadSize(path, out var width, out var height))
            throw new InvalidOperationException(Path.GetFileName(path) + " is not a " + Formats + " image.");
        return new ImageRef(path, width, height, "file");
    }

    /// <summary>Downloads the image at <paramref name="url"/> into the cache and gives it as an image.</summary>
    public static async Task<ImageRef> DownloadAsync(string url, CancellationToken ct)
    {
        using var response = await Services.Http.GetAsync(url, HttpCompletionOption.ResponseContentRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        // The bytes, not the address or the server's word, say what the picture is.
        var extension = ImageSniff.Extension(bytes, bytes.Length)
            ?? throw new InvalidOperationException("The address did not give a " + Formats + " image.");
        var folder = Path.Combine(Services.Cache.Root, "downloads");
        Directory.CreateDirectory(folder);
        using var sha = SHA256.Create();
        var path = Path.Combine(folder, BitConverter.ToString(sha.ComputeHash(bytes), 0, 10).Replace("-", "").ToLowerInvariant() + extension);
        if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        return FromFile(path);
    }

    /// <summary>Why a file or a download could not be had, in words for the component.</summary>
    public static string Explain(Exception error) => error switch
    {
        InvalidOperationException => error.Message,
        HttpRequestException => "The image could not be downloaded: " + error.Message,
        TaskCanceledException => "The download took too long. It is tried again in a moment.",
        IOException or UnauthorizedAccessException => "The downloaded image could not be saved: " + error.Message,
        _ => "The image could not be had: " + error.Message,
    };
}
