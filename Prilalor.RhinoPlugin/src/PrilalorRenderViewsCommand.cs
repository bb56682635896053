/*
 * Renders a chosen set of the model's named views through the panel. The view names and a request
 * built from the saved panel settings come first; with no brief or no signed-in session, the panel
 * receives every named view and the dialog is skipped. Otherwise a brief is built, and
 * RenderViewsDialog shows either the reason no brief could be built or a background price for one
 * render. Only the views ticked there are handed to the panel's RenderViewsFromCommand.
 */
using Prilalor.Core;
using Prilalor.Core.Capture;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// prilalorRenderViews: it names the model's named views and renders the ticked
/// ones, with the prompt, mode and settings in the panel. The cost shows on the
/// button that starts the work before anything spends.
/// </summary>
[System.Runtime.InteropServices.Guid("497e6997-1952-41ca-b3c8-0002a2ba35ea")]
public sealed class PrilalorRenderViewsCommand : Command
{
    public override string EnglishName => "prilalorRenderViews";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // An empty list ends the command with Nothing before any settings are read.
        var views = RenderViews.Names(doc.NamedViews.Select(n => n.Name));
        if (views.Count == 0)
        {
            RhinoApp.WriteLine("This model has no named views yet. Save a view with the NamedView command, then run prilalorRenderViews again.");
            return Result.Nothing;
        }

        // The `with` expression copies the loaded settings, with Aspect replaced by CaptureFrame's
        // current aspect, so the stored settings are left unchanged.
        var request = RenderViews.Request(PanelSettings.LoadOrEmpty() with { Aspect = CaptureFrame.Aspect });

        // On this path the panel is opened and given all named views, and the command reports
        // Nothing.
        if (!PanelRender.HasBrief(request) || !Services.Store.Load().SignedIn)
        {
            PrilalorCommand.OpenPanel();
            PrilalorPanels.For(doc)?.RenderViewsFromCommand(doc, request, views);
            return Result.Nothing;
        }

        // When BriefFor returns null, problem carries the reason. The dialog then gets that text,
        // or a fallback, and no price callback, so no price is ever asked.
        var brief = PrilalorPanel.BriefFor(request, out var problem);
        var picked = new RenderViewsDialog(
                views,
                brief is null ? problem ?? "Type a prompt, then click Render." : null,
                brief is null
                    ? null
                    : async ct =>
                    {
                        // The dialog runs this callback off the UI thread and cancels ct when it
                        // closes.
                        var priced = await new BriefWork(brief).PriceAsync(Services.Api, ct).ConfigureAwait(false);
                        return priced.Credits;
                    })
            .ShowModal(RhinoEtoApp.MainWindowForDocument(doc) ?? RhinoEtoApp.MainWindow);

        // Cancel, closing the dialog or an empty tick list all end here as Cancel.
        if (picked is not { Count: > 0 }) return Result.Cancel;

        PrilalorCommand.OpenPanel();
        var panel = PrilalorPanels.For(doc);
        if (panel is null)
        {
            RhinoApp.WriteLine("prilalor could not open its panel. Type prilalor to open it, then click Render.");
            return Result.Failure;
        }

        // The panel's bool result maps to Success or Nothing.
        return panel.RenderViewsFromCommand(doc, request, picked) ? Result.Success : Result.Nothing;
    }
}
