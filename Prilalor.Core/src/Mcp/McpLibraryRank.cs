/*
 * Holds the filters for a library listing and the records for render details and requested render
 * changes. LibraryQuery trims and lowercases mode, media and project values, then checks them
 * against fixed lists or a UUID pattern. It also reports which filters the chosen listing ignores
 * and builds a text key from the API arguments. LibraryItem derives whether a render is finished
 * and whether it is a video from its fields, and RenderUpdate reports whether any change was
 * requested.
 */
using System.Text.RegularExpressions;

namespace Prilalor.Core.Mcp;

/// <summary>Filters for a library listing, with normalization of user-supplied values.</summary>
internal sealed record LibraryQuery(
    bool Community = false,
    bool Trending = false,
    int Limit = 12,
    string? Expert = null,
    string? Media = null,
    bool FavouritesOnly = false,
    string? Words = null,
    string? ProjectId = null)
{
    public const int WordsMax = 200;

    public static readonly string[] Modes = { "exterior", "interior", "masterplan", "landscape", "plan", "product", "text-to-render" };
    public static readonly string[] MediaKinds = { "image", "video" };

    private static readonly Regex Uuid = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
        RegexOptions.Compiled);

    public static string? NormalizeMode(string? mode, out bool valid) => Normalize(mode, Modes, out valid);

    public static string? NormalizeMedia(string? media, out bool valid) => Normalize(media, MediaKinds, out valid);

    public static string? NormalizeProject(string? id, out bool valid)
    {
        string text = (id ?? "").Trim();
        // Empty or whitespace input counts as valid and means no project filter, so it returns
        // null with valid true. A matching id is lowercased, so ids that differ only in case give
        // the same value.
        valid = text.Length == 0 || Uuid.IsMatch(text);
        if (!valid || text.Length <= 0)
            return null;
        return text.ToLowerInvariant();
    }

    private static string? Normalize(string? value, string[] allowed, out bool valid)
    {
        string text = (value ?? "").Trim().ToLowerInvariant();
        // Lowercasing happens before the check, so " Interior " becomes "interior" and matches,
        // while "foo" sets valid false and returns null.
        valid = text.Length == 0 || allowed.Contains(text);
        if (!valid || text.Length <= 0)
            return null;
        return text;
    }

    /// <summary>Filters that do not apply to the chosen listing.</summary>
    public IReadOnlyList<string> Ignored()
    {
        var ignored = new List<string>();
        // Trending only applies to the community listing. This early return means the other
        // filters are never reported as ignored outside it.
        if (!Community)
        {
            if (Trending)
                ignored.Add("Sort (trending is for the community)");
            return ignored;
        }
        if (Media != null)
            ignored.Add("Media");
        if (FavouritesOnly)
            ignored.Add("Favorites");
        if (!string.IsNullOrWhiteSpace(Words))
            ignored.Add("Search");
        if (ProjectId != null)
            ignored.Add("Project");
        return ignored;
    }

    public string Key => string.Join("|", LibraryArgsKey());

    /// <summary>
    /// Ordinal sorting makes the key independent of the order in which LibraryArgs yields pairs,
    /// giving text such as "a=1|b=2".
    /// </summary>
    private IEnumerable<string> LibraryArgsKey() =>
        PrilalorApi.LibraryArgs(this)
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => $"{p.Key}={p.Value}");
}

/// <summary>A single render in the library.</summary>
internal sealed record LibraryItem(string RenderId, bool Community, string State, string Prompt, string Expert, string ImageUrl, string ThumbnailUrl, DateTimeOffset? CreatedAt, string? Title = null, string? Author = null)
{
    /// <summary>
    /// Community renders count as finished whatever their State.
    /// </summary>
    public bool Finished => Community || State == "succeeded";

    /// <summary>
    /// The extension must be followed by a query string or the end of the URL, so
    /// ".../clip.MP4?x=1" matches and ".mp4x" does not.
    /// </summary>
    public bool IsVideo => ImageUrl is { } url
        && Regex.IsMatch(url, @"\.(mp4|webm|mov)(\?|$)", RegexOptions.IgnoreCase);
}

/// <summary>A thumbs up or down on a render, with reasons for a down vote.</summary>
internal sealed record RatingChange(string Verdict, IReadOnlyList<string> Reasons, string? Note)
{
    public const int NoteMax = 500;

    public static readonly string[] Verdicts = { "up", "down" };

    public static readonly string[] DownReasons =
    {
        "instruction_missed", "unrequested_change", "no_change",
        "style_or_material_wrong", "geometry_drift", "quality_artifacts"
    };
}

/// <summary>Changes requested for a render.</summary>
internal sealed record RenderUpdate(bool? Favorite = null, RatingChange? Rating = null, bool ClearRating = false, bool? Published = null)
{
    /// <summary>
    /// ClearRating on its own makes the update non-empty.
    /// </summary>
    public bool IsEmpty => !Favorite.HasValue && Rating is null && !ClearRating && !Published.HasValue;
}
