namespace Prilalor.Core;

/// <summary>The aspects an image can be extended to, with their picker labels.</summary>
internal static class ExtendChoices
{
    /// <summary>
    /// Also the first entry of All, so it matches what IndexOf returns for an unknown aspect.
    /// </summary>
    public const string Fallback = "16:9";

    /// <summary>The first aspect that differs from the image's own, or the fallback for an
    /// image with no size.</summary>
    public static string Default(int width, int height)
    {
        if (width <= 0 || height <= 0) return Fallback;
        // If own is not listed, First returns 16:9; if own is 16:9, it returns 3:2.
        var own = RenderJob.AspectFor(width, height);
        // First cannot throw here because All holds many distinct aspects.
        return All.First(choice => choice.Item1 != own).Item1;
    }

    /// <summary>The picker index of an aspect, or 0 when it is not listed.</summary>
    public static int IndexOf(string aspect)
    {
        for (var i = 0; i < All.Count; i++)
        {
            // The match is exact and ordinal, so "16:09" is not found and gives index 0.
            if (All[i].Item1 == aspect) return i;
        }
        return 0;
    }

    public static readonly IReadOnlyList<(string, string)> All =
    [
        ("16:9", "16:9 · wide"),
        ("3:2", "3:2"),
        ("4:3", "4:3"),
        ("1:1", "1:1 · square"),
        ("21:9", "21:9 · panorama"),
        ("5:4", "5:4"),
        ("4:5", "4:5"),
        ("3:4", "3:4"),
        ("2:3", "2:3"),
        ("9:16", "9:16 · tall"),
    ];
}
