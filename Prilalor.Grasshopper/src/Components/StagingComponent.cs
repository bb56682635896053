/*
 * Turns inputs for furnishing an empty room into a render request. RegisterInputParams lays out
 * the inputs in a fixed order, and Gather reads them back by the same indices. Gather builds a
 * RenderBrief tagged "interior" and "staging", wraps it in a BriefWork, and returns it with the
 * sources, view, width and Run flag as PressInputs.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Grasshopper.Types;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Stage an empty room with furniture: a staging run of one or more source images.
/// </summary>
public sealed class StagingComponent : RenderPressComponent
{
    public override Guid ComponentGuid => new("6b0b9a68-758f-4959-9e8b-0dfd4776d738");

    public StagingComponent()
        : base(
            "prilalor Staging",
            "Staging",
            "Furnish an empty room with prilalor: the view, an image or a list of rooms (a batch). Shows the price first; renders only when you click Render on it.")
    {
    }

    protected override System.Drawing.Bitmap Icon => Icons.Load("staging-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        SourceInput(pManager, "The empty room: prilalor images, image files or prilalor results. A list is a batch. Empty: the View.");
        ViewAndWidthInputs(pManager);
        pManager.AddTextParameter("Prompt", "Prompt", "How to furnish it, e.g. \"Scandinavian living room, oak and linen\".", GH_ParamAccess.item, "Furnish this empty room");
        pManager.AddParameter(
            new PrilalorSettingsParam(),
            "Settings",
            "Settings",
            "Optional: staging settings from prilalor Settings (room type, style …).",
            GH_ParamAccess.item);
        pManager.AddIntegerParameter("Seed", "Seed", "Optional: the same seed keeps a look across rooms.", GH_ParamAccess.item);
        RunInput(pManager);
        // Every input except the last is made optional; stopping at ParamCount - 1 leaves Run,
        // added last by RunInput, as RunInput set it.
        for (var i = 0; i < pManager.ParamCount - 1; i++)
        {
            pManager[i].Optional = true;
        }
    }

    /// <summary>
    /// These indices must follow the registration order: 0 sources, 1 and 2 view and width, 3
    /// prompt, 4 settings, 5 seed, 6 run. Inserting an input shifts every index after it.
    /// </summary>
    internal override PressInputs Gather(IGH_DataAccess da)
    {
        var sources = PressInputParams.ReadSources(da, 0);
        var (view, width) = PressInputParams.ReadViewAndWidth(da, 1, 2);
        string? prompt = null;
        da.GetData(3, ref prompt);
        var settings = PressInputParams.ReadSettings(da, 4);
        var seedValue = 0;
        // GetData returns false when Seed holds nothing, so an empty Seed gives a null seed rather
        // than 0.
        var hasSeed = da.GetData(5, ref seedValue);
        var run = false;
        da.GetData(6, ref run);

        // A null prompt becomes an empty string, and any other prompt is trimmed. Staging passes
        // no engine (null) and an empty reference array, and the Settings input goes through as
        // read.
        var brief = new RenderBrief(
            prompt?.Trim() ?? "",
            "interior",
            "staging",
            null,
            hasSeed ? seedValue : null,
            settings,
            Array.Empty<ReferenceImage>(),
            1);
        return new PressInputs(sources, view, width, new BriefWork(brief), null, run, false);
    }
}
