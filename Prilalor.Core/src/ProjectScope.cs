using System.Threading;

namespace Prilalor.Core;

/// <summary>
/// The project this application's generation calls are running against. One
/// static, so no caller in the binding chain needs a parameter for it.
/// </summary>
internal static class ProjectScope
{
    /// <summary>The project this application's generation calls are running against.</summary>
    public static string? Current => Ambient.Value;

    /// <summary>
    /// Runs a body with the project in view, restoring the old value
    /// unconditionally, including when the body throws.
    /// </summary>
    public static async Task<T> RunAsync<T>(string? projectId, Func<Task<T>> body)
    {
        // The earlier value is kept so nested runs restore their caller's project rather than
        // clearing it.
        var before = Ambient.Value;
        // A blank or whitespace id is stored as null, and others are trimmed, so Current never
        // holds padding.
        Ambient.Value = string.IsNullOrWhiteSpace(projectId) ? null : projectId.Trim();
        // Awaiting inside the try keeps the project set until the body's task finishes, not only
        // until it first yields.
        try { return await body().ConfigureAwait(false); }
        finally { Ambient.Value = before; }
    }

    // Per execution context, so concurrent runs each see their own project.
    private static readonly AsyncLocal<string?> Ambient = new();
}
