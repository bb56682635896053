using System;
using System.Drawing;
using System.Drawing.Imaging;
using Rhino;
using Rhino.Display;
using Prilalor.Core;
using Prilalor.Core.Capture;

namespace Prilalor.Capture;

/// <summary>
/// A grey map of how far each pixel is from the camera.
/// <para>
/// ControlNet's depth models want the distance itself, with near things one colour and far things another - which is
/// what this is. Background pixels are told apart from the model's own before the map is built.
/// </para>
/// </summary>
internal static class DepthCapture
{
    /// <summary>Above this many pixels the depth buffer is read at every other pixel rather than at each one.</summary>
    private const long MaxReads = 4000000;

    /// <summary>
    /// The view's depth, as a grey PNG.
    /// <para>
    /// Isocurves, wires, curves, points, text, annotations and lights are left out, so only surfaces and meshes count.
    /// </para>
    /// </summary>
    public static CapturedImage Capture(RhinoDoc doc, string? view, int width)
    {
        using var target = ViewTarget.Open(doc, view);
        var viewport = target.Viewport;
        var screen = viewport.Size;
        // A minimised or collapsed view has no pixels to read, and would divide by zero in the
        // coverage below.
        if (screen.Width <= 0 || screen.Height <= 0)
            throw new InvalidOperationException("The view has no size on screen.");

        using var capture = new ZBufferCapture(viewport);
        capture.ShowIsocurves(false);
        capture.ShowMeshWires(false);
        capture.ShowCurves(false);
        capture.ShowPoints(false);
        capture.ShowText(false);
        capture.ShowAnnotations(false);
        capture.ShowLights(false);

        // Counted after the overlays are switched off, so curves and text alone report no hits.
        var hits = capture.HitCount();
        if (hits <= 0)
            throw new InvalidOperationException("Nothing in the view has depth: there are no surfaces or meshes in it.");

        // The buffer is the screen's own size, so reading every pixel is millions of calls.
        var step = (long)screen.Width * screen.Height > MaxReads ? 2 : 1;
        // Rounded up so the last column and row are still sampled. An odd width of 2561 gives 1281
        // samples, and the clamp keeps the last at 2560.
        var readWide = (screen.Width + step - 1) / step;
        var readTall = (screen.Height + step - 1) / step;

        var z = new float[readWide * readTall];
        for (var y = 0; y < readTall; y++)
            for (var x = 0; x < readWide; x++)
                z[y * readWide + x] = capture.ZValueAt(Math.Min(screen.Width - 1, x * step), Math.Min(screen.Height - 1, y * step));

        // The share of the screen that is background, from the count of pixels the model covers.
        var coverage = Math.Max(0.0, 1.0 - hits / ((double)screen.Width * screen.Height));
        var background = DepthMap.BackgroundTest(z, coverage);

        // The perspective divide reconstructs a real distance on a perspective view and a meaningless one on a parallel
        // view, where the background test is enough on its own.
        viewport.GetFrustum(out _, out _, out _, out _, out var near, out var far);
        var data = DepthMap.FromZ(z, background, viewport.IsPerspectiveProjection, near, far);

        // The output size follows the full screen shape, not the sampled grid, so a stride of two
        // does not halve the picture.
        var size = CaptureSize.For(width, screen.Width, screen.Height);
        var pixels = GrayImage.Resize(data, readWide, readTall, size.Width, size.Height);
        return new CapturedImage(PngWriter.Gray8(pixels, size.Width, size.Height), target.Name, size.Width, size.Height);
    }
}
