/*
 * Places an image as a picture frame in the active Rhino document, once for each iteration of a
 * solve in which a press fires, and reports the ids it placed. The first iteration reads the Bake
 * input or canvas click through the trigger and starts a fresh id list. Every later step appends
 * one id per iteration, so list positions line up with iterations. All placements of a solve share
 * one undo record, which is closed after the solve along with a redraw and the count message.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Prilalor.Grasshopper.Display;
using Prilalor.Core;
using Prilalor.Model;
using Rhino;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Places an image in the Rhino model as a picture frame on a plane, on the "prilalor renders" layer,
/// each time Bake into Rhino is clicked or pressed.
/// </summary>
public sealed class BakePictureComponent : GH_Component, ICanvasActions
{
    /// <summary>
    /// Set only on iteration 0 and reset before each solve, so every iteration of one solve agrees
    /// on whether this is a press.
    /// </summary>
    private bool _fire;
    /// <summary>
    /// Serial of the open undo record; 0 means none is open for this solve.
    /// </summary>
    private uint _undo;
    private RhinoDoc? _undoDoc;
    private readonly RunTrigger _bake = new();
    /// <summary>
    /// Ids from the last press, one per iteration, with Guid.Empty where nothing was placed. They
    /// persist between presses, so later solves keep reporting them.
    /// </summary>
    private readonly List<Guid> _baked = [];

    public BakePictureComponent()
        : base("prilalor Bake Picture", "Bake Picture",
            "Place an image in the Rhino model as a picture frame on a plane, on the \"prilalor renders\" " +
            "layer. Adds pictures only when you click Bake into Rhino on it.",
            "prilalor", "Display") { }

    public override Guid ComponentGuid => new("4aefd773-8639-45e7-82e3-99372ec94985");

    public override void CreateAttributes() => m_attributes = new ActionButtonAttributes(this);

    /// <summary>
    /// The Bake into Rhino action stays disabled while the Image input holds no data.
    /// </summary>
    IReadOnlyList<Prilalor.Core.Display.CanvasAction> ICanvasActions.CanvasActions =>
        CanvasClick.Needs([Prilalor.Core.Display.CanvasAction.Primary("Bake into Rhino")], this, "Image");

    /// <summary>
    /// The index is ignored because the component offers a single action.
    /// </summary>
    void ICanvasActions.ClickAction(int index) => CanvasClick.Press(this, _bake);
    protected override Bitmap? Icon => Icons.Load("bake-picture-24.png");
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Image", "Image", "The image to place: a file path, prilalor Render's Image, or an prilalor image or result.", GH_ParamAccess.item);
        p.AddPlaneParameter("Plane", "Plane", "Where it goes: the picture's bottom-left corner at the origin, its width along x, its height along y.", GH_ParamAccess.item, Plane.WorldXY);
        p.AddNumberParameter("Width", "Width", "Width in model units. Empty: 10 m. The height follows the image.", GH_ParamAccess.item);
        p.AddBooleanParameter("Bake", "Bake", "The Bake into Rhino button on the component does this; wire a Button here to press it from the definition. Each press adds the picture to the Rhino model once.", GH_ParamAccess.item, false);
        p[0].Optional = true;
        p[2].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddParameter(new Param_Guid(), "Id", "Id", "The picture frame the last press added.", GH_ParamAccess.item);
    }

    protected override void BeforeSolveInstance()
    {
        _fire = false;
        base.BeforeSolveInstance();
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        if (da.Iteration == 0)
        {
            bool bake = false;
            da.GetData(3, ref bake);
            // When the trigger asks to settle, a solve is scheduled 50 ms after its settle time so
            // the trigger is updated again once that time has passed.
            _fire = _bake.Update(bake, DateTime.UtcNow, out bool settle);
            if (settle) OnPingDocument()?.ScheduleSolution(
                (int)RunTrigger.Settle.TotalMilliseconds + 50, _ => ExpireSolution(false));
            // A fresh set from every press, never appended to the previous one.
            if (_fire) _baked.Clear();
        }

        IGH_Goo? image = null;
        var plane = Plane.WorldXY;
        double width = 0;
        bool hasWidth = false;
        da.GetData(0, ref image);
        da.GetData(1, ref plane);
        hasWidth = da.GetData(2, ref width);
        var rhinoDoc = RhinoDoc.ActiveDoc;
        string? path = ImageInput.PathOf(image);
        string? problem = null;
        if (rhinoDoc is null) problem = "Open a Rhino document first.";
        else if (path is null && image is null)
            problem = Params.Input[0].SourceCount == 0
                ? NextStep.Say("Connect an image: a file path, or prilalor Render's Results or Images.")
                : Messages.Waiting(Params.Input[0], "image", null);
        else if (path is null) problem = $"Image takes a file path, an prilalor image or an prilalor result, not {Messages.Describe(image)}.";
        else if (!File.Exists(path)) problem = $"Not found on this computer: {path}";
        else if (!plane.IsValid) problem = "The plane is not valid.";
        else if (hasWidth && !(width > 0)) problem = "Width must be more than 0.";

        if (problem is not null)
        {
            Messages.Problem(this, problem);
            // Keeps the list aligned with iterations. For example, with three images and the
            // second missing, the list is [id, Empty, id] and the message reads "Placed 2".
            if (_fire) _baked.Add(Guid.Empty);
        }
        else if (_fire)
        {
            // Only the first placement of a solve opens the record, so a single Undo removes every
            // picture from one press.
            if (_undo == 0)
            {
                // The document is kept so the record is ended on the same document it was begun
                // on.
                _undoDoc = rhinoDoc;
                _undo = rhinoDoc!.BeginUndoRecord("prilalor Bake Picture");
            }
            var placed = PictureBake.Add(rhinoDoc!, path!, plane,
                hasWidth ? width : PictureBake.DefaultWidth(rhinoDoc!));
            // Guid.Empty from the placement is stored like any other id, so its iteration simply
            // reports nothing.
            if (placed == Guid.Empty)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    $"Rhino could not place {Path.GetFileName(path)} as a picture.");
            _baked.Add(placed);
        }

        // An id whose object is no longer in the document is not reported.
        var id = da.Iteration < _baked.Count ? _baked[da.Iteration] : Guid.Empty;
        // Ids whose objects were deleted since the press are dropped here, so the output and list
        // stay in step with the model.
        if (id != Guid.Empty && rhinoDoc?.Objects.FindId(id) is null) id = Guid.Empty;
        if (id != Guid.Empty) da.SetData(0, id);
    }

    protected override void AfterSolveInstance()
    {
        // Runs once after all iterations, closing the record opened during this solve.
        if (_undo != 0 && _undoDoc is { } doc)
        {
            doc.EndUndoRecord(_undo);
            doc.Views.Redraw();
        }
        _undo = 0;
        _undoDoc = null;
        // Counts only real placements, so failed or skipped iterations do not raise the number.
        int n = _baked.FindAll(id => id != Guid.Empty).Count;
        Message = n switch { 0 => "", 1 => "Placed 1", _ => $"Placed {n}" };
        base.AfterSolveInstance();
    }
}
