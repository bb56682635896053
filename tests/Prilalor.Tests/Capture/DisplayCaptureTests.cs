/*
 * Checks the view grabs made by ViewGrab and DisplayCapture. The PNG takes the width asked, with a
 * height that follows either the view's shape or a given frame ratio, and the display mode used is
 * reported by name. A transparent grab keeps a clear background and shows the grid only on
 * request. The view's grid and the object selection are left as they were once the grab is done,
 * and a display mode is looked up by name, where a misspelling is refused.
 */
using System.Drawing;
using Prilalor.Capture;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Capture;

[Collection("Rhino")]
public class DisplayCaptureTests
{
    [Fact]
    public void AViewIsGrabbedAtTheWidthAskedInItsOwnShape()
    {
        using var doc = Model.WithBox();

        // The height follows the view's shape: 1024 × 2/3 is 682.67, which gives 683.
        var grab = ViewGrab.Capture(doc, "Top", 1024);

        Assert.Equal(("Top", 1024, 683), (grab.ViewName, grab.Width, grab.Height));
        using var png = Model.Png(grab.Png);
        Assert.Equal(new Size(1024, 683), png.Size);
        Assert.Equal("Wireframe", grab.DisplayMode);
        // The grid is held off for the grab and put back after it.
        Assert.True(doc.Views.Find("Top", false)!.ActiveViewport.ConstructionGridVisible);
    }

    [Fact]
    public void AFrameShapeCropsTheGrabToTheWidthAsked()
    {
        using var doc = Model.WithBox();

        // The arguments are: the null view, width 800, the mode found from lower-case "shaded", no
        // transparency, no grid, and frame "1:1". The square frame gives 800 × 800, and the mode
        // is reported as "Shaded".
        var grab = DisplayCapture.Capture(doc, null, 800, DisplayCapture.FindMode("shaded"), false, false, "1:1");

        Assert.Equal((800, 800, "Shaded"), (grab.Width, grab.Height, grab.DisplayMode));
        // This checks the decoded PNG itself, not only the size the grab reports.
        Assert.Equal(800, Model.Png(grab.Png).Width);
    }

    [Fact]
    public void ATransparentGrabLeavesTheBackgroundClearAndShowsTheGridOnlyWhenAsked()
    {
        using var doc = Model.WithBox();

        // The two grabs differ only in the last argument: both are transparent, and only the
        // second asks for the grid.
        using var bare = Model.Png(DisplayCapture.Capture(doc, null, 600, null, true, false).Png);
        using var grid = Model.Png(DisplayCapture.Capture(doc, null, 600, null, true, true).Png);

        // The bottom-left pixel of the grab without the grid must have alpha 0, so the background
        // is left clear.
        Assert.Equal(0, bare.GetPixel(0, bare.Height - 1).A);
        Assert.True(Model.Inked(grid) > Model.Inked(bare));
    }

    [Fact]
    public void AMisspelledDisplayModeIsRefusedWithTheModesThereAre()
    {
        var error = Assert.Throws<InvalidOperationException>(() => DisplayCapture.FindMode("Shadded"));

        Assert.Contains("Wireframe", error.Message);
        // A blank name is not refused: FindMode gives null, the same value another test passes to
        // Capture as the display mode.
        Assert.Null(DisplayCapture.FindMode(" "));
    }

    [Fact]
    public void TheSelectionIsLeftOutOfTheGrabAndPutBackAfterIt()
    {
        using var doc = Model.WithBox();
        var line = doc.Objects.Add(new LineCurve(new Point3d(-20, 0, 0), new Point3d(20, 0, 0)), null);
        doc.Objects.Select(line);

        using var png = Model.Png(ViewGrab.Capture(doc, "Top", 600).Png);

        // Rhino draws selected objects yellow.
        var pixels = from y in Enumerable.Range(0, png.Height) from x in Enumerable.Range(0, png.Width) select png.GetPixel(x, y);
        // Yellow is taken as red and green above 200 with blue below 100, so the selected line
        // must not show in that colour.
        Assert.DoesNotContain(pixels, c => c.R > 200 && c.G > 200 && c.B < 100);
        // After the grab, the line is selected again.
        Assert.True(doc.Objects.FindId(line)!.IsSelected(false));
    }
}
