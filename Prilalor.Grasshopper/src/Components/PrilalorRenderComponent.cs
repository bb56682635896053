using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Press-to-run render on prilalor. Nodes are offline until the button is pressed, then one
/// request per upstream image — or, given a list, one per item, which is a batch.
/// Settings is optional.
/// </summary>
public sealed class PrilalorRenderComponent : RenderPressComponent
{
    /// <summary>
    /// This GUID identifies the component in saved documents; changing it breaks files that already
    /// use it.
    /// </summary>
    public static readonly Guid Id = new("4b2a2ca5-d25b-4d6c-ac41-1eb0f6f78ffb");

    public PrilalorRenderComponent()
        : base("prilalor Render", "Render", "Render the view, an image or a list of images with prilalor: a list is a batch, one render each. Shows the price first; renders only when you click Render on it.")
    {
    }

    public override Guid ComponentGuid => Id;
    protected override System.Drawing.Bitmap Icon => Icons.Load("render-24.png");
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    /// <summary>
    /// Every input gets a nickname (name = nickname, so components stand alone and read the
    /// same) and says in its Description when it may stay empty.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        SourceInput(p, "What to render: prilalor images, image files or prilalor results. A list is a batch, one render each. Empty: the View.");
        ViewAndWidthInputs(p);
        p.AddTextParameter("Prompt", "Prompt", "What to render, e.g. \"dusk exterior, brick and timber, wet street\".", GH_ParamAccess.item);
        p.AddTextParameter("Mode", "Mode", $"{string.Join(", ", RenderJob.Modes)}; or staging (furnish an empty room) or style transfer (restyle after the first Reference).", GH_ParamAccess.item, "exterior");
        p.AddTextParameter("Engine", "Engine", "An prilalor engine, e.g. \"v4.6\". Empty: prilalor's default.", GH_ParamAccess.item);
        p.AddParameter(new Types.PrilalorSettingsParam(), "Settings", "Settings", "Optional: render settings from prilalor Settings (time of day, weather, camera …).", GH_ParamAccess.item);
        p.AddParameter(new Types.PrilalorReferenceParam(), "References", "References", $"Optional: up to {RenderPress.MaxReferences} reference images from prilalor Reference.", GH_ParamAccess.list);
        p.AddIntegerParameter("Seed", "Seed", "Optional: the same seed keeps a look across a sweep, so options differ by design, not by luck.", GH_ParamAccess.item);
        p.AddIntegerParameter("Variations", "Variations", $"Renders of one source, 1–{RenderPress.MaxVariations}; each takes the next seed.", GH_ParamAccess.item, 1);
        RunInput(p);
        // Every input but the last, the run input, may stay empty; each Description says what an
        // empty input means.
        for (int i = 0; i < p.ParamCount - 1; i++) p[i].Optional = true;
    }

    /// <summary>
    /// Every value goes through the validation in <see cref="PressInputs"/>, and the work the
    /// press needs is built at the edge: a Brief for the render.
    /// </summary>
    internal override PressInputs Gather(IGH_DataAccess da)
    {
        // The indices below follow the registration order exactly: source 0, view and width 1–2,
        // prompt 3 through run 10. Adding or reordering an input shifts every index.
        var sources = PressInputParams.ReadSources(da, 0);
        var (view, width) = PressInputParams.ReadViewAndWidth(da, 1, 2);

        string prompt = null, modeName = null, engine = null;
        da.GetData(3, ref prompt);
        da.GetData(4, ref modeName);
        da.GetData(5, ref engine);

        var settings = PressInputParams.ReadSettings(da, 6);
        var references = PressInputParams.ReadReferences(da, 7);

        // Variations starts at 1, which also matches the default registered for that input.
        int seed = 0; int variations = 1;
        // The seed is kept only when the pin actually gave one, so an empty Seed passes null
        // rather than 0.
        bool hasSeed = da.GetData(8, ref seed);
        da.GetData(9, ref variations);

        bool run = false;
        da.GetData(10, ref run);

        // An unknown mode fails on the press with the names it takes — silently falling back
        // to exterior would render something the user never asked for.
        var mode = RenderPress.ParseMode(modeName);
        // The gather stops here with the error text and no work, but run is still passed through
        // so the press can show the failure.
        if (mode == null)
            return new PressInputs(sources, view, width, null, $"Mode \"{modeName}\" is not one of: {string.Join(", ", RenderPress.Modes)}.", run, false);

        // A missing prompt becomes an empty string, never null, and surrounding spaces are
        // trimmed; the engine goes through Clean before it is stored.
        var brief = new RenderBrief(
            prompt?.Trim() ?? "",
            mode.Value.Expert,
            mode.Value.Mode,
            PressInputParams.Clean(engine),
            hasSeed ? seed : null,
            settings,
            references,
            variations);

        return new PressInputs(sources, view, width, new BriefWork(brief), null, run, false);
    }
}
