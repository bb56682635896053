using Prilalor.Core.Mcp;
namespace Prilalor.Core.Downloads;

/// <summary>
/// What a finished download came to — the files that exist now, and the kind that decides
/// what the run writes where.
/// </summary>
internal sealed record DownloadOutcome(IReadOnlyList<string> Files, string Format, int Renders)
{
    /// <summary>The DXF this run produced, if it produced one.</summary>
    public string? Dxf => Format == "dxf"
        ? Files.FirstOrDefault(f => f.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)) ?? Files.FirstOrDefault()
        : null;
}

/// <summary>
/// Downloads prilalor renders into the run's <see cref="Folder">own folder</see>, next to where the
/// definition was saved. <para/>
/// Render ids arrive in ONE list; they are chunked, and each chunk is fetched on its own
/// link into the same folder, so one timeout never has to cover all of them.
/// </summary>
internal static class DownloadRun
{
    /// <summary>
    /// The run's folder — next to the saved definition, named after it. Before a save there
    /// is nowhere sensible next to, so Documents.
    /// </summary>
    public static string Folder(string? definitionPath) => string.IsNullOrEmpty(definitionPath)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "prilalor downloads")
        : Path.Combine(Path.GetDirectoryName(definitionPath)!, Path.GetFileNameWithoutExtension(definitionPath) + " prilalor downloads");

    /// <summary>Whether a string is a render id (digits only, at most 19 of them).</summary>
    public static bool IsRenderId(string? id) => id is { Length: > 0 and <= 19 } && id.All(c => c is >= '0' and <= '9');

    /// <summary>
    /// A plain reason a download cannot even be asked for — checked locally, without
    /// spending the request: a format is needed, so is at least one render, and a DXF is
    /// made from one render. <c>null</c> when the run can go ahead.
    /// </summary>
    public static string? Problem(IReadOnlyList<string> renderIds, string? format)
    {
        // Checked first, so a missing format is reported even when no renders are connected.
        if (format is null) return $"Format is one of: {string.Join(", ", PrilalorApi.DownloadFormats)}.";
        if (renderIds.Count == 0) return "Connect Results: prilalor renders from prilalor Render, prilalor Library or any prilalor action.";
        // A count above one is refused here because a DXF request is limited to a single render.
        if (format == "dxf" && renderIds.Count > 1) return $"A DXF is made from one render at a time; {renderIds.Count} are connected. Pick one with List Item.";
        return null;
    }

    /// <summary>Runs the download. <paramref name="progress"/> is called off the Rhino thread and must only update its own UI.</summary>
    public static async Task<DownloadOutcome> RunAsync(
        PrilalorApi api, LinkDownloader downloader, IReadOnlyList<string> renderIds,
        string? format, string folder, Action<string> progress, CancellationToken ct)
    {
        // one render per ID, no matter how often it was connected
        var ids = renderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        // Validation runs on the de-duplicated list, so the same id connected twice does not trip
        // the one-render DXF rule.
        if (Problem(ids, format) is { } problem)
            throw new PrilalorException(problem, "VALIDATION_FAILED");

        var files = new List<string>();
        // Splits the ids by position into groups of at most 50 (120 ids give 50, 50 and 20), and
        // each group gets its own link and its own timeout.
        var chunks = ids.Select((id, i) => (id, i)).GroupBy(x => x.i / PrilalorApi.MaxDownloadRenders, x => x.id).Select(g => g.ToList()).ToList();
        for (var n = 0; n < chunks.Count; n++)
        {
            var chunk = chunks[n];
            progress(chunks.Count > 1 ? $"Preparing {n + 1} of {chunks.Count}…" : "Preparing…");
            // The link is asked for per chunk and only when its turn comes, so a link is never
            // left waiting while an earlier chunk downloads.
            var link = await api.DownloadLinkAsync(chunk, format, ct).ConfigureAwait(false);
            progress(link.Kind switch
            {
                "dxf" => "Converting to DXF (up to 2 minutes)…",
                "zip" when chunks.Count > 1 => $"Downloading {n + 1} of {chunks.Count}…",
                "zip" => $"Downloading {chunk.Count}…",
                _ => "Downloading…",
            });
            // Every chunk lands in the same folder, so a later chunk that brings a file with an
            // existing name replaces the earlier one.
            files.AddRange(await downloader.FetchAsync(link, folder, FallbackName(chunk, format, link.Kind), ct).ConfigureAwait(false));
        }
        // The format is known to be non-null here because Problem would have thrown otherwise, and
        // the render count is the number of distinct ids rather than files.
        return new DownloadOutcome(files, format!, ids.Count);
    }

    /// <summary>The name to use when the answer has nothing to say.</summary>
    internal static string FallbackName(IReadOnlyList<string> ids, string? format, string kind) =>
        kind == "zip" ? "prilalor-renders.zip"
        : kind == "dxf" ? $"prilalor-render-{ids[0]}.dxf"
        : $"prilalor-render-{ids[0]}.{(format == "original" ? "png" : format)}";
}
