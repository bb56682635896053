using Prilalor.Core.Viewer;
using Xunit;

namespace Prilalor.Tests.Core;

public class ViewerTests
{
    // A 1600 × 1200 image in an 800 × 600 area fits at half size.
    static readonly ViewBox Area = new(0, 0, 800, 600);

    [Fact]
    public void TheViewerZoomsAboutThePointerAndPansWhileZoomed()
    {
        var camera = new ViewerCamera();
        Assert.Equal(new ViewBox(0, 0, 800, 600), camera.Place(1600, 1200, Area));

        // One wheel step at the top-left quarter keeps the image pixel under the pointer still.
        var before = camera.ToImage(200, 150, 1600, 1200, Area);
        camera.ZoomBy(ViewerCamera.WheelStep, 1600, 1200, Area, 200, 150);
        Assert.False(camera.Fitted);
        Assert.Equal(0.6, camera.Scale(1600, 1200, Area), 9);
        var after = camera.ToImage(200, 150, 1600, 1200, Area);
        Assert.Equal(before.Item1, after.Item1, 6);
        Assert.Equal(before.Item2, after.Item2, 6);

        // Fitted again for a new picture, 1:1 about the centre, then a drag moves the picture with the pointer.
        camera.Fit();
        camera.Actual(1600, 1200, Area, 1);
        Assert.Equal(new ViewBox(-400, -300, 1600, 1200), camera.Place(1600, 1200, Area));
        camera.Pan(100, -50, 1600, 1200, Area);
        Assert.Equal(new ViewBox(-300, -350, 1600, 1200), camera.Place(1600, 1200, Area));

        // Zooming out to the fit, or past it, fits again.
        camera.ZoomBy(0.4, 1600, 1200, Area, 400, 300);
        Assert.True(camera.Fitted);
    }

    [Fact]
    public void ZoomAndPanStayWithinTheImageAndTheirLimits()
    {
        var camera = new ViewerCamera();
        camera.Pan(100, 100, 1600, 1200, Area);
        Assert.True(camera.Fitted);
        camera.ZoomBy(0, 1600, 1200, Area, 0, 0);
        camera.ZoomBy(double.NaN, 1600, 1200, Area, 0, 0);
        Assert.True(camera.Fitted);

        camera.ZoomBy(1000, 1600, 1200, Area, 400, 300);
        Assert.Equal(ViewerCamera.MaxPixelZoom, camera.Zoom);
        // A drag far past an edge stops with the image edge at the area's edge.
        camera.Pan(1e6, -1e6, 1600, 1200, Area);
        var placed = camera.Place(1600, 1200, Area);
        Assert.Equal((0.0, 600.0 - 1200 * 8), (placed.X, placed.Y));

        // A pixel size not yet known does not magnify past 2:1; a wide image centres the axis it does not fill.
        camera.Fit();
        camera.Actual(1600, 100, Area, 0);
        Assert.Equal(2, camera.Zoom);
        Assert.Equal(200, camera.Place(1600, 100, Area).Y);
        Assert.Equal(1, ViewerCamera.FitScale(0, 100, 800, 600));
    }
}
