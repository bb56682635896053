/*
 * Turns inputs for restyling a view or image after one or more style references into a render
 * request. RegisterInputParams lays out the inputs in a fixed order, and Gather reads them back by
 * the same indices. Gather builds a RenderBrief tagged "exterior" and "style_transfer", carrying
 * the references and an optional engine, and returns it as a BriefWork inside PressInputs.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Grasshopper.Types;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Restyle the view or a source image after a style reference: a style transfer run over one or more sources.
/// </summary>
public sealed class StyleTransferComponent : RenderPressComponent
{
    public override Guid ComponentGuid => new("74203711-ea00-4d9e-91b8-5fff0fbbbd01");

    public StyleTransferComponent()
        : base(
            "prilalor Style Transfer",
            "Style Transfer",
            "Restyle the view, an image or a list of images after a style Reference with prilalor. Shows the price first; renders only when you click Render on it.")
    {
    }

    protected override System.Drawing.Bitmap Icon => Icons.Load("style-transfer-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        SourceInput(pManager, "What to restyle: prilalor images, image files or prilalor results. A list is a batch. Empty: the View.");
        ViewAndWidthInputs(pManager);
        pManager.AddTextParameter("Prompt", "Prompt", "Optional words to steer it, e.g. \"keep the massing, change the materials\".", GH_ParamAccess.item, "Restyle this after the reference");
        // Style takes list access, so every wired reference is gathered into one collection rather
        // than each one running separately.
        pManager.AddParameter(
            new PrilalorReferenceParam(),
            "Style",
            "Style",
            "The style to take, from prilalor Reference: at least one.",
            GH_ParamAccess.list);
        pManager.AddTextParameter("Engine", "Engine", "Optional: an prilalor engine. Empty: the one Studio's Style Transfer uses.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Seed", "Seed", "Optional: the same seed keeps a look across a list.", GH_ParamAccess.item);
        RunInput(pManager);
        // Every input except the last is made optional, Style included; Run, added last by
        // RunInput, keeps the flag RunInput gave it.
        for (var i = 0; i < pManager.ParamCount - 1; i++)
        {
            pManager[i].Optional = true;
        }
    }

    /// <summary>
    /// These indices must follow the registration order: 0 sources, 1 and 2 view and width, 3
    /// prompt, 4 style references, 5 engine, 6 seed, 7 run. The engine is declared beside prompt
    /// but read at index 5, after the references.
    /// </summary>
    internal override PressInputs Gather(IGH_DataAccess da)
    {
        var sources = PressInputParams.ReadSources(da, 0);
        var (view, width) = PressInputParams.ReadViewAndWidth(da, 1, 2);
        string? prompt = null, engine = null;
        da.GetData(3, ref prompt);
        var references = PressInputParams.ReadReferences(da, 4);
        da.GetData(5, ref engine);
        var seedValue = 0;
        // GetData returns false when Seed is empty, which turns into a null seed instead of 0.
        var hasSeed = da.GetData(6, ref seedValue);
        var run = false;
        da.GetData(7, ref run);

        // The engine text goes through PressInputParams.Clean before use. This component has no
        // Settings input, so RenderSettingsSet.Empty is passed.
        var brief = new RenderBrief(
            prompt?.Trim() ?? "",
            "exterior",
            "style_transfer",
            PressInputParams.Clean(engine),
            hasSeed ? seedValue : null,
            RenderSettingsSet.Empty,
            references,
            1);
        return new PressInputs(sources, view, width, new BriefWork(brief), null, run, false);
    }
}
