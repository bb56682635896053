using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Prilalor.Core;

/// <summary>A picture knows how it was made</summary>
/// <remarks>
/// <para>Every time `prilalor` saves a picture to disk, a small JSON sidecar
/// can be written next to it: same name, <c>.json</c>. The sidecar
/// is the picture's recipe - the prompt, mode, engine and settings it
/// was asked for, and the view it was taken from.</para>
/// </remarks>
internal sealed record RenderNotes(
    string RenderId,
    string ImagePath,
    DateTimeOffset Created,
    string? Prompt,
    string? Mode,
    string? Engine,
    IReadOnlyDictionary<string, string>? Settings,
    string? View,
    string? DisplayMode,
    string? Aspect,
    int Credits,
    string? Link)
{
    /// <summary>The file's schema version.</summary>
    public const int Version = 1;

    /// <summary>The sidecar beside an image - the same path with the
    /// extension swapped for <c>.json</c>.</summary>
    public static string PathFor(string imagePath)
        => Path.ChangeExtension(imagePath, ".json")!;

    /// <summary>A job's completed render, as a <see cref="RenderNotes"/>.</summary>
    /// <param name="outcome">The service's report: render id, path, credits
    /// and link.</param>
    /// <param name="details">The job's own note: prompt, mode, engine.</param>
    /// <param name="brief">The job's brief, which fills in the prompt, the mode
    /// (or the expert), and the engine where <paramref name="details"/> leaves
    /// them unset, and supplies the engine settings.</param>
    /// <param name="source">The render's source - the view name, display mode
    /// and the viewport's frame - when there was one.</param>
    /// <param name="created">When the picture was written.</param>
    public static RenderNotes For(
        RenderOutcome outcome,
        Prilalor.Core.Jobs.RenderDetails? details,
        RenderBrief? brief,
        PressSource? source,
        DateTimeOffset created)
    {
        return new(
            RenderId: outcome.RenderId,
            ImagePath: outcome.Path,
            Created: created,
            Prompt: details?.Prompt ?? brief?.Prompt,
            Mode: details?.Mode ?? brief?.Mode ?? brief?.Expert,
            Engine: details?.Engine ?? brief?.Engine,
            Settings: brief?.Settings.Values,
            View: details?.ViewName ?? source?.Name,
            DisplayMode: source?.DisplayMode,
            Aspect: source is { Width: > 0, Height: > 0 }
                ? RenderJob.AspectFor(source.Width, source.Height)
                : null,
            Credits: outcome.Credits,
            Link: outcome.Link);
    }

    /// <summary>The prettified JSON.</summary>
    public string ToJson()
    {
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new() { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("version", Version);
            w.WriteString("app", $"prilalor for Rhino {Services.Version}");
            // Only the file name is stored, since the sidecar sits beside the image.
            w.WriteString("image", Path.GetFileName(ImagePath));
            w.WriteString("renderId", RenderId);
            // The timestamp is normalised to UTC and formatted invariantly, so the host culture
            // and offset never change it.
            w.WriteString("created", Created.ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            Text(w, "prompt", Prompt);
            Text(w, "mode", Mode);
            Text(w, "engine", Engine);
            // An empty settings map is written as null, like a missing one, so readers see one
            // form for "no settings".
            if (Settings is { Count: > 0 })
            {
                w.WriteStartObject("settings");
                // Ordinal key order keeps the output the same for equal settings, whatever order
                // the dictionary enumerates in.
                foreach (var (key, value) in Settings.OrderBy(k => k.Key, StringComparer.Ordinal))
                    w.WriteString(key, value);
                w.WriteEndObject();
            }
            else w.WriteNull("settings");
            Text(w, "view", View);
            Text(w, "displayMode", DisplayMode);
            Text(w, "aspect", Aspect);
            w.WriteNumber("credits", Credits);
            Text(w, "link", Link);
            w.WriteEndObject();
        }
        // The writer is disposed before the buffer is read, which flushes it; reading inside the
        // block could miss unflushed bytes. The trailing newline ends the file with a line break.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>Write the sidecar beside <see cref="ImagePath"/>.</summary>
    /// <returns><c>true</c> on success; <c>false</c> when the sidecar could
    /// not be written, including when one already exists.</returns>
    public bool TryWrite()
    {
        try
        {
            // The JSON is fully built before the file is opened, so a failure while building it
            // leaves no empty sidecar behind.
            var bytes = Encoding.UTF8.GetBytes(ToJson());
            // FileMode.CreateNew throws IOException when the sidecar already exists, so an earlier
            // sidecar is never replaced and the filter below turns that into false.
            using var file = new FileStream(PathFor(ImagePath), FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            file.Write(bytes, 0, bytes.Length);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                          or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>A string property - written as null when absent or blank.</summary>
    static void Text(Utf8JsonWriter w, string name, string? value)
    {
        // Whitespace-only text counts as absent; other values are trimmed.
        if (string.IsNullOrWhiteSpace(value)) w.WriteNull(name);
        else w.WriteString(name, value.Trim());
    }
}
