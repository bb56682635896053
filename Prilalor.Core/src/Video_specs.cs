namespace Prilalor.Core;

/// <summary>One Animate model: the id its request carries, and whether the price
/// or the moves tell two models apart. v1.1 Lite and v1.1 Cinematic are the same
/// id; only cinematic and per_second say which one runs and what it costs.</summary>
internal sealed record VideoModel(string Id, string Label, bool Cinematic)
{
    /// <summary>
    /// Only v1.1 has a fixed length; every other model is charged and asked for by the second.
    /// </summary>
    public bool PerSecond => Id != VideoOptions.V11;
}

/// <summary>Video parameters, as a per-seat preference carries them between runs.</summary>
internal static class VideoOptions
{
    public const string V11 = "v1.1";
    public const string V20 = "v2.0";
    public const string V20Flash = "v2.0-flash";
    public const int DefaultDuration = 10;
    public const int V11LiteSeconds = 8;
    public const int V11CinematicSeconds = 10;
    public const int V11CinematicCredits = 200;
    public const string Auto = "auto";
    public const string DefaultMotion = "subtle";
    public const string DefaultCamera = "static";
    public const int MaxMoves = 2;

    /// <summary>
    /// Order matters: Models[0] is the default, and ParseModel maps older names by index, so
    /// reordering changes what remembered settings pick.
    /// </summary>
    public static readonly IReadOnlyList<VideoModel> Models =
    [
        new(V20Flash, "v2.0 Flash", false),
        new(V20, "v2.0 Cinematic", false),
        new(V11, "v1.1 Lite", false),
        new(V11, "v1.1 Cinematic", true)
    ];

    /// <summary>
    /// Only these lengths are offered; v1.1 ignores them and uses its own fixed seconds.
    /// </summary>
    public static readonly IReadOnlyList<int> Durations = [10, 15];
    public static readonly IReadOnlyList<string> Motions = [Auto, "subtle", "balanced", "dynamic"];

    /// <summary>The pickable camera moves and what each one does.</summary>
    public static readonly IReadOnlyList<(string Name, string Request)> CameraPresets =
    [
        ("Auto", Auto),
        ("Static", DefaultCamera),
        ("Walkthrough", "truck-right,pan-left"),
        ("Room showcase", "orbit-right"),
        ("Drone view", "pedestal-up,tilt-down"),
        ("Pull back", "dolly-out,tilt-up"),
        ("Hero shot", "dolly-in,tilt-up"),
        ("Detail focus", "zoom-in")
    ];

    /// <summary>The moves a comma pair may combine from.</summary>
    public static readonly IReadOnlyList<string> Moves =
    [
        "dolly-in", "dolly-out", "truck-left", "truck-right", "pedestal-up", "pedestal-down",
        "pan-left", "pan-right", "tilt-up", "tilt-down", "orbit-left", "orbit-right", "zoom-in", "zoom-out"
    ];

    /// <summary>The model a remembered setting names: first by its label, then by
    /// its id or an older name. The default when empty, null when it names none.</summary>
    public static VideoModel? ParseModel(string? text)
    {
        // Labels are compared after Normalize, so case, extra spaces and a middle dot do not stop
        // a match.
        var key = Normalize(text);
        if (key.Length == 0)
        {
            return Models[0];
        }

        // Labels are tried before ids because "v1.1" is shared by two models; a bare "v1.1" falls
        // through to Lite.
        foreach (var model in Models)
        {
            if (key == Normalize(model.Label))
            {
                return model;
            }
        }

        return key switch
        {
            V20Flash or "flash" => Models[0],
            V20 or "cinematic" => Models[1],
            V11 or "lite" or "v1.1-lite" => Models[2],
            "v1.1-cinematic" => Models[3],
            _ => null
        };
    }

    /// <summary>A remembered camera setting: a preset by either name, or a move
    /// or comma pair from the list. Null when it no longer means that.</summary>
    public static string? ParseCamera(string? text)
    {
        var value = (text ?? "").Trim();
        if (value.Length == 0)
        {
            return DefaultCamera;
        }

        foreach (var (name, move) in CameraPresets)
        {
            // A preset matches by its move or its display name, with case ignored, and always
            // returns the move.
            if (string.Equals(value, move, StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, name, StringComparison.OrdinalIgnoreCase))
            {
                return move;
            }
        }

        // Any other value must be one or two known moves; for example, "Dolly-In, tilt-up" becomes
        // "dolly-in,tilt-up", and three moves or an unknown one give null.
        var parts = value.ToLowerInvariant().Split(',').Select(x => x.Trim()).ToList();
        return parts.Count <= MaxMoves && parts.All(x => Moves.Contains(x)) ? string.Join(",", parts) : null;
    }

    public static string? ParseMotion(string? text)
    {
        var value = (text ?? "").Trim().ToLowerInvariant();
        if (value.Length == 0)
        {
            return DefaultMotion;
        }

        // An unknown motion gives null, not the default, so the caller can tell a stale setting
        // from an empty one.
        return Motions.Contains(value) ? value : null;
    }

    /// <summary>The clip length the request body should carry for this model.</summary>
    public static int Seconds(VideoModel model, int duration) =>
        model.PerSecond ? duration : (model.Cinematic ? V11CinematicSeconds : V11LiteSeconds);

    /// <summary>
    /// Tabs, runs of spaces and a middle dot all become one space, so "v2.0 · Flash" matches "v2.0
    /// Flash".
    /// </summary>
    internal static string Normalize(string? text) =>
        string.Join(' ', (text ?? "").Trim().ToLowerInvariant().Replace("·", " ")
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries));
}
