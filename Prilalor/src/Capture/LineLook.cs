using System.Drawing;

namespace Prilalor.Capture;

/// <summary>
/// How lines are drawn in a control image.
/// </summary>
/// <param name="Weight">Line thickness in pixels.</param>
/// <param name="Background">The control image's ground.</param>
/// <param name="Hidden">Whether hidden edges are drawn.</param>
internal sealed record LineLook(double Weight, Color Background, bool Hidden);
