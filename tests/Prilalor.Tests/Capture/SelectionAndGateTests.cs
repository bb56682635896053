/*
 * Checks that SelectionHidden clears the selection only while it is alive, and that CaptureGate
 * counts nested captures and stays busy until each handle is disposed.
 */
using Prilalor.Capture;
using Xunit;

namespace Prilalor.Tests.Capture;

[Collection("Rhino")]
public class SelectionAndGateTests
{
    [Fact]
    public void TheSelectionIsPutAwayForTheCaptureAndBackAfterIt()
    {
        using var doc = Model.WithBox();
        var box = doc.Objects.First();
        box.Select(true);

        using (new SelectionHidden(doc))
            Assert.Empty(doc.Objects.GetSelectedObjects(false, false));

        Assert.True(box.IsSelected(false));
    }

    [Fact]
    public void TheGateStaysBusyUntilTheLastCaptureEndsAndASecondEndDoesNothing()
    {
        var first = CaptureGate.Enter();
        var second = CaptureGate.Enter();

        first.Dispose();
        // A second Dispose of the same handle is ignored, so the gate stays busy for the capture
        // still open.
        first.Dispose();
        Assert.True(CaptureGate.Busy);

        second.Dispose();
        Assert.False(CaptureGate.Busy);
    }
}
