using System.Runtime.CompilerServices;

namespace Prilalor.Core;

/// <summary>
/// Which project a given render definition is being built against, this
/// application's view.
///
/// <para>This is local: a pinned choice made here belongs to every editor in
/// the process holding that same definition object.</para>
/// </summary>
internal sealed class ProjectBoard
{
    /// <summary>The application's single board.</summary>
    public static ProjectBoard Shared { get; } = new();

    /// <summary>
    /// Every known claim on one definition, newest first.
    /// </summary>
    public IReadOnlyList<(Guid Owner, DefinitionProject Project)> Claims(object? definition)
    {
        // A null definition has no claims; it is never used as a table key.
        if (definition is null) return Array.Empty<(Guid, DefinitionProject)>();
        lock (_gate)
        {
            // Sorted by sequence, newest first, so the first entry is the winner that For returns.
            return _definitions.TryGetValue(definition, out var claims)
                ? claims.OrderByDescending(c => c.Value.Sequence)
                    .Select(c => (c.Key, c.Value.Project)).ToList()
                : new List<(Guid, DefinitionProject)>();
        }
    }

    /// <summary>
    /// One lock guards both the table and the sequence counter, so sequence numbers stay unique and
    /// ordered.
    /// </summary>
    private readonly object _gate = new();
    private readonly ConditionalWeakTable<object, Dictionary<Guid, Claim>> _definitions = new();
    private long _sequence;

    /// <summary>
    /// Records one owner's claim on a definition's location, or clears it.
    /// Returns whether what is winning for the definition changed.
    ///
    /// <para>Claims are keyed by owner, not by definition alone: two editors
    /// holding one definition object each have their own claim. Whichever
    /// claim changed last wins.</para>
    /// </summary>
    public bool Set(object definition, Guid owner, DefinitionProject? project)
    {
        lock (_gate)
        {
            // The table holds definitions weakly, so a definition's claims go away with it and
            // never keep it alive.
            var claims = _definitions.GetValue(definition, _ => new());
            var was = Winner(claims);
            if (project is null)
            {
                claims.Remove(owner);
                var afterClear = Winner(claims);
                // A change counts when either the winning owner or its project differs; clearing
                // the last claim turns a winner into none, which counts.
                return was?.Owner != afterClear?.Owner || was?.ProjectId != afterClear?.ProjectId;
            }
            // Restating the same project refreshes its details but keeps the
            // claim's place in the order.
            if (claims.TryGetValue(owner, out var held)
                && held.Project.ProjectId == project.ProjectId)
            {
                // The sequence is kept, so a refresh never moves this owner ahead of a newer
                // claim.
                claims[owner] = held with { Project = project };
                var afterRefresh = Winner(claims);
                return was?.Owner != afterRefresh?.Owner || was?.ProjectId != afterRefresh?.ProjectId;
            }
            // A new or different project takes the next sequence and so becomes the newest claim,
            // which wins.
            claims[owner] = new Claim(project, ++_sequence);
            var now = Winner(claims);
            return was?.Owner != now?.Owner || was?.ProjectId != now?.ProjectId;
        }
    }

    // The newest claim wins.
    private static (Guid Owner, string ProjectId)? Winner(Dictionary<Guid, Claim> claims) =>
        claims.Count == 0 ? null : claims.OrderByDescending(c => c.Value.Sequence)
            .Select(c => (c.Key, c.Value.Project.ProjectId)).First();

    /// <summary>The definition's pinned project, if any editor holds one.</summary>
    public DefinitionProject? For(object? definition) =>
        Claims(definition).Select(c => c.Project).FirstOrDefault();

    private sealed record Claim(DefinitionProject Project, long Sequence);
}
