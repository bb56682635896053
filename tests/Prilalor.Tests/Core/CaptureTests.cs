/*
 * Checks the capture helpers without Rhino: CaptureSize turns a requested width and a viewport
 * into render dimensions within fixed limits, FrameAspect picks a capture width, a centred crop
 * box and a label for a frame, and CaptureKey builds a 24-character key.
 */
using System.Globalization;
using Prilalor.Core.Capture;
using Xunit;

namespace Prilalor.Tests.Core;

public class CaptureTests
{
    [Fact]
    public void ACaptureIsSizedToTheViewAndCroppedToItsFrame()
    {
        // As the display capture sizes a 1920 × 1080 viewport, then crops the picture to the frame.
        Assert.Equal((1600, 900), CaptureSize.For(FrameAspect.CaptureWidth(1600, 1920, 1080, "view"), 1920, 1080));
        var width = FrameAspect.CaptureWidth(1600, 1920, 1080, "1x1");
        var (w, h) = CaptureSize.For(width, 1920, 1080);
        // 2844 × 1080 / 1920 = 1599.75 rounds to 1600, so the 1:1 crop keeps the full height.
        Assert.Equal((2844, 1600), (w, h));
        // The square is centred: (2844 − 1600) / 2 = 622.
        Assert.Equal(new FrameBox(622, 0, 1600, 1600), FrameAspect.Box(w, h, "1:1"));
        // A frame wider than the screen keeps the width and loses the top and bottom.
        Assert.Equal(1600, FrameAspect.CaptureWidth(1600, 1920, 1080, "21:9"));
        // 1600 × 9 / 21 ≈ 685.7 rounds to 686, leaving (900 − 686) / 2 = 107 above.
        Assert.Equal(new FrameBox(0, 107, 1600, 686), FrameAspect.Box(1600, 900, "21:9"));
        Assert.Equal("Top · 4:3", FrameAspect.FrameLabel("4X3", "Top"));
        // A frame it doesn't recognise falls back to the whole view.
        Assert.Equal("Top · whole view", FrameAspect.FrameLabel("7:3", "Top"));
    }

    [Fact]
    public void SizesStayWithinWhatARenderTakes()
    {
        Assert.Equal(CaptureSize.MinWidth, CaptureSize.ClampWidth(-5));
        Assert.Equal(CaptureSize.MaxWidth, CaptureSize.ClampWidth(10000));
        // An unknown viewport is 16:9; a tall one is held to the height ceiling.
        Assert.Equal((512, 288), CaptureSize.For(0, 0, 600));
        // 4096 × 1000 / 4000 = 1024, so the width shrinks with the height.
        Assert.Equal((1024, 4096), CaptureSize.For(2000, 1000, 4000));
        Assert.Equal((4096, 1), CaptureSize.For(4096, 100000, 1));
    }

    [Fact]
    public void ACaptureKeyIsTheSameInEveryCultureAndKeepsItsPartsApart()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            var key = CaptureKey.Of("line", "Perspective", 1600, 0.35, null);
            // Under de-DE, 0.35 would print with a comma, so a matching key shows the number is
            // not formatted by culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(key, CaptureKey.Of("line", "Perspective", 1600, 0.35, ""));
            Assert.Equal(24, key.Length);
            Assert.NotEqual(CaptureKey.Of("a", "bc"), CaptureKey.Of("ab", "c"));
            Assert.NotEqual(key, CaptureKey.Of("line", "Perspective", 1600, 0.36, null));
        }
        finally
        {
            // Restored so later tests on this thread run in the original culture.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
