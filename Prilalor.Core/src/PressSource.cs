using System;
using Prilalor.Core.Display;

namespace Prilalor.Core;

/// <summary>
/// One input to a render: an image the machine is meant to look at. This is
/// different from <see cref="ReferenceImage"/>, which is an image the model is
/// meant to follow.
///
/// The dimensions are only a hint. The pixels come either from memory
/// (<see cref="Png"/>) or from a file on disk (<see cref="Path"/>).
/// </summary>
internal sealed record PressSource(
    string Name,
    int Width,
    int Height,
    byte[]? Png = null,
    string? Path = null,
    string? RenderId = null)
{
    /// <summary>Build a source from a screen capture, keeping its pixels in memory.</summary>
    public static PressSource FromCapture(CapturedImage grab) =>
        new(grab.ViewName, grab.Width, grab.Height, grab.Png)
        {
            DisplayMode = grab.DisplayMode,
            Captured = true,
        };

    /// <summary>Whether this source came from a screen capture.</summary>
    public bool Captured { get; init; }

    /// <summary>
    /// Carried over from the capture; a file source leaves it null.
    /// </summary>
    public string? DisplayMode { get; init; }

    /// <summary>Read an image from disk, head only. If it is one of prilalor's own
    /// results, <paramref name="renderId"/> is its id.</summary>
    public static PressSource FromFile(string path, string? renderId = null)
    {
        // The result of the header read is ignored, so an unreadable header leaves whatever width
        // and height the call wrote out, and the file is still accepted.
        ImageHeader.TryReadSize(path, out var width, out var height);
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        // A file that was pulled from prilalor is named after the image with its id
        // appended, so the id is stripped back off the name:
        // press-of-panel-flags-a79d8dcb841f → "press-of-panel-flags".
        if (renderId is { Length: > 0 })
        {
            // The leading dash is part of the match, so a name that merely ends in the id's
            // characters without the dash keeps them.
            var tag = "-" + renderId;
            // Stripping needs at least one character before the tag, so a file named exactly "-id"
            // keeps its whole name.
            if (name.Length > tag.Length && name.EndsWith(tag, StringComparison.Ordinal))
                name = name[..^tag.Length];
        }
        // An empty name, such as from ".png", becomes "image".
        return new(name.Length == 0 ? "image" : name, width, height, Path: path,
                   RenderId: renderId);
    }

    /// <summary>The pixels, whichever of <see cref="Png"/> or <see cref="Path"/>
    /// the source carries.</summary>
    public byte[] Bytes() => Png ??
        (Path is { } p && System.IO.File.Exists(p)
            ? System.IO.File.ReadAllBytes(p)
            : throw new InvalidOperationException(
                "A Source image is not on this computer: " + (Path ?? Name)));

    /// <summary>The pixels if they can still be had, else <c>null</c>, for
    /// callers that do not strictly need them.</summary>
    public byte[]? TryBytes()
    {
        // Unlike Bytes, a missing file yields null instead of throwing, and in-memory pixels win
        // over the path.
        try { return Png ?? (Path is { } p && System.IO.File.Exists(p) ? System.IO.File.ReadAllBytes(p) : null); }
        catch (System.IO.IOException) { return null; }                     // gone, locked, a directory
        catch (UnauthorizedAccessException) { return null; }
    }
}
