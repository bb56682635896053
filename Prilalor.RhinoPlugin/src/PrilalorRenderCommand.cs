using System;
using System.Linq;
using Prilalor.Core;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// prilalorRender renders the document's active view with the saved panel settings. A scripted run
/// first offers the Prompt and Mode options and saves what changed. Every render goes through the
/// panel, so the results land in the panel either way.
/// </summary>
[System.Runtime.InteropServices.Guid("6e5d5d7a-9ca8-4832-9d78-4c42ae82976d")]
public sealed class PrilalorRenderCommand : Command
{
    public override string EnglishName => "prilalorRender";

    // F1 on this command's prompt opens the Grasshopper docs.
    protected override string CommandContextHelpUrl => "https://renderer.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var request = PanelSettings.LoadOrEmpty();
        if (mode == RunMode.Scripted)
        {
            var chosen = AskOptions(request);
            if (chosen == null) return Result.Cancel;
            // Any option the user picks makes a new record, so the settings are saved only when
            // something was picked.
            if (!ReferenceEquals(chosen, request)) PanelSettings.Save(chosen);
            request = chosen;
        }
        // The aspect always comes from the capture frame, and it is applied after saving, so it is
        // never written to the settings.
        request = request with { Aspect = CaptureFrame.Aspect };
        PrilalorCommand.OpenPanel();
        var panel = PrilalorPanels.For(doc);
        if (panel != null)
        {
            // Nothing means the panel declined the render.
            return panel.RenderFromCommand(doc, request) ? Result.Success : Result.Nothing;
        }
        // No panel yet: try again once control is back in Rhino, against the document found by its
        // serial number.
        uint serial = doc.RuntimeSerialNumber;
        // The document is looked up again by serial number, because by the time this runs it may
        // have been closed. Success is returned because the render has been posted.
        SafeEvent.Post("prilalorRender", () =>
        {
            var live = RhinoDoc.FromRuntimeSerialNumber(serial);
            var panel = live != null ? PrilalorPanels.For(live) : null;
            if (panel != null) panel.RenderFromCommand(live!, request);
            else RhinoApp.WriteLine("prilalor could not open its panel. Type prilalor to open it, then click Render.");
        });
        return Result.Success;
    }

    private static PanelRenderRequest? AskOptions(PanelRenderRequest request)
    {
        // Names are in the same order as Modes, so a list index maps straight back through Modes.
        string[] names = PanelCommand.Modes.Select(m => m.Item1).ToArray();
        // Prompts again after each option until Enter or cancel.
        for (; ; )
        {
            var go = new GetOption();
            go.SetCommandPrompt(PanelCommand.Prompt(request));
            go.AcceptNothing(true);
            int promptOption = go.AddOption("Prompt");
            int modeOption = go.AddOptionList("Mode", names, PanelCommand.IndexOfMode(request.Mode));
            var result = go.Get();
            // Enter with no option accepts the request as it stands.
            if (result == GetResult.Nothing) return request;
            // Escape and any other result cancel the command.
            if (result != GetResult.Option) return null;

            var picked = go.Option();
            if (picked.Index == promptOption)
            {
                var gs = new GetString();
                gs.SetCommandPrompt("What to render, e.g. dusk exterior, brick and timber, wet street");
                if (request.HasPrompt) gs.SetDefaultString(request.Prompt);
                // A literal string keeps the whole line, spaces included.
                if (gs.GetLiteralString() == GetResult.String)
                {
                    string? text = gs.StringResult();
                    // Empty input keeps the previous prompt.
                    if (text != null && text.Length > 0) request = request with { Prompt = text.Trim() };
                }
            }
            else if (picked.Index == modeOption && picked.CurrentListOptionIndex >= 0)
            {
                request = request with { Mode = PanelCommand.Modes[picked.CurrentListOptionIndex].Item2 };
            }
        }
    }
}
