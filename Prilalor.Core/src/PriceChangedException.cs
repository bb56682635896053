namespace Prilalor.Core;

using System;

// The price moved between askings. Carries the per-render figure and the
// number of renders so the new total can be shown.
internal sealed class PriceChangedException(int perRender, int renders) : Exception($"The price is now {perRender} credits a render.")
{
    public int PerRender { get; } = perRender;
    public int Renders { get; } = renders;
    /// <summary>
    /// For example 12 credits a render over 3 renders shows 36.
    /// </summary>
    public int Total => PerRender * Renders;
}
