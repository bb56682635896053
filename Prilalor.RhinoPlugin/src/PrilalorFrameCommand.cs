using Prilalor.Core.Capture;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Linq;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// prilalorFrame. The safe area as a command, for people who would rather type than
/// click: it shows or hides the frame, or picks the shape by name.
/// </summary>
[System.Runtime.InteropServices.Guid("fb005d12-4967-41fe-881d-90d4b7043f8f")]
public sealed class PrilalorFrameCommand : Command
{
    public override string EnglishName => "prilalorFrame";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The tokens are built from FrameAspect.All in order, so a list index picked below maps
        // straight back to FrameAspect.All[index].
        var aspects = FrameAspect.All.Select(FrameAspect.Token).ToArray();
        var ask = new GetOption();
        ask.SetCommandPrompt(FrameRules.Prompt(CaptureFrame.Showing, CaptureFrame.Aspect));
        ask.AcceptNothing(true);
        // The current aspect is preselected; if it is not in FrameAspect.All, IndexOf gives -1.
        var listIndex = ask.AddOptionList("Aspect", aspects, FrameAspect.All.ToList().IndexOf(CaptureFrame.Aspect));

        switch (ask.Get())
        {
            // Nothing typed: the frame is shown or hidden.
            case GetResult.Nothing:
                CaptureFrame.Toggle();
                break;
            case GetResult.Option when ask.Option().Index == listIndex:
                var index = ask.Option().CurrentListOptionIndex;
                // A negative index means no list entry was chosen, so nothing changes and the
                // command cancels.
                if (index < 0) return Result.Cancel;
                CaptureFrame.Pick(FrameAspect.All[index]);
                break;
            default:
                return Result.Cancel;
        }

        // Reports the state after the change, whichever branch ran.
        RhinoApp.WriteLine(FrameRules.Said(CaptureFrame.Showing, CaptureFrame.Aspect));
        return Result.Success;
    }
}
