using System.Security.Cryptography;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Where captures and line drawings are kept on this computer: one folder per kind, under the
/// session's cache folder, each file named by its contents so the same picture is kept once.
/// </summary>
internal sealed class CaptureStore(string root)
{
    public static CaptureStore Shared { get; } = new(Path.Combine(Services.Cache.Root, "captures"));

    /// <summary>Writes the picture and returns its path.</summary>
    public string Save(string kind, byte[] bytes, string extension)
    {
        string folder = Path.Combine(root, kind);
        Directory.CreateDirectory(folder);
        using var sha = SHA256.Create();
        string name = BitConverter.ToString(sha.ComputeHash(bytes), 0, 10).Replace("-", "").ToLowerInvariant();
        string path = Path.Combine(folder, kind + "-" + name + extension);
        if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        return path;
    }
}
