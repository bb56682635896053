/*
 * Checks ViewTarget. Open resolves a view or named view by name, shows a named view's camera in
 * the active viewport while the target is open, and restores the earlier camera on dispose.
 * Fingerprint gives a string that changes whenever the camera, viewport size or display mode
 * changes.
 */
using Prilalor.Capture;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Capture;

[Collection("Rhino")]
public class ViewTargetTests
{
    [Fact]
    public void ANamedViewIsDrawnInTheActiveViewAndItsCameraPutBackAfter()
    {
        using var doc = Model.WithBox();
        var viewport = doc.Views.ActiveView!.ActiveViewport;
        // The named view keeps the camera as it stands now, before the camera is moved away.
        doc.NamedViews.Add("corner", viewport.Id);
        var own = viewport.CameraLocation;
        viewport.SetCameraLocations(Point3d.Origin, new Point3d(50, 50, 50));

        // The name is trimmed, and the named view is drawn through the active Perspective
        // viewport.
        using (var target = ViewTarget.Open(doc, " corner "))
        {
            Assert.Equal(("corner", "Perspective"), (target.Name, target.Viewport.Name));
            Assert.Equal(own, target.Viewport.CameraLocation);
        }

        Assert.Equal(new Point3d(50, 50, 50), viewport.CameraLocation);
        // View names match ignoring case; an unknown name throws rather than falling back.
        Assert.Equal("Top", ViewTarget.Open(doc, "top").Name);
        Assert.Throws<InvalidOperationException>(() => ViewTarget.Open(doc, "nowhere"));
    }

    [Fact]
    public void TheFingerprintChangesWithTheCameraTheSizeAndTheDisplayMode()
    {
        using var doc = Model.WithBox();
        var viewport = doc.Views.ActiveView!.ActiveViewport;
        var before = ViewTarget.Fingerprint(doc, null);

        // Null means the active view, so it fingerprints the same as naming Perspective.
        Assert.Equal(before, ViewTarget.Fingerprint(doc, "Perspective"));
        viewport.SetCameraLocations(Point3d.Origin, new Point3d(50, 50, 50));
        var moved = ViewTarget.Fingerprint(doc, null);
        viewport.Size = new System.Drawing.Size(640, 480);
        var resized = ViewTarget.Fingerprint(doc, null);
        viewport.DisplayMode = Rhino.Display.DisplayModeDescription.FindByName("Wireframe")!;

        Assert.Equal(4, new[] { before, moved, resized, ViewTarget.Fingerprint(doc, null) }.Distinct().Count());
        // A view that cannot be found gives a readable marker instead of throwing.
        Assert.Equal("missing nowhere", ViewTarget.Fingerprint(doc, "nowhere"));
    }
}
