using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Prilalor.Core.Display;
using Prilalor.Grasshopper.Display;

namespace Prilalor.Grasshopper.Components
{
    /// <summary>
    /// Shows images on the canvas: prilalor images and results (a Render's Image,
    /// a list), file paths, or any mixture. One image is shown large, two may be
    /// compared by dragging a divider, and more form a grid. Files that are
    /// missing on this machine are reported instead of guessed at: a definition
    /// that moves between machines shows what is actually here.
    /// </summary>
    public sealed class ViewerComponent : GH_Component
    {
        private const string DividerKey = "prilalor.viewer.divider";

        /// <summary>What the attributes draw. Empty when the inputs are not files here.</summary>
        internal IReadOnlyList<string> Images { get; private set; } = Array.Empty<string>();

        internal int DisplaySize { get; private set; } = DisplayLayout.ViewerDefaultSize;

        /// <summary>The divider between two images, as a fraction of the picture's width. Dragged on the canvas.</summary>
        internal double Divider { get; set; } = 0.5;

        public ViewerComponent()
            : base("prilalor Viewer", "Viewer",
                "Show images on the canvas: one large, a before/after pair with a divider to drag, or a list as a grid. Double-click an image to open it.",
                "prilalor", "Display")
        { }

        public override Guid ComponentGuid => new("8a861ed8-ba63-4c5e-8acf-5ab0eb39f26d");

        protected override Bitmap Icon => Icons.Load("viewer-24.png");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>The second input's image, set while the solution brings an existing file.</summary>
        internal string Before { get; private set; }

        internal string EmptyText => Messages.Placeholder(Params.Input[0]);

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Image", "Image",
                "Images to show: file paths, prilalor Render's Image, or prilalor images and results. A list shows as a grid.",
                GH_ParamAccess.tree);
            p.AddGenericParameter("Before", "Before",
                "Optional: an image to compare with the first one, e.g. the captured view. Drag the divider between them.",
                GH_ParamAccess.item);
            p.AddIntegerParameter("Size", "Size", "Display width on the canvas, in pixels (120–1600).",
                GH_ParamAccess.item, DisplayLayout.ViewerDefaultSize);
            for (var i = 0; i < 3; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
            => p.AddTextParameter("Image", "Image", "The images shown: the ones found on this computer.", GH_ParamAccess.list);

        protected override void SolveInstance(IGH_DataAccess da)
        {
            da.GetDataTree<IGH_Goo>(0, out var tree);
            IGH_Goo beforeGoo = null;
            var size = DisplayLayout.ViewerDefaultSize;
            da.GetData(1, ref beforeGoo);
            da.GetData(2, ref size);

            // Items with no path are dropped; the rest are files, existing or not.
            var paths = (tree?.AllData(true) ?? Enumerable.Empty<IGH_Goo>())
                .Select(ImageInput.PathOf)
                .Where(path => path is not null)
                .Select(path => path!)
                .ToList();

            var existing = paths.Where(File.Exists).ToList();
            var missing = paths.Count - existing.Count;
            // One missing file is named; more are only counted.
            if (missing > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    missing == 1 ? $"Not found on this computer: {paths.First(p => !File.Exists(p))}" : $"{missing} images were not found on this computer.");
            var before = ImageInput.PathOf(beforeGoo);
            if (before is not null && !File.Exists(before))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Before not found on this computer: {before}");
                before = null;
            }

            // A size outside 120–1600 is clamped; the remark is skipped for zero or negative
            // sizes, though those are clamped too.
            var clamped = DisplayLayout.ClampViewerSize(size);
            if (clamped != size && size > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Size is kept between 120 and 1600.");

            Images = existing;
            // Before shows only when there is a first image to compare it with.
            Before = existing.Count > 0 ? before : null;
            DisplaySize = clamped;
            // The comparison always uses the first image; further images are not compared.
            if (before is not null && existing.Count > 1)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Before is compared with the first image only.");
            Message = Before is not null ? "Before / after" : existing.Count > 1 ? $"{existing.Count} images" : "";
            da.SetDataList(0, existing);
        }

        public override void CreateAttributes() => m_attributes = new ViewerAttributes(this);

        public override bool Write(GH_IWriter writer)
        {
            writer.SetDouble(DividerKey, Divider);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            // An older file without a divider keeps the default 0.5; a stored value is cleaned
            // before use.
            if (reader.ItemExists(DividerKey))
                Divider = DisplayLayout.CleanFraction(reader.GetDouble(DividerKey));
            return base.Read(reader);
        }
    }
}
