/*
 * Checks that DepthCapture turns the view of the Model.WithBox model into a grey PNG depth picture
 * sized from the width asked, and that it refuses a view whose only objects are curves. In the
 * first test, the greys are read back pixel by pixel and checked at three points: the background
 * is 0, the brightest value is DepthMap.Near, and some values lie strictly between DepthMap.Far
 * and DepthMap.Near.
 */
using Prilalor.Capture;
using Prilalor.Core.Capture;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Capture;

[Collection("Rhino")]
public class DepthCaptureTests
{
    [Fact]
    public void TheViewsDepthIsAGreyPictureNearBrightFarDarkBackgroundBlack()
    {
        using var doc = Model.WithBox();

        // A null view name ends up on the Perspective view, as the assertion below shows, and the
        // width of 600 gives a height of 400, two thirds of the width.
        var depth = DepthCapture.Capture(doc, null, 600);

        Assert.Equal(("Perspective", 600, 400), (depth.ViewName, depth.Width, depth.Height));
        using var png = Model.Png(depth.Png);
        // Only the red channel is kept, since the picture is grey, and rows come first, so
        // greys[0] is the top-left pixel, which lies on the background.
        var greys = (from y in Enumerable.Range(0, png.Height) from x in Enumerable.Range(0, png.Width) select png.GetPixel(x, y).R).ToList();
        Assert.Equal(0, greys[0]);
        Assert.Equal(DepthMap.Near, greys.Max());
        Assert.Contains(greys, g => g > DepthMap.Far && g < DepthMap.Near);
    }

    [Fact]
    public void CurvesAloneHaveNoDepth()
    {
        using var doc = Model.WithBox();
        // Deleting the model's only object and then adding a line leaves one flat curve, which is
        // the case Capture must reject.
        doc.Objects.Delete(doc.Objects.First(), true);
        doc.Objects.Add(new LineCurve(Point3d.Origin, new Point3d(10, 10, 0)), null);

        var error = Assert.Throws<InvalidOperationException>(() => DepthCapture.Capture(doc, null, 600));

        Assert.StartsWith("Nothing in the view has depth", error.Message);
    }
}
