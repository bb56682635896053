/*
 * Captures a Rhino view to an image, in a chosen display mode, with optional transparency and
 * grid. It builds on ViewCaptureComponent and supplies only its inputs, a settings reader and an
 * output writer. ReadSettings reads five settings inputs and resolves the display mode to an id
 * during the solve. It returns a key describing the settings and a delegate that takes a RhinoDoc
 * and performs the capture later. SetOutputs publishes the resulting ImageRef as the image, its
 * width and its height.
 */
using Grasshopper.Kernel;
using Prilalor.Capture;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Grasshopper.Types;
using Rhino;
using Rhino.Display;

namespace Prilalor.Grasshopper.Components;

// Free, local view capture: any view (or a named view), in any
// display mode, with the Grasshopper preview in, the thumbnail
// is the picture.
public sealed class CaptureComponent : ViewCaptureComponent
{
    public CaptureComponent()
        : base("prilalor Capture", "Capture",
            "Capture a Rhino view as an prilalor Image, in any display mode, with the Grasshopper "
            + "preview in it. Free and local: nothing is sent. The thumbnail is the capture.") { }

    public override Guid ComponentGuid => new("97bc3d9f-c246-489b-8629-2496d278dec9");

    protected override System.Drawing.Bitmap? Icon => Icons.Load("capture-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    private protected override string Kind => "capture";
    /// <summary>
    /// These are indices into the input list registered below: 5 is Auto and 6 is Capture. They
    /// must change if the inputs are reordered.
    /// </summary>
    private protected override int AutoInput => 5;
    private protected override int CaptureInput => 6;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("View", "View",
            "A view (\"Perspective\") or a named view. Empty: the active view.",
            GH_ParamAccess.item);
        p.AddTextParameter("Display mode", "Display mode",
            "Any display mode in this Rhino, by name: Shaded, Arctic, Pen, Technical, Rendered, "
            + "Ghosted, or one of your own. Empty: the view's own mode. The view is put back as it was.",
            GH_ParamAccess.item);
        p.AddIntegerParameter("Width", "Width",
            $"Width in pixels ({CaptureSize.MinWidth}–{CaptureSize.MaxWidth}). The height follows the view.",
            GH_ParamAccess.item, CaptureSize.DefaultWidth);
        p.AddBooleanParameter("Transparent", "Transparent",
            "Leave the background transparent.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Grid", "Grid", "Show the grid and axes.",
            GH_ParamAccess.item, false);
        p.AddBooleanParameter("Auto", "Auto",
            "Capture again whenever an input changes (at most once per "
            + "solve). Off: capture only when you click Capture. Either "
            + "way, click Capture after moving the camera.",
            GH_ParamAccess.item, true);
        p.AddBooleanParameter("Capture", "Capture",
            "The Capture button on the component does this; wire a Button here to press it from "
            + "the definition. Each press captures the view now.",
            GH_ParamAccess.item, false);
        // Only View and Display mode may be left unconnected; the other inputs fall back to their
        // registered defaults.
        p[0].Optional = true;
        p[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddParameter(new PrilalorImageParam(), "Image", "Image",
            "The captured view, ready for prilalor Render.", GH_ParamAccess.item);
        p.AddIntegerParameter("Width", "Width", "The capture's width in pixels.", GH_ParamAccess.item);
        p.AddIntegerParameter("Height", "Height", "The capture's height in pixels.", GH_ParamAccess.item);
    }

    private protected override bool ReadSettings(
        IGH_DataAccess da,
        out string key,
        out Func<RhinoDoc, CapturedImage> capture,
        out string? problem)
    {
        string? view = null;
        string? modeName = null;
        var width = CaptureSize.DefaultWidth;
        var transparent = false;
        var grid = false;
        // The return values are discarded, so any input that yields no data keeps the value preset
        // above.
        _ = da.GetData(0, ref view);
        _ = da.GetData(1, ref modeName);
        _ = da.GetData(2, ref width);
        _ = da.GetData(3, ref transparent);
        _ = da.GetData(4, ref grid);
        // Whitespace-only text becomes null, and other text is trimmed; for example, " Top "
        // becomes "Top".
        view = string.IsNullOrWhiteSpace(view) ? null : view.Trim();

        // Both out values must be assigned before the early return below. The placeholder delegate
        // throws if it is ever invoked.
        key = "";
        capture = _ => throw new InvalidOperationException();
        // Resolved now, on the solve: the solution key tracks the mode (by id), so a
        // mode that is added, renamed, or removed recaptures instead of publishing stale.
        Guid? modeId = null;
        try
        {
            // A null result from FindMode leaves modeId null. An InvalidOperationException from
            // FindMode becomes the problem text, and ReadSettings returns false.
            modeId = DisplayCapture.FindMode(modeName)?.Id;
        }
        catch (InvalidOperationException ex)
        {
            problem = ex.Message;
            return false;
        }
        // An out-of-range width only adds a remark. The key uses the clamped width, so all widths
        // above MaxWidth share one key.
        if (CaptureSize.ClampWidth(width) != width)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"Width is kept between {CaptureSize.MinWidth} and {CaptureSize.MaxWidth}.");
        problem = null;
        // A change to any of these values (view, mode id, clamped width, transparent, grid) gives
        // a different key.
        key = CaptureKey.Of(
            "capture",
            view,
            modeId,
            CaptureSize.ClampWidth(width),
            transparent,
            grid);
        // The lambda captures the local settings, so it runs later with the values read on this
        // solve.
        capture = doc =>
        {
            // A custom mode may have been removed since the key was taken (edit the mode in
            // Rhino, then press Capture): fail in words, don't capture Shaded instead.
            var mode = modeId is { } id ? DisplayModeDescription.GetDisplayMode(id) : null;
            // A null modeId means no mode was named, so the capture passes a null mode. Only a
            // named mode that has since disappeared throws.
            if (modeId is not null && mode is null)
                throw new InvalidOperationException("That display mode was removed from Rhino.");
            return DisplayCapture.Capture(doc, view, width, mode, transparent, grid);
        };
        return true;
    }

    private protected override void SetOutputs(IGH_DataAccess da, ImageRef image)
    {
        // The message is set once per solve, on the first iteration. SizeText receives the image
        // even when it is null.
        if (da.Iteration == 0)
            Message = SizeText(image);
        // With no image, the three outputs are left unset.
        if (image is null)
            return;
        da.SetData(0, new PrilalorImageGoo(image));
        da.SetData(1, image.Width);
        da.SetData(2, image.Height);
    }
}
