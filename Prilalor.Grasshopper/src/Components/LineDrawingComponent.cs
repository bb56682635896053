/*
 * Makes a Make2D-style line drawing of a Rhino view in the background and hands it on as an image
 * with its size. Each solve reads the inputs and folds them into one key: the geometry stamp, the
 * view fingerprint, the clamped width, the line style, the background and the Hidden flag. When
 * that key differs from the last attempt, or a press arrives, Start prepares the drawing and
 * passes rendering and saving to a background worker. A later solve collects the result through
 * TakeFinished. An image is output only while its own key equals the current key. The last image
 * and its key are saved and restored with the definition.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Prilalor.Capture;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Grasshopper.Display;
using Prilalor.Grasshopper.Types;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using GH_Convert = Grasshopper.Kernel.GH_Convert;

namespace Prilalor.Grasshopper.Components
{
    /// <summary>
    /// Draws a Rhino view as plain lines, the way Make2D draws it: the clean
    /// silhouettes, edges and folds of the geometry on a plain background, with
    /// optional hidden lines dashed. Rhino draws it, so the drawing is free of
    /// the line noise Canny makes of a render: it is the best input prilalor Render
    /// has. Free and local.
    /// </summary>
    public sealed class LineDrawingComponent : GH_Component, IImagePreview, ICanvasActions
    {
        /// <summary>
        /// Name under which the last image and its key are stored when the definition is written.
        /// </summary>
        const string ResultKey = "prilalor.line.result";

        int _geometryGeneration;                            // bumps when the wired geometry swaps, so the key follows the set, not the count
        /// <summary>
        /// The last finished drawing and, below it, the key it was drawn for; the two always change
        /// together in TakeFinished and Read.
        /// </summary>
        ImageRef _image;
        string _imageKey;
        /// <summary>
        /// Key of the last Start, set even when preparing fails, so a failing setup is not retried
        /// on every solve until an input changes or a press arrives.
        /// </summary>
        string _attemptKey;
        string _problem;
        CanvasProgress _progress;
        /// <summary>
        /// True while an image exists but was drawn for other inputs than the current ones.
        /// </summary>
        bool _stale;
        /// <summary>
        /// Turns the Capture input and the canvas button into a single press.
        /// </summary>
        readonly RunTrigger _trigger = new();
        /// <summary>
        /// Holds the running background job and keeps its result or error until TakeFinished takes
        /// it.
        /// </summary>
        readonly LatestWork<Drawn> _work = new();
        readonly List<WeakReference> _lastGeometry = new();  // the wired objects as last seen, to tell an edit from a swap
        readonly string _session = Guid.NewGuid().ToString("N"); // tells one session's objects from another's

        public LineDrawingComponent()
            : base("prilalor Line Drawing", "Line Drawing",
                   "A Make2D line drawing of a Rhino view as an prilalor Image: clean lines on a plain background, the best sketch source for prilalor Render. Computed in the background. Free and local.",
                   "prilalor", "      Capture")
        { }

        public override Guid ComponentGuid => new("f921e664-aa15-416d-8fe7-a35a789d14f5");

        protected override Bitmap Icon => Icons.Load("line-drawing-24.png");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        // IImagePreview.
        string IImagePreview.PreviewPath => _image?.Path;

        /// <summary>
        /// The percent is shown only once progress reports a value of 0 or more. When idle, "Out of
        /// date" appears only if an older image is still held, and null lets the preview show the
        /// image or the empty text.
        /// </summary>
        string IImagePreview.PreviewBusy =>
            _work.Busy ? (_progress is { Percent: var percent and >= 0 } ? $"Drawing lines… {percent} %" : "Drawing lines…")
                       : _stale && _image != null ? "Out of date" : null;

        string IImagePreview.PreviewEmpty => _problem == null ? "Click Draw lines" : "No drawing";

        public override void CreateAttributes() => m_attributes = new PreviewAttributes(this, this);

        // ICanvasActions.
        IReadOnlyList<Prilalor.Core.Display.CanvasAction> ICanvasActions.CanvasActions =>
            CanvasClick.One(_work.Busy, "Drawing lines…", "Draw lines");

        /// <summary>
        /// There is only one action, so the index is ignored.
        /// </summary>
        void ICanvasActions.ClickAction(int index) =>
            CanvasClick.Press(this, _trigger, false);

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGeometryParameter("Geometry", "Geometry", "What to draw: Breps, surfaces, meshes, SubDs, curves. Empty: every visible object in the Rhino model.", GH_ParamAccess.list);
            p.AddTextParameter("View", "View", "A view (\"Perspective\") or a named view. Empty: the active view.", GH_ParamAccess.item);
            p.AddIntegerParameter("Width", "Width", "Width in pixels (512–4096). The height follows the view, so it lines up with prilalor Capture.", GH_ParamAccess.item, CaptureSize.DefaultWidth);
            p.AddNumberParameter("Line weight", "Line weight", "Line width in pixels. Hidden lines are drawn thinner.", GH_ParamAccess.item, 2d);
            p.AddColourParameter("Background", "Background", "The background. White by default; fully transparent leaves it transparent. Lines are black on light backgrounds, white on dark ones.", GH_ParamAccess.item, Color.White);
            p.AddBooleanParameter("Hidden", "Hidden", "Also draw hidden lines, dashed.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Capture", "Capture", "The Draw lines button on the component does this; wire a Button here to press it from the definition. Each press draws the view again, e.g. after the camera moved.", GH_ParamAccess.item, false);
            // Every input is optional, so an unwired input falls back to the default set above or
            // in SolveInstance.
            for (var i = 0; i < p.ParamCount; i++) p[i].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddParameter(new PrilalorImageParam(), "Image", "Image", "The line drawing, ready for prilalor Render.", GH_ParamAccess.item);
            p.AddIntegerParameter("Width", "Width", "The drawing's width in pixels.", GH_ParamAccess.item);
            p.AddIntegerParameter("Height", "Height", "The drawing's height in pixels.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            // Only the first iteration draws; later ones, caused by lists on item inputs, just
            // leave a remark.
            if (da.Iteration > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "One drawing per component: only the first View and settings are used.");
                return;
            }

            var press = false;
            da.GetData(6, ref press);
            // While the trigger is settling, a solve is scheduled 50 ms past its settle time so
            // the trigger is read again even if no input changes.
            var pressed = _trigger.Update(press, DateTime.UtcNow, out var settling);
            if (settling) OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50,
                _ => ExpireSolution(false));
            // A result that finished since the last solve is taken first, so _image and _imageKey
            // are current before _stale is worked out below.
            TakeFinished();

            var wire = new List<IGH_GeometricGoo>();
            string view = null;
            var width = CaptureSize.DefaultWidth;
            var weight = 2d;
            var background = Color.White;
            var hidden = false;
            da.GetDataList(0, wire);
            da.GetData(1, ref view);
            da.GetData(2, ref width);
            da.GetData(3, ref weight);
            da.GetData(4, ref background);
            da.GetData(5, ref hidden);
            // Blank or whitespace text means the active view.
            view = string.IsNullOrWhiteSpace(view) ? null : view.Trim();
            // A width of 300 gives this remark, and the key below uses 512. Widths of 5000 and
            // 6000 both become 4096 in the key, so they count as the same drawing.
            if (CaptureSize.ClampWidth(width) != width)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Width is kept between 512 and 4096.");

            var doc = RhinoDoc.ActiveDoc;
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Open a Rhino document first.");
                return;
            }

            // Null items and items that cannot become Rhino geometry are dropped.
            var geometry = wire.Select(g => g == null ? null : GH_Convert.ToGeometryBase(g))
                               .Where(g => g != null).Select(g => g).ToList();
            // An empty wire is not an error: empty geometry means the visible model.
            if (wire.Count > 0 && geometry.Count == 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "None of the Geometry can be drawn as lines.");

            // The background goes in as ARGB, so transparent white and opaque white give different
            // keys.
            var key = Prilalor.Core.Capture.CaptureKey.Of("line", GeometryStamp(wire, doc),
                                            Prilalor.Capture.ViewTarget.Fingerprint(doc, view),
                                            CaptureSize.ClampWidth(width),
                                            Prilalor.Core.Capture.LineStyle.Visible(weight),
                                            background.ToArgb(), hidden);
            // Comparing with _attemptKey rather than _imageKey keeps a running or failed attempt
            // for the same inputs from starting again on each solve.
            if (pressed || key != _attemptKey)
                Start(doc, key, view, geometry, width, new LineLook(weight, background, hidden));

            _stale = _imageKey != key;
            // While a new drawing runs, the previous failure is not shown.
            if (_problem != null && !_work.Busy) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _problem);

            // An image whose file is missing on disk counts as none, so the outputs stay empty.
            var shown = !_stale && _image != null && File.Exists(_image.Path) ? _image : null;
            Message = _work.Busy ? "Drawing…" : shown == null ? "" : $"{shown.Width} × {shown.Height}";
            // No valid image leaves all three outputs empty.
            if (shown == null) return;

            da.SetData(0, new PrilalorImageGoo(shown));
            da.SetData(1, shown.Width);
            da.SetData(2, shown.Height);
        }

        /// <summary>
        /// Takes at most one finished result. Success replaces the image and its key and clears the
        /// problem. An InvalidOperationException, IOException or UnauthorizedAccessException shows
        /// its own message, and any other error gets a prefix. A null result with no error changes
        /// nothing.
        /// </summary>
        void TakeFinished()
        {
            if (!_work.TryTake(out var drawn, out var error)) return;
            if (error == null && drawn != null) { _image = drawn.Image; _imageKey = drawn.Key; _problem = null; }
            else if (error != null)
                _problem = error is InvalidOperationException or IOException or UnauthorizedAccessException
                    ? error.Message : "The line drawing failed: " + error.Message;
        }

        /// <summary>
        /// Preparing runs here, during the solve and with the document, and only rendering and
        /// saving go to the worker. If preparing throws InvalidOperationException, any running job
        /// is cancelled so an older result cannot arrive for other inputs. Other exceptions leave
        /// SolveInstance.
        /// </summary>
        void Start(RhinoDoc doc, string key, string view, IReadOnlyList<GeometryBase> geometry, int width, LineLook look)
        {
            _attemptKey = key;
            LineDrawing drawing;
            try { drawing = LineDrawing.Prepare(doc, view, geometry, width, look.Hidden); }
            catch (InvalidOperationException e) { _work.Cancel(); _problem = e.Message; return; }
            _problem = null;
            // Each attempt gets its own progress object. The field lets PreviewBusy read it, and
            // the local is the one captured by the job.
            var progress = _progress = new CanvasProgress(this);
            // The result carries the key it was started with, not whatever key is current when it
            // finishes.
            _work.Start(this, ct => Task.FromResult(new Drawn(key, Save(drawing, look, progress, ct))));
        }

        static ImageRef Save(LineDrawing drawing, LineLook look, IProgress<double> progress, CancellationToken ct)
        {
            var png = drawing.Render(look, progress, ct);
            // Checked after rendering, so a job cancelled during rendering writes no file.
            ct.ThrowIfCancellationRequested();
            return new ImageRef(CaptureStore.Shared.Save("line", png, ".png"), drawing.Width, drawing.Height, "line");
        }

        /// <summary>
        /// What the wired geometry is now, without comparing document graphs.
        /// Wired objects are compared by identity, as the wire carries a snapshot per
        /// solution; an unwired solution must re-read the model, which costs a walk
        /// the wired path avoids.
        /// </summary>
        string GeometryStamp(List<IGH_GeometricGoo> goo, RhinoDoc doc)
        {
            // Wired objects are compared by reference against weak references. A collected target
            // reads as null, so it counts as a swap. If the same three objects arrive again, the
            // generation stays; if one is replaced, it goes up by one.
            if (goo.Count > 0)
            {
                if (goo.Count != _lastGeometry.Count || !goo.Select((g, i) => g == _lastGeometry[i].Target).All(x => x))
                {
                    _geometryGeneration++;
                    _lastGeometry.Clear();
                    _lastGeometry.AddRange(goo.Select(g => new WeakReference(g)));
                }
                // The session id keeps a wired key read back from a saved definition from matching
                // one made in this session.
                return $"wired {_session} {_geometryGeneration}";
            }
            // Forgetting the wired set means wiring the same objects again later counts as a swap.
            _lastGeometry.Clear();
            // Visible normal and locked objects; hidden objects, lights and grips are left out.
            var setting = new ObjectEnumeratorSettings
            {
                NormalObjects = true, LockedObjects = true, HiddenObjects = false,
                VisibleFilter = true, IncludeLights = false, IncludeGrips = false,
            };
            var stamp = new System.Text.StringBuilder("model");
            // Adding or deleting a model object changes this list of runtime serial numbers and so
            // the key.
            foreach (var o in doc.Objects.GetObjectList(setting)) stamp.Append(' ').Append(o.RuntimeSerialNumber);
            return stamp.ToString();
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            InputLists.AppendMenu(this, menu);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // A job still running for a removed component is cancelled.
            _work.Cancel();
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Unloading or closing the document cancels the running job; other context changes
            // leave it running.
            if (context == GH_DocumentContext.Unloaded || context == GH_DocumentContext.Close) _work.Cancel();
            base.DocumentContextChanged(document, context);
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            var kept = new Dictionary<string, ImageRef>();
            // At most one entry is written, and only when both the image and its key are set.
            if (_image != null && _imageKey != null) kept[_imageKey] = _image;
            CaptureResults.Write(writer, ResultKey, kept);
            return base.Write(writer);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // If several entries are read, the last one wins.
            foreach (var kept in CaptureResults.Read(reader, ResultKey)) { _imageKey = kept.Key; _image = kept.Value; }
            return base.Read(reader);
        }

        /// <summary>One drawn line drawing, from the background worker.</summary>
        sealed record Drawn(string Key, ImageRef Image);
    }
}
