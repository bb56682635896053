using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Prilalor.Core.Display;
using Prilalor.Grasshopper.Display;
using Rhino;

namespace Prilalor.Grasshopper.Components
{
    /// <summary>
    /// What the view-capture components share: a Capture button on the canvas,
    /// captures scheduled after the solution and taken from the active Rhino
    /// document, and the images saved with the document per settings.
    ///
    /// A capture depends on nothing Grasshopper tracks, so capturing expires
    /// the solution once it is done; the output then shows the image saved for
    /// the current settings.
    /// </summary>
    public abstract class ViewCaptureComponent : GH_Component, IImagePreview, ICanvasActions
    {
        private const string ResultsKey = "prilalor.capture.results";

        private readonly RunTrigger _trigger = new();
        private Dictionary<string, Func<RhinoDoc, CapturedImage>> _pending = new(StringComparer.Ordinal);
        private Dictionary<string, Func<RhinoDoc, CapturedImage>> _asked = new(StringComparer.Ordinal);
        private Dictionary<string, ImageRef> _results = new(StringComparer.Ordinal);
        /// <summary>
        /// The last settings that failed to save or to capture, keyed like the
        /// results: a failure shows on the component instead of as an empty
        /// list, and it shows only while the component is not asking for that
        /// capture again (<see cref="_asked"/>).
        /// </summary>
        private readonly Dictionary<string, string> _errors = new(StringComparer.Ordinal);
        private bool _scheduled;
        private bool _delivering;
        private bool _fire;
        /// <summary>The first output's image file, for the preview.</summary>
        private string _firstPath;
        /// <summary>
        /// Some output had no saved image this solution, so the preview names
        /// the Capture button.
        /// </summary>
        private bool _anyMissing;

        protected ViewCaptureComponent(string name, string nickname, string description)
            : base(name, nickname, description, "prilalor", "      Capture")
        { }

        /// <summary>The kind of image, which the store files the captures under.</summary>
        private protected abstract string Kind { get; }

        /// <summary>
        /// The index of the boolean input that captures on every change of the
        /// settings, or -1 when there is none; then every change captures.
        /// </summary>
        private protected abstract int AutoInput { get; }

        /// <summary>The Capture boolean's index among the inputs, after the settings.</summary>
        private protected abstract int CaptureInput { get; }

        /// <summary>
        /// Reads the inputs into the capture to remember, or the problem the
        /// settings have.
        /// </summary>
        private protected abstract bool ReadSettings(IGH_DataAccess da, out string key,
            out Func<RhinoDoc, CapturedImage> capture, out string problem);

        /// <summary>Sets the outputs for the image, or for none.</summary>
        private protected abstract void SetOutputs(IGH_DataAccess da, ImageRef image);

        string IImagePreview.PreviewPath => _firstPath;

        string IImagePreview.PreviewBusy => _scheduled ? "Capturing…" : null;

        string IImagePreview.PreviewEmpty => _anyMissing
            ? "Click Capture"
            : "No capture yet";

        public override void CreateAttributes() => m_attributes = new PreviewAttributes(this, this);

        IReadOnlyList<CanvasAction> ICanvasActions.CanvasActions
            => CanvasClick.One(_scheduled, "Capturing…", "Capture");

        void ICanvasActions.ClickAction(int index) => CanvasClick.Press(this, _trigger, false);

        protected override void BeforeSolveInstance()
        {
            // A fresh map each solution: only settings seen in this solution are asked for, and
            // AfterSolveInstance hands this map on as the pending work.
            _asked = new(StringComparer.Ordinal);
            _firstPath = null;
            _anyMissing = false;
            base.BeforeSolveInstance();
        }

        // Adds the input value lists to the component's menu.
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            InputLists.AppendMenu(this, menu);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            // The trigger is read once per solution, on the first iteration, so a list of settings
            // shares one press.
            if (da.Iteration == 0)
            {
                var pressed = false;
                da.GetData(CaptureInput, ref pressed);
                // When the press is about to expire, a later solution is scheduled a little after
                // the trigger settles, so the button's release is seen.
                _fire = _trigger.Update(pressed, DateTime.UtcNow, out var expiring);

                if (expiring)
                {
                    // Solve again once the trigger has settled.
                    OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50,
                        _ => ExpireSolution(false));
                }
            }

            var auto = true;
            if (AutoInput >= 0) da.GetData(AutoInput, ref auto);

            if (!ReadSettings(da, out var key, out var capture, out var problem))
            {
                if (problem is not null) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, problem);
                SetOutputs(da, null);
                return;
            }

            // A solution that delivers captures asks for none; otherwise a
            // settings change asks when Auto is on, and the button always asks.
            if (!_delivering && (auto || _fire)) _asked[key] = capture;

            // A stored failure is shown only while that capture is not asked again; once asked,
            // its outcome replaces it.
            if (_errors.TryGetValue(key, out var failure) && !_asked.ContainsKey(key))
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, failure);

            // An image whose file has gone is treated as missing rather than shown.
            var image = _results.TryGetValue(key, out var found) && File.Exists(found.Path)
                ? found
                : null;
            // The Click Capture hint shows only when nothing is saved, asked or failed for these
            // settings.
            if (image is null && !_asked.ContainsKey(key) && !_errors.ContainsKey(key))
            {
                _anyMissing = true;
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Click Capture on this component to capture the view with these settings.");
            }

            if (da.Iteration == 0) _firstPath = image?.Path;
            SetOutputs(da, image);
        }

        protected override void AfterSolveInstance()
        {
            // The delivering flag lasts exactly one solution: the one expired after CaptureAll.
            var delivering = _delivering;
            _delivering = false;
            if (!delivering && _asked.Count > 0)
            {
                _pending = _asked;
                Schedule();
            }
            base.AfterSolveInstance();
        }

        private void Schedule()
        {
            // A capture already queued takes the newest pending work when it runs, since _pending
            // is read inside the callback.
            if (_scheduled) return; // one capture per document queue is enough
            var doc = OnPingDocument();
            if (doc is null) return;
            _scheduled = true;

            // Captures run in a scheduled callback after the solution, not inside SolveInstance.
            doc.ScheduleSolution(1, scheduled =>
            {
                _scheduled = false;
                if (!ReferenceEquals(OnPingDocument(), scheduled)) return; // the component moved to another document meanwhile
                var work = _pending;
                _pending = new(StringComparer.Ordinal);
                CaptureAll(work);
                // Set before expiring, so the next solution shows the results without asking
                // again.
                _delivering = true;
                ExpireSolution(false);
            });
        }

        private void CaptureAll(Dictionary<string, Func<RhinoDoc, CapturedImage>> work)
        {
            // Captures come from the active Rhino document; with none, every key records the same
            // error instead of throwing out.
            var doc = RhinoDoc.ActiveDoc;
            var updated = new Dictionary<string, ImageRef>(StringComparer.Ordinal);
            foreach (var (key, capture) in work)
            {
                try
                {
                    if (doc is null) throw new InvalidOperationException("Open a Rhino document first.");
                    var captured = capture(doc);
                    var path = CaptureStore.Shared.Save(Kind, captured.Png, ".png");
                    updated[key] = new(path, captured.Width, captured.Height, Kind);
                    _errors.Remove(key); // it worked now
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _errors[key] = ex is IOException or UnauthorizedAccessException
                        ? "The capture could not be saved: " + ex.Message
                        : ex.Message;
                }
            }
            // Keep earlier images this run did not replace, up to 64 in all.
            foreach (var (key, image) in _results)
                if (updated.Count < 64 && !updated.ContainsKey(key) && !work.ContainsKey(key))
                    updated[key] = image;
            _results = updated;
        }

        public override bool Write(GH_IWriter writer)
        {
            // The results are saved with the document so their images survive reopening.
            CaptureResults.Write(writer, ResultsKey, _results);
            return base.Write(writer);
        }

        public override bool Read(GH_IReader reader)
        {
            _results = CaptureResults.Read(reader, ResultsKey);
            return base.Read(reader);
        }

        /// <summary>
        /// Empty text for no image, otherwise e.g. "1920 × 1080".
        /// </summary>
        private protected static string SizeText(ImageRef image)
            => image is null ? "" : $"{image.Width} × {image.Height}";
    }
}
