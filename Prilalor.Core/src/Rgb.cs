/*
 * Holds an sRGB colour and derives readable-text figures from it: channels are linearised,
 * weighted into a luminance, and two luminances give a contrast ratio; colours can also be blended
 * and printed as hex.
 */
using System;

namespace Prilalor.Core;

/// <summary>An sRGB colour with the luminance and contrast figures used to pick readable text.</summary>
internal readonly record struct Rgb(byte R, byte G, byte B)
{
    public static readonly Rgb White = new(255, 255, 255);
    public static readonly Rgb Black = new(0, 0, 0);

    public static Rgb Hex(int v) => new((byte)(v >> 16 & 255), (byte)(v >> 8 & 255), (byte)(v & 255));

    public double Luminance => 0.2126 * Linear(R) + 0.7152 * Linear(G) + 0.0722 * Linear(B);

    public bool IsDark => Luminance < 0.179;

    public static double Contrast(Rgb a, Rgb b)
    {
        var first = a.Luminance + 0.05;
        var second = b.Luminance + 0.05;
        // Dividing the larger by the smaller keeps the ratio at least 1 in either argument order;
        // white on black gives 1.05 / 0.05 = 21.
        return first > second ? first / second : second / first;
    }

    public Rgb Mix(Rgb other, double share)
        => new(Step(R, other.R, share), Step(G, other.G, share), Step(B, other.B, share));

    public override string ToString() => $"#{R:X2}{G:X2}{B:X2}";

    /// <summary>
    /// Share is clamped to 0..1, so a share of 0 returns this colour and a share of 1 returns the
    /// other.
    /// </summary>
    static byte Step(byte from, byte to, double share)
        => (byte)Math.Round(from + (to - from) * Math.Max(0d, Math.Min(1d, share)));

    static double Linear(byte channel)
    {
        var value = channel / 255d;
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }
}
