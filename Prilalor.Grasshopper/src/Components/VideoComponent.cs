using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Grasshopper.Display;
using Rhino;

namespace Prilalor.Grasshopper.Components
{
    /// <summary>
    /// Animates a render or an image into a short clip, one clip per source.
    /// It shows the price first and animates only when Animate is clicked;
    /// paid accounts only.
    /// </summary>
    public sealed class VideoComponent : RenderPressComponent
    {
        /// <summary>
        /// Input indices in the order RegisterInputParams adds them: reordering the parameters
        /// there means renumbering these.
        /// </summary>
        private const int SourceIn = 0;
        private const int EndIn = 1;
        private const int ModelIn = 2;
        private const int DurationIn = 3;
        private const int CameraIn = 4;
        private const int MotionIn = 5;
        private const int PromptIn = 6;
        private const int RunIn = 7;

        private const string LockedMessage = VideoAccess.LockedText;

        /// <summary>
        /// The clips whose poster this component already asked for, so each
        /// is asked for once.
        /// </summary>
        private readonly HashSet<string> _postersAsked = new(StringComparer.Ordinal);

        public VideoComponent()
            : base(
                "prilalor Animate", "Animate",
                "Animate a render or an image into a short clip with prilalor (an .mp4): one clip per source. Shows the price first; animates only when you click Animate on it. Paid accounts only.",
                "  Animate")
        {
            // Signing in or out changes whether Animate is open to the account:
            // forget the last answer.
            Services.SessionChanged += OnSignedInOrOut;
        }

        public override Guid ComponentGuid => new("3f0252b4-63fc-468d-9b7a-f70435445da0");

        private protected override string DefaultVerb => "Animate";

        protected override Bitmap Icon => Icons.Load("video-24.png");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override void CreateAttributes() => m_attributes = new VideoResultsAttributes(this);

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddGenericParameter("Source", "Source",
                "The still to animate: an prilalor result, an prilalor image or an image file. A list makes one animation each.",
                GH_ParamAccess.list);
            p.AddGenericParameter("End frame", "End frame",
                "Optional: a last frame to move towards (an prilalor result, image or file). Free on v2.0; v1.1 Cinematic needs one.",
                GH_ParamAccess.item);
            p.AddTextParameter("Model", "Model",
                $"{string.Join(", ", VideoOptions.Models.Select(m => m.Label))}. Right-click → Create value lists.", GH_ParamAccess.item,
                VideoOptions.Models[0].Label);
            p.AddIntegerParameter("Duration", "Duration",
                $"Seconds: {string.Join(" or ", VideoOptions.Durations)} on v2.0 (priced per second). v1.1 has its own fixed length.",
                GH_ParamAccess.item, VideoOptions.DefaultDuration);
            p.AddTextParameter("Camera", "Camera",
                $"A preset ({string.Join(", ", VideoOptions.CameraPresets.Select(c => c.Item1))}) or up to two moves, e.g. \"dolly-in,tilt-up\". Auto: the Prompt decides.",
                GH_ParamAccess.item, "static");
            p.AddTextParameter("Motion", "Motion",
                $"How much moves in the scene: {string.Join(", ", VideoOptions.Motions)}.",
                GH_ParamAccess.item, "subtle");
            p.AddTextParameter("Prompt", "Prompt", "Optional: what should happen in the clip, e.g. \"slow sunrise, people walk past the entrance\".", GH_ParamAccess.item);
            p.AddBooleanParameter("Run", "Run",
                "The Animate button on the component does this; wire a Button here to press it from the definition. Each press animates once and spends the price shown; above 100 credits prilalor asks first.",
                GH_ParamAccess.item, false);
            // Every input but the last, Run, is optional; Run keeps its default of false.
            for (var i = 0; i < p.ParamCount - 1; i++) p[i].Optional = true;
        }

        /// <summary>The inputs, read into what the press works with.</summary>
        internal override PressInputs Gather(IGH_DataAccess da)
        {
            var sources = PressInputParams.ReadSources(da, SourceIn);
            var endGoo = default(IGH_Goo);
            da.GetData(EndIn, ref endGoo);
            string model = null, camera = null, motion = null, prompt = null;
            // The default of 10 stays when Duration brings nothing, matching the parameter's own
            // default.
            var duration = VideoOptions.DefaultDuration;
            da.GetData(ModelIn, ref model);
            da.GetData(DurationIn, ref duration);
            da.GetData(CameraIn, ref camera);
            da.GetData(MotionIn, ref motion);
            da.GetData(PromptIn, ref prompt);
            var run = false;
            da.GetData(RunIn, ref run);

            // The end frame is a render or an image too: it becomes an image reference,
            // or the press says it brings none. Nothing wired is none.
            PressSource end = null;
            string problem = null;
            if (endGoo is not null)
            {
                // The end frame is read like a one-item source list: only the first source counts,
                // and a message from the reader wins over "brought no image".
                var endSources = PressSources.Read([endGoo], out var endProblem);
                end = endSources.FirstOrDefault();
                if (endProblem is not null) problem = $"End frame: {endProblem}";
                else if (end is null) problem = "End frame brought no image: connect a render or an image, or disconnect it.";
            }

            // The spec is parsed only when the end frame raised no problem; Parse may set the
            // problem itself and return null.
            var video = problem is null ? VideoSpec.Parse(model, duration, camera, motion, prompt, end, out problem) : null;
            // The account lock is checked last, so any settings problem shows before the pricing
            // message.
            if (problem is null && video is not null && VideoAccess.Locked)
                problem = LockedMessage;
            // Blocked is true only for the lock message, compared by reference to the same
            // constant, so other problems are not marked blocked.
            var blocked = problem == LockedMessage;
            // Without a spec the press gets no work, only the problem to show.
            return new(sources, null, 0, video is null ? null : new VideoWork(new VideoAction(video)), problem, run, blocked);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            base.SolveInstance(da);
            AskForMissingPosters();
        }

        /// <summary>
        /// Fetches, in the background and once per clip, the poster of each
        /// result that has none yet, then redraws the component.
        /// </summary>
        private void AskForMissingPosters()
        {
            if (!Services.Store.Load().SignedIn) return; // nothing is listed for a visitor
            foreach (var outcome in Results)
            {
                var id = outcome?.RenderId;
                // A null outcome is skipped before its id is added; Add returning false means this
                // clip was already asked for, so each clip is tried once per component even if
                // fetching fails.
                if (outcome is null || !_postersAsked.Add(id)) continue;
                // Only a clip without a poster asks.
                if (VideoPosters.Find(Services.Cache, id) is not null) continue;
                _ = Task.Run(async () =>
                {
                    // A failed or empty fetch returns quietly without redrawing; the poster is not
                    // asked for again.
                    if (await VideoPosters.TryEnsureAsync(Services.Api, Services.Cache, id, CancellationToken.None).ConfigureAwait(false) is null) return;
                    // Redraw the component with the poster.
                    RhinoApp.InvokeOnUiThread(() => OnDisplayExpired(true));
                });
            }
        }

        /// <summary>
        /// Static, so the handler holds no reference to the component; it is still removed when the
        /// component leaves the document.
        /// </summary>
        private static void OnSignedInOrOut(object sender, EventArgs e) => VideoAccess.Forget();

        public override void RemovedFromDocument(GH_Document document)
        {
            Services.SessionChanged -= OnSignedInOrOut;
            base.RemovedFromDocument(document);
        }
    }
}
