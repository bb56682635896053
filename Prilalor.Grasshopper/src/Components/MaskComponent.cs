/*
 * Projects closed model curves through a Rhino view into that view's pixel frame and outputs the
 * enclosed area as a mask region and its share of the image. Each solve reads the curves, the view
 * and an optional image, lets MaskProjection turn the curves into outlines, then lets
 * RegionBuilder join them into one region. The image path, view size, outline and empty text are
 * kept in fields that the canvas preview reads through IMaskPreview. Nothing carries over between
 * solves: the outline and message are reset at the start, so a failed solve leaves the preview
 * with no outline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Core.Regions;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;
using Rhino;
using Rhino.Geometry;
using GH_Convert = Grasshopper.Kernel.GH_Convert;
using Math = System.Math;

namespace Prilalor.Grasshopper.Components
{
    /// <summary>
    /// Closed curves, projected where the camera has them, as the mask region.
    /// The preview is the projected outline over the image. Free and local:
    /// nothing leaves the machine.
    /// </summary>
    public sealed class MaskComponent : GH_Component, IMaskPreview
    {
        string _image;                                                  // the image the outline is shown over
        (int Width, int Height) _view;
        IReadOnlyList<RegionPoint> _outline;
        /// <summary>
        /// Text the preview shows when there is no outline; Fail chooses it.
        /// </summary>
        string _empty = "Connect closed curves";

        public MaskComponent()
            : base("prilalor Mask", "Mask",
                   "Closed curves, seen from the view the image was captured from, as the area prilalor Edit changes or prilalor Erase removes. Shows the area over the image. Free and local: nothing is sent.",
                   "prilalor", "    Edit")
        { }

        public override Guid ComponentGuid => new("9f797819-69fe-4fa4-9225-5b719c2502b2");

        protected override System.Drawing.Bitmap Icon => Icons.Load("mask-24.png");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        string IMaskPreview.MaskImage => _image;

        (int, int) IMaskPreview.MaskView => _view;

        IReadOnlyList<RegionPoint> IMaskPreview.MaskOutline => _outline;

        string IMaskPreview.MaskEmpty => _empty;

        public override void CreateAttributes() => m_attributes = new MaskAttributes(this, this);

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddCurveParameter("Curves", "Curves", "Closed curves around the area, in the model: drawn on the facade, around a car, or made by the definition. Several make one area.", GH_ParamAccess.list);
            p.AddTextParameter("View", "View", "The view the source image was captured from (\"Perspective\") or its named view. Empty: the active view. Move the camera and the mask follows on the next solve, as a capture does.", GH_ParamAccess.item);
            p.AddGenericParameter("Image", "Image", "Optional: the image the area is for (an prilalor Image, a render or a file), to see the area over it. It should be the view's shape: a capture of the same View.", GH_ParamAccess.item);
            for (var i = 0; i < p.ParamCount; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new PrilalorRegionParam(), "Region", "Region", "The area, for prilalor Edit's or prilalor Erase's Region.", GH_ParamAccess.item);
            p.AddNumberParameter("Area", "Area", "The share of the image the area covers, 0–1.", GH_ParamAccess.item);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            InputLists.AppendMenu(this, menu);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            var curves = new List<Curve>();
            da.GetDataList(0, curves);
            string view = null;
            da.GetData(1, ref view);
            IGH_Goo image = null;
            da.GetData(2, ref image);
            // Null when nothing is wired or the item is of a kind it does not take.
            _image = ImageInput.PathOf(image);
            _outline = null;
            Message = "";
            // Warns only when something was wired but gave no path.
            if (image != null && _image == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Image takes an prilalor Image, a render or an image file, not " + Messages.Describe(image) + ".");

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) { Fail("Open a Rhino document first."); return; }

            Prilalor.Capture.MaskOutlines projected;
            // Null curves are dropped. An InvalidOperationException from projection becomes a
            // warning, and other exceptions leave the solve.
            try { projected = Prilalor.Capture.MaskProjection.Project(doc, view, curves.Where(c => c != null).ToList()); }
            catch (InvalidOperationException e) { Fail(e.Message); return; }
            // Set before CheckShape, which compares the image against this size.
            _view = (projected.Width, projected.Height);
            CheckShape(projected);
            // Projection notes are warnings, while the builder's notes below are only remarks.
            foreach (var note in projected.Notes) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, note);

            var built = RegionBuilder.Build(projected.Outlines);
            foreach (var note in built.Notes) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, note);
            var region = built.Region;
            // With no curves at all, the missing area is only a remark, so an unwired component is
            // not flagged.
            if (region == null) { Fail(built.Problem ?? "The curves make no area in the view.",
                                        curves.Count == 0 ? GH_RuntimeMessageLevel.Remark : GH_RuntimeMessageLevel.Warning); return; }

            _outline = region.Outline;
            Message = projected.View + " · " + Percent(region.Area);
            da.SetData(0, new PrilalorRegionGoo(region));
            da.SetData(1, region.Area);
        }

        /// <summary>
        /// A missing file or a shape mismatch warns, but the region is still output.
        /// </summary>
        void CheckShape(Prilalor.Capture.MaskOutlines view)
        {
            if (_image == null) return;
            var shown = ThumbnailCache.Probe(_image);
            if (!shown.Exists)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Image not found on this computer: " + _image);
                return;
            }
            if (ImageShape.Matches(shown.Width, shown.Height, view.Width, view.Height)) return;
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                $"The image is {shown.Width} × {shown.Height}, not the shape of {view.View} ({view.Width} × {view.Height}): " +
                "the area will not sit where the curves are. Use a capture of this view, or set View to the one the image was captured from.");
        }

        void Fail(string message, GH_RuntimeMessageLevel level = GH_RuntimeMessageLevel.Warning)
        {
            // Reads the wired input itself rather than the filtered list, so curves that were
            // wired but are all null still count as connected.
            _empty = Params.Input[0].VolatileDataCount == 0 ? "Connect closed curves" : "No area in the view";
            AddRuntimeMessage(level, message);
        }

        /// <summary>
        /// A share of 0.004 is 0.4, below 1, and reads "under 1 %". A share of 0.237 is 23.7, which
        /// rounds to "24 %".
        /// </summary>
        static string Percent(double share) => share * 100 < 1 ? "under 1 %" : $"{Math.Round(share * 100):0} %";
    }
}
