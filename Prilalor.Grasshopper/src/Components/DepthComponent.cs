/*
 * Captures the depth pass of a Rhino view as an image, building on ViewCaptureComponent.
 * ReadSettings reads only a view name and a width. It returns a key built from "depth", the view
 * and the clamped width, together with a delegate that calls DepthCapture.Capture with the
 * document passed to it. SetOutputs publishes the image with its width and height, the same way
 * the colour capture does.
 */
using Grasshopper.Kernel;
using Prilalor.Capture;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Grasshopper.Types;
using Rhino;

namespace Prilalor.Grasshopper.Components;

// The depth pass of a Rhino view, as an image.
public sealed class DepthComponent : ViewCaptureComponent
{
    public DepthComponent()
        : base("prilalor Depth", "Depth",
            "The depth pass of a Rhino view as an prilalor Image: near surfaces white, far ones "
            + "dark gray, the empty background black. Surfaces and meshes only. Use it as "
            + "prilalor Render's source image. Free and local.") { }

    public override Guid ComponentGuid => new("f2e5df07-bd59-4927-9485-b42f4f1bb7a0");

    protected override System.Drawing.Bitmap? Icon => Icons.Load("depth-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    private protected override string Kind => "depth";
    /// <summary>
    /// These are indices into the input list below: Auto is 2 and Capture is 3. They must be
    /// updated if inputs are added before them.
    /// </summary>
    private protected override int AutoInput => 2;
    private protected override int CaptureInput => 3;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("View", "View",
            "A view (\"Perspective\") or a named view. Empty: the active view.",
            GH_ParamAccess.item);
        p.AddIntegerParameter("Width", "Width",
            $"Width in pixels ({CaptureSize.MinWidth}–{CaptureSize.MaxWidth}). Rhino measures depth at the view's "
            + "size on screen; the pass is scaled smoothly to this width.",
            GH_ParamAccess.item, CaptureSize.DefaultWidth);
        p.AddBooleanParameter("Auto", "Auto",
            "Capture again whenever an input changes (at most once per solve). Off: only when "
            + "you click Capture. Either way, click Capture after moving the camera.",
            GH_ParamAccess.item, true);
        p.AddBooleanParameter("Capture", "Capture",
            "The Capture button on the component does this; wire a Button here to press it from "
            + "the definition. Each press captures the depth pass now.",
            GH_ParamAccess.item, false);
        // Only View is optional; Width, Auto and Capture fall back to their defaults.
        p[0].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddParameter(new PrilalorImageParam(), "Image", "Image",
            "The depth pass: near white, far dark, background black.", GH_ParamAccess.item);
        p.AddIntegerParameter("Width", "Width", "The pass's width in pixels.", GH_ParamAccess.item);
        p.AddIntegerParameter("Height", "Height", "The pass's height in pixels.", GH_ParamAccess.item);
    }

    private protected override bool ReadSettings(
        IGH_DataAccess da,
        out string key,
        out Func<RhinoDoc, CapturedImage> capture,
        out string? problem)
    {
        string? view = null;
        var width = CaptureSize.DefaultWidth;
        _ = da.GetData(0, ref view);
        _ = da.GetData(1, ref width);
        // Whitespace-only text becomes null and other text is trimmed, so "Top" and " Top " give
        // the same key.
        view = string.IsNullOrWhiteSpace(view) ? null : view.Trim();
        // An out-of-range width adds a remark but does not stop the capture.
        if (CaptureSize.ClampWidth(width) != width)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                $"Width is kept between {CaptureSize.MinWidth} and {CaptureSize.MaxWidth}.");
        problem = null;
        // The key holds only the kind, the view and the clamped width. Two widths above MaxWidth
        // therefore produce the same key.
        key = CaptureKey.Of("depth", view, CaptureSize.ClampWidth(width));
        // The delegate keeps the view and width read on this solve and captures only when invoked
        // with a document.
        capture = doc => DepthCapture.Capture(doc, view, width);
        return true;
    }

    private protected override void SetOutputs(IGH_DataAccess da, ImageRef image)
    {
        // The size message is set only on the first iteration, before the null check, so it is set
        // even when there is no image.
        if (da.Iteration == 0)
            Message = SizeText(image);
        if (image is null)
            return;
        da.SetData(0, new PrilalorImageGoo(image));
        da.SetData(1, image.Width);
        da.SetData(2, image.Height);
    }
}
