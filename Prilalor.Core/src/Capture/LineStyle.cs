using System;

namespace Prilalor.Core.Capture;

/// <summary>
/// A site's stroke setting, in SVG user units: the one parser the setting is read through,
/// clamped to a safe range (a non-positive or unset value is the 2-unit default).
/// </summary>
internal static class LineStyle
{
    /// <summary>
    /// Used for NaN, zero and negative weights.
    /// </summary>
    public const double DefaultWeight = 2;

    /// <summary>Below this a hairline scales away to nothing; above the cap it floods the plate.</summary>
    public const double MinWeight = 0.25;
    /// <summary>
    /// Limits are inclusive, so 0.1 becomes 0.25 and 100 becomes 32.
    /// </summary>
    public const double MaxWeight = 32;

    /// <summary>The setting, clamped to the safe range; NaN or non-positive is the default.</summary>
    public static double Visible(double weight)
    {
        // NaN is checked by name, since it would pass through Math.Max/Math.Min unclamped.
        if (double.IsNaN(weight) || weight <= 0) return DefaultWeight;
        return Math.Max(MinWeight, Math.Min(MaxWeight, weight));
    }

    /// <summary>The occluded run's weight: 0.6 of the visible weight, never below the minimum.</summary>
    public static double Hidden(double weight) => Math.Max(MinWeight, Visible(weight) * 0.6);

    /// <summary>
    /// True for a visible ink (alpha above zero) whose Rec.709 luma is below 127.5.
    /// </summary>
    public static bool InkIsWhite(int r, int g, int b, int alpha) =>
        alpha > 0 && (0.2126 * r + 0.7152 * g + 0.0722 * b) < 127.5;
}
