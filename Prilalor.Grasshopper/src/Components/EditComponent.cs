using System;
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Grasshopper.Types;
using Prilalor.Core;
using Prilalor.Core.Regions;
using Region = Prilalor.Core.Regions.Region;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// The component that edits a render, an image or an image file with prilalor: the whole
/// image, or only a Region. Shows the price first; runs when pressed.
/// </summary>
public sealed class EditComponent : RenderPressComponent
{
    public EditComponent()
        : base("prilalor Edit", "Edit",
            "Change one thing on a render or an image with prilalor and keep the rest: in the whole image, " +
            "or only in a Region from prilalor Mask. Shows the price first; edits only when you click Edit on it.",
            "    Edit") { }

    public override Guid ComponentGuid => new("9664dd29-0059-47c1-bba2-f13359254838");

    private protected override string DefaultVerb => "Edit";

    protected override Bitmap Icon => Icons.Load("edit-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        SourceInput(p, "What to edit: prilalor results, prilalor images or image files. A list is one edit each.");
        p.AddTextParameter("Prompt", "Prompt", "What to change, e.g. \"replace the cladding with weathered copper\".",
                           GH_ParamAccess.item);
        p.AddParameter(new PrilalorRegionParam(), "Region", "Region",
            "Optional: the area to change, from prilalor Mask. Empty: the whole image.", GH_ParamAccess.item);
        p.AddTextParameter("Engine", "Engine",
            "Optional: an prilalor engine. Empty: prilalor's default. A masked edit on an engine without masks runs on one that has them.",
            GH_ParamAccess.item);
        RunInput(p);
        // The last input, the run switch, stays required; all the others may be left empty.
        for (var i = 0; i < p.ParamCount - 1; i++) p[i].Optional = true;
    }

    internal override PressInputs Gather(IGH_DataAccess da)
    {
        var sources = PressInputParams.ReadSources(da, 0);
        string? prompt = null, engine = null;
        da.GetData(1, ref prompt);
        var region = ReadRegion(da, 2);
        da.GetData(3, ref engine);
        var run = false;
        da.GetData(4, ref run);
        // A wired-but-empty Region input reads like no mask; the switch must say where the area is.
        var regionNote = region is null
            && Params.Input[2].SourceCount > 0
            ? Messages.Waiting(Params.Input[2], "area", "or disconnect it to edit the whole image") : null;

        var action = new EditAction(prompt, region, PressInputParams.Clean(engine));
        return new PressInputs(sources, null, 0, new ActionWork(action), regionNote, run, false);
    }

    /// <summary>
    /// The region wire's value, or null: unset, or set-and-clear (a goo with no value),
    /// both of which mean the whole image.
    /// </summary>
    internal static Region? ReadRegion(IGH_DataAccess da, int index)
    {
        PrilalorRegionGoo? goo = null;
        da.GetData(index, ref goo);
        // Both an unset input and a goo that holds no value give null, which means the whole
        // image.
        return goo?.Value;
    }
}

/// <summary>
/// The component that erases what a Region covers on a render, an image or an image
/// file with prilalor, filling in the background. Shows the price first; runs when pressed.
/// </summary>
public sealed class EraseComponent : RenderPressComponent
{
    public EraseComponent()
        : base("prilalor Erase", "Erase",
            "Remove what a Region from prilalor Mask covers on a render or an image, and fill in the background, " +
            "with prilalor. Shows the price first; erases only when you click Erase on it.",
            "    Edit") { }

    public override Guid ComponentGuid => new("312d124f-7cc5-424f-bb04-68e40ac3bdb6");

    private protected override string DefaultVerb => "Erase";

    protected override Bitmap Icon => Icons.Load("erase-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        SourceInput(p, "What to erase from: prilalor results, prilalor images or image files. A list is one erase each.");
        p.AddParameter(new PrilalorRegionParam(), "Region", "Region", "The area to remove, from prilalor Mask.", GH_ParamAccess.item);
        RunInput(p);
        for (var i = 0; i < p.ParamCount - 1; i++) p[i].Optional = true;
    }

    internal override PressInputs Gather(IGH_DataAccess da)
    {
        var sources = PressInputParams.ReadSources(da, 0);
        // A null region is passed on to EraseAction as it is; this component raises no note for an
        // empty Region.
        var region = EditComponent.ReadRegion(da, 1);
        var run = false;
        da.GetData(2, ref run);
        // Erase has no prompt or engine, so those slots carry the same null and 0 that Edit uses.
        return new PressInputs(sources, null, 0, new ActionWork(new EraseAction(region)),
                               null, run, false);
    }
}
