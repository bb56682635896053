using System.Threading;
using Prilalor.Core.Jobs;
using Prilalor.Core.Mcp;

namespace Prilalor.Core;

/// <summary>
/// Composes what the server can say about a project into one answer: the
/// project, its renders and how many there are.
///
/// <para>Static and free of any view, so each application's Project window calls
/// the same code.</para>
/// </summary>
internal static class ProjectLookup
{
    /// <summary>
    /// A comparison key for a project, by pinned id when there is one, else by name.
    /// </summary>
    public static string? Key(string? name, string? pinnedId)
    {
        // A pinned id wins over a name, so a renamed project still compares equal to itself.
        var id = PinnedId(pinnedId);
        if (id is not null) return "id:" + id;
        // Names compare trimmed and lower-cased: " Lobby " and "lobby" both give "name:lobby".
        return string.IsNullOrWhiteSpace(name) ? null : "name:" + name.Trim().ToLowerInvariant();
    }

    /// <summary>The project id a reference names, as a bare id or at the end of a link.</summary>
    public static string? PinnedId(string? text)
    {
        var trimmed = (text ?? "").Trim();
        // The query or fragment is cut before trailing slashes, so ".../projects/<id>/?tab=1"
        // still ends in the id.
        var query = trimmed.IndexOfAny(['?', '#']);
        if (query >= 0) trimmed = trimmed[..query];
        trimmed = trimmed.TrimEnd('/');
        if (trimmed.Length == 0) return null;
        // Only the last path segment is parsed; the id comes back in the hyphenated "D" form
        // whatever form it had.
        return Guid.TryParse(trimmed[(trimmed.LastIndexOf('/') + 1)..], out var id)
            ? id.ToString("D")
            : null;
    }

    /// <summary>
    /// Answers for one project: by pinned id, or by <paramref name="name"/>
    /// through the project list (<paramref name="create"/> also creates it when
    /// nothing carries the name).
    /// </summary>
    public static async Task<ProjectAnswer?> ResolveAsync(PrilalorApi api, string? name,
        string? pinnedText, bool create, CancellationToken ct)
    {
        var pinned = PinnedId(pinnedText);
        if (pinned is not null)
        {
            // The open view returns up to 20 renders; the list entry is fetched too for the link
            // and full render count.
            var view = await api.GetProjectAsync(pinned, PrilalorApi.MaxProjectRenders, ct).ConfigureAwait(false);
            var listed = await api.ScanProjectsAsync(p => p.ProjectId == pinned, ct)
                .ConfigureAwait(false);
            var project = Merge(view.Project, listed);
            // The listed count is preferred, since the opened view holds at most 20 renders;
            // without it the count is how many came back.
            return new ProjectAnswer(project, view.Renders, listed?.Renders ?? view.Renders.Count, false);
        }
        if (string.IsNullOrWhiteSpace(name)) return null;
        var found = await api.FindProjectAsync(name, ct).ConfigureAwait(false);
        if (found is null)
        {
            // Without create, an unknown name gives null rather than a new project.
            if (!create) return null;
            // A just-created project has no renders, so the answer has an empty list, a count of 0
            // and Created set.
            return new ProjectAnswer(await api.CreateProjectAsync(name, ct).ConfigureAwait(false),
                Array.Empty<RenderSummary>(), 0, true);
        }
        var opened = await api.GetProjectAsync(found.ProjectId, PrilalorApi.MaxProjectRenders, ct).ConfigureAwait(false);
        return new ProjectAnswer(Merge(opened.Project, found), opened.Renders,
            found.Renders ?? opened.Renders.Count, false);
    }

    /// <summary>The opened project, with the link and render count the listed one has.</summary>
    private static ProjectInfo Merge(ProjectInfo opened, ProjectInfo? listed) => opened with
    {
        Link = opened.Link ?? listed?.Link,
        Renders = listed?.Renders ?? opened.Renders,
    };

    /// <summary>
    /// Resolves every finished render of a project into its cached file. A
    /// render that has no result yet, or one that will not download, is left
    /// out.
    ///
    /// <para>Entries keep the server's order.</para>
    /// </summary>
    public static async Task<IReadOnlyList<RenderOutcome>> ResultsAsync(PrilalorApi api,
        ResultCache cache, IReadOnlyList<RenderSummary> renders, string? link,
        CancellationToken ct)
    {
        var results = new List<RenderOutcome>();
        foreach (var render in renders)
        {
            // Only succeeded renders with a non-empty image URL are fetched; failed or running
            // ones are skipped quietly.
            if (render.State != "succeeded" || render.ImageUrl is not { Length: > 0 }) continue;
            try
            {
                // The render id is the cache key, so an image already cached is not downloaded
                // again.
                var file = await cache.EnsureAsync(render.RenderId, render.ImageUrl,
                    api.DownloadAsync, ct).ConfigureAwait(false);
                results.Add(new RenderOutcome(render.RenderId, file, file, link, 0));
            }
            catch (Exception error) when (error is PrilalorException or IOException
                or ArgumentException or HttpRequestException) { }
        }
        return results;
    }
}

/// <summary>
/// One answer about a project: the project, its renders, how many renders it
/// has, and whether it was created by the lookup.
/// </summary>
internal sealed record ProjectAnswer(ProjectInfo Project, IReadOnlyList<RenderSummary> Renders,
    int Count, bool Created);
