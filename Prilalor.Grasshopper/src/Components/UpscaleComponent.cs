/*
 * Five components, each built on PostActionComponent, turn one post-action into a Grasshopper
 * component. Each registers Source first, its own inputs in the middle and Run last. Each
 * ReadAction reads those middle inputs by index and builds a PressAction. The base Gather reads
 * Source and Run itself and uses that action, so the indexes read in ReadAction must match the
 * order the inputs were registered in.
 */
using Grasshopper.Kernel;
using Prilalor.Core;
using Prilalor.Core.Mcp;

namespace Prilalor.Grasshopper.Components;

/// Makes renders or images larger.
public sealed class UpscaleComponent : PostActionComponent
{
  public UpscaleComponent()
    : base("prilalor Upscale", "Upscale", "Make renders or images 2–4× larger with prilalor. Paid prilalor plans. Shows the price first; spends only when you click its button.") { }

  /// <summary>
  /// Grasshopper identifies a component in saved definitions by this Guid, so changing it breaks
  /// the link to components already placed on canvases.
  /// </summary>
  public override Guid ComponentGuid => new("7330FC1D-915E-4CC5-95A3-A17C2A1D1FB7");
  protected override System.Drawing.Bitmap Icon => Icons.Load("upscale-24.png");
  public override GH_Exposure Exposure => GH_Exposure.secondary;

  protected override void RegisterInputParams(GH_InputParamManager p)
  {
    ActionSourceInput(p, "upscale");
    RunActionInput(p);
    // Only Source is made optional here; Run, registered last at index 1, is left as it is.
    p[0].Optional = true;
  }

  /// <summary>
  /// Nothing is read from the inputs, so this never reports a problem; a fresh action is built on
  /// every solution.
  /// </summary>
  internal override PressAction? ReadAction(IGH_DataAccess da, out string? problem)
  { problem = null; return new UpscaleAction(); }
}

/// Re-details renders or images at the same size.
public sealed class EnhanceComponent : PostActionComponent
{
  public EnhanceComponent()
    : base("prilalor Enhance", "Enhance", "Re-detail renders or images at the same size with prilalor, more or less freely. Paid prilalor plans. Shows the price first; spends only when you click its button.") { }

  public override Guid ComponentGuid => new("1B0E6249-EDFE-40D0-887F-B9C7FFC4D85F");
  protected override System.Drawing.Bitmap Icon => Icons.Load("enhance-24.png");
  public override GH_Exposure Exposure => GH_Exposure.secondary;

  protected override void RegisterInputParams(GH_InputParamManager p)
  {
    ActionSourceInput(p, "enhance");
    // When Creativity is left unwired, it falls back to PostActions.DefaultCreativity, the same
    // value ReadAction starts from.
    p.AddIntegerParameter("Creativity", "Creativity", "0 keeps the image faithfully … 100 invents freely.", GH_ParamAccess.item, PostActions.DefaultCreativity);
    p.AddTextParameter("Prompt", "Prompt", "Optional direction, e.g. \"crisper brick, more foliage\".", GH_ParamAccess.item);
    RunActionInput(p);
    // This covers every input but the last, so Source, Creativity and Prompt may stay unwired
    // while Run keeps its own setting.
    for (int i = 0; i < p.ParamCount - 1; i++) p[i].Optional = true;
  }

  internal override PressAction? ReadAction(IGH_DataAccess da, out string? problem)
  {
    problem = null;
    int creativity = PostActions.DefaultCreativity;
    string? instructions = null;
    // Index 1 is Creativity and index 2 is Prompt, as registered; GetData leaves the starting
    // values in place when nothing comes in.
    da.GetData(1, ref creativity);
    da.GetData(2, ref instructions);
    // A blank or missing prompt reaches EnhanceAction as null, unchecked here.
    return new EnhanceAction(creativity, instructions);
  }
}

/// Cuts the subject of renders or images out onto a transparent
/// background.
public sealed class RemoveBackgroundComponent : PostActionComponent
{
  public RemoveBackgroundComponent()
    : base("prilalor Remove Background", "Remove Background", "Cut the subject of renders or images out onto a transparent background with prilalor. Shows the price first; spends only when you click its button.") { }

  public override Guid ComponentGuid => new("D7E6CFDE-2F07-445F-9964-7205264CEC90");
  protected override System.Drawing.Bitmap Icon => Icons.Load("remove-background-24.png");
  public override GH_Exposure Exposure => GH_Exposure.secondary;

  protected override void RegisterInputParams(GH_InputParamManager p)
  {
    ActionSourceInput(p, "cut out");
    RunActionInput(p);
    p[0].Optional = true;
  }

  internal override PressAction? ReadAction(IGH_DataAccess da, out string? problem)
  { problem = null; return new RemoveBackgroundAction(); }
}

/// Extends renders or images to a new shape, filling the new area.
public sealed class ExtendComponent : PostActionComponent
{
  public ExtendComponent()
    : base("prilalor Extend", "Extend", "Extend renders or images to a new shape with prilalor, filling the new area. Paid prilalor plans. Shows the price first; spends only when you click its button.") { }

  public override Guid ComponentGuid => new("FC8D2D19-EA63-4727-A4F9-77D2F9738E11");
  protected override System.Drawing.Bitmap Icon => Icons.Load("extend-24.png");
  public override GH_Exposure Exposure => GH_Exposure.secondary;

  protected override void RegisterInputParams(GH_InputParamManager p)
  {
    ActionSourceInput(p, "extend");
    // The default "16:9" is what an unwired Aspect hands to ReadAction, so the aspect is null
    // there only if something passes no data.
    p.AddTextParameter("Aspect", "Aspect", "The new shape: " + string.Join(", ", PostActions.Aspects) + ". Not auto.", GH_ParamAccess.item, "16:9");
    p.AddTextParameter("Prompt", "Prompt", "Optional direction for the new area, e.g. \"more sky, the street continues\".", GH_ParamAccess.item);
    RunActionInput(p);
    for (int i = 0; i < p.ParamCount - 1; i++) p[i].Optional = true;
  }

  internal override PressAction? ReadAction(IGH_DataAccess da, out string? problem)
  {
    problem = null;
    string? aspect = null, instructions = null;
    da.GetData(1, ref aspect);
    da.GetData(2, ref instructions);
    // Aspect is passed on as read, without checking it against PostActions.Aspects in this method.
    return new ExtendAction(aspect, instructions);
  }
}

/// Crops, flips and grades renders or images, free.
public sealed class AdjustComponent : PostActionComponent
{
  public AdjustComponent()
    : base("prilalor Adjust", "Adjust", "Crop, flip and grade renders or images with prilalor's looks, free. Each result is a new image in your prilalor library; the original is unchanged.") { }

  public override Guid ComponentGuid => new("7410c063-ae92-4ba8-8e6d-ad742eb2880f");
  protected override System.Drawing.Bitmap Icon => Icons.Load("adjust-24.png");
  public override GH_Exposure Exposure => GH_Exposure.tertiary;

  protected override void RegisterInputParams(GH_InputParamManager p)
  {
    ActionSourceInput(p, "adjust");
    p.AddTextParameter("Look", "Look", "Optional: one of Studio's looks — " + string.Join(", ", PostActions.Looks) + ".", GH_ParamAccess.item);
    p.AddTextParameter("Flip", "Flip", "Optional: none, horizontal or vertical.", GH_ParamAccess.item, "none");
    // As a list input, Crop comes in as however many numbers are wired; PostActions.Crop decides
    // whether they make a box.
    p.AddNumberParameter("Crop", "Crop", "Optional: four numbers, 0–1 from the top-left — x, y, width, height — the part to keep, at least 64 px a side. Applied first, then Flip, then Look.", GH_ParamAccess.list);
    RunActionInput(p);
    for (int i = 0; i < p.ParamCount - 1; i++) p[i].Optional = true;
  }

  internal override PressAction? ReadAction(IGH_DataAccess da, out string? problem)
  {
    string? look = null;
    string? flip = null;
    List<double> crop = new List<double>();
    da.GetData(1, ref look);
    da.GetData(2, ref flip);
    da.GetDataList(3, crop);
    // Look, Flip and Crop are each checked apart, and each hands back its own complaint through
    // its out value.
    string? lookName = PostActions.Look(look, out string? badLook);
    string? flipName = PostActions.Flip(flip, out string? badFlip);
    CropBox? box = PostActions.Crop(crop, out string? badCrop);
    // Only one complaint is reported, with Crop first, then Flip, then Look. For example, a bad
    // crop list together with an unknown look shows only the crop message.
    problem = badCrop ?? badFlip ?? badLook;
    // Returning null with a problem makes the base Gather pass on no work and keep its earlier
    // verb. The problem text is shown in place of running.
    return problem is not null ? null : new AdjustAction(box, flipName, lookName);
  }
}
