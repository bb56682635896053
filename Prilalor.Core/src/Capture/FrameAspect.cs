namespace Prilalor.Core.Capture;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// The shapes the capture frame can have: "view", the whole viewport, or a ratio of width to
/// height. A capture of another shape is cropped to the largest centred box of the frame's.
/// </summary>
internal static class FrameAspect
{
    public const string View = "view";

    /// <summary>Every shape, the whole view first, then the ratios the renders take.</summary>
    public static readonly IReadOnlyList<string> All = [View, .. ExtendChoices.All.Select(a => a.Item1)];

    /// <summary>A known shape as written in <see cref="All"/>; anything else is the whole view.</summary>
    public static string Normalize(string? aspect)
    {
        var word = (aspect ?? "").Trim().ToLowerInvariant().Replace('x', ':');
        return All.Contains(word) ? word : View;
    }

    /// <summary>The shape as a command-line option value, which takes no colon: 16:9 is 16x9.</summary>
    public static string Token(string aspect) => aspect == View ? "View" : aspect.Replace(':', 'x');

    /// <summary>Width over height, or null for the whole view.</summary>
    static double? Ratio(string? aspect)
    {
        var parts = Normalize(aspect).Split(':');
        return parts.Length == 2
            ? double.Parse(parts[0], CultureInfo.InvariantCulture) / double.Parse(parts[1], CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>The largest box of the shape centred in a picture of <paramref name="width"/> by <paramref name="height"/>.</summary>
    public static FrameBox Box(int width, int height, string? aspect)
    {
        if (Ratio(aspect) is not { } ratio || width <= 0 || height <= 0) return new FrameBox(0, 0, width, height);
        var w = Math.Min(width, Math.Max(1, (int)Math.Round(height * ratio)));
        var h = Math.Min(height, Math.Max(1, (int)Math.Round(w / ratio)));
        return new FrameBox((width - w) / 2, (height - h) / 2, w, h);
    }

    /// <summary>
    /// The width to capture the screen at so that, once cropped to the shape, the picture is
    /// <paramref name="width"/> wide: a shape narrower than the screen loses its sides.
    /// </summary>
    public static int CaptureWidth(int width, int screenW, int screenH, string? aspect)
    {
        if (Ratio(aspect) is not { } ratio || screenW <= 0 || screenH <= 0) return width;
        var screen = (double)screenW / screenH;
        return ratio >= screen ? width : (int)Math.Round(width * screen / ratio);
    }

    /// <summary>The words drawn in the frame's corner: the view and the shape it captures.</summary>
    public static string FrameLabel(string aspect, string viewName)
        => Normalize(aspect) == View ? viewName + " · whole view" : viewName + " · " + Normalize(aspect);
}

/// <summary>A box in pixels, from the top-left.</summary>
internal readonly record struct FrameBox(int X, int Y, int Width, int Height);
