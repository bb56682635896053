using Prilalor.Core;
using Rhino;
using Rhino.Commands;
using System;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// prilalorHelp. Opens the getting-started page in the browser.
/// </summary>
[System.Runtime.InteropServices.Guid("aa727512-3572-46f7-80c4-980dfac9bc5e")]
public sealed class PrilalorHelpCommand : Command
{
    public override string EnglishName => "prilalorHelp";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) =>
        Browser.Open("https://studio.example/grasshopper", "prilalor: help and getting started open in your browser (https://studio.example/grasshopper).");
}

/// <summary>prilalorLibrary. Opens the online library of renders in the browser.</summary>
[System.Runtime.InteropServices.Guid("b9983100-f1c0-4d41-bfa3-84e0e7fc0250")]
public sealed class PrilalorLibraryCommand : Command
{
    public override string EnglishName => "prilalorLibrary";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) =>
        Browser.Open("https://studio.example/library", "prilalor: your renders open on studio.example in your browser.");
}

/// <summary>
/// prilalorHistory. Opens the panel on its History tab, so past renders stay one
/// click away.
/// </summary>
[System.Runtime.InteropServices.Guid("55eb3872-df48-4f45-ac95-81a881f66ffd")]
public sealed class PrilalorHistoryCommand : Command
{
    public override string EnglishName => "prilalorHistory";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // The panel is opened first so the tab picker has a panel to switch.
        PrilalorCommand.OpenPanel();
        PanelTabPicker.Show(doc, "history");
        RhinoApp.WriteLine("prilalor: the prilalor panel is open on your past renders.");
        return Result.Success;
    }
}

/// <summary>
/// Opens a page in the browser and says so on the command line, or says why it
/// could not.
/// </summary>
internal static class Browser
{
    /// <summary>
    /// Returns Failure rather than throwing, so a missing browser only prints a line naming the
    /// page.
    /// </summary>
    public static Result Open(string url, string said)
    {
        try
        {
            // The confirmation is written only after Desktop.Open returns, so it never claims a
            // page opened when it failed.
            Desktop.Open(url);
            RhinoApp.WriteLine(said);
            return Result.Success;
        }
        catch (Exception)
        {
            RhinoApp.WriteLine(SessionText.BrowserFailed(url));
            return Result.Failure;
        }
    }
}
