using Prilalor.Core;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System;
using System.IO;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// prilalorToolbar. Shows the prilalor toolbar. The toolbar is a .rui file shipped
/// beside the plugin: it is opened if Rhino does not have it yet, and its group
/// is shown. Where that fails, Rhino's own toolbar commands are tried.
/// </summary>
[System.Runtime.InteropServices.Guid("c43624ed-6b8c-4bf6-bcaf-9afa7d69e9f9")]
[CommandStyle(Style.ScriptRunner)]
public sealed class PrilalorToolbarCommand : Command
{
    public override string EnglishName => "prilalorToolbar";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (PrilalorToolbar.Show(out var problem))
        {
            RhinoApp.WriteLine("prilalor: the prilalor toolbar is shown. Every button is also a command: prilalor, prilalorRender, prilalorRenderViews, prilalorFrame.");
            return Result.Success;
        }

        // The API route's error is printed, but the script fallbacks still run.
        if (problem is not null) RhinoApp.WriteLine("prilalor toolbar: " + problem);

        // Rhino's own commands for the same job, for if the API route fails.
        if (RhinoApp.RunScript("_-ShowToolbar \"prilalor\" _Enter", false)
            || RhinoApp.RunScript("_-Toolbar _Toolbar Prilalor.RhinoPlugin _Show \"prilalor\" _Yes _Enter", false))
        {
            RhinoApp.WriteLine("prilalor: the prilalor toolbar is shown. Every button is also a command: prilalor, prilalorRender, prilalorRenderViews, prilalorFrame.");
            return Result.Success;
        }

        RhinoApp.WriteLine("prilalor: Rhino did not show the prilalor toolbar. Open it from the Toolbars list (or reinstall prilalor from the Package Manager); every button is also a command: prilalor, prilalorRender, prilalorRenderViews, prilalorFrame.");
        return Result.Failure;
    }
}

internal static class PrilalorToolbar
{
    public static bool Show(out string? problem)
    {
        problem = null;
        try
        {
            var group = Group();
            if (group is null) return false;
            group.Visible = true;
            // Reads Visible back, so the result reflects whether Rhino actually showed the group.
            return group.Visible;
        }
        catch (Exception e)
        {
            // Any exception from the toolbar API becomes a problem text and false, letting the
            // caller fall back.
            problem = e.Message;
            return false;
        }
    }

    private static ToolbarGroup? Group()
    {
        // A file Rhino already has loaded is preferred over opening the shipped one again.
        var file = Find() ?? Open();
        if (file is null) return null;

        // Named group first, then the first group carrying the name, then the
        // only group there is.
        if (file.GetGroup("prilalor") is {} exact) return exact;
        for (var i = 0; i < file.GroupCount; i++)
            if (file.GetGroup(i) is {} group &&
                (group.Name ?? "").StartsWith("prilalor", StringComparison.OrdinalIgnoreCase))
                return group;
        // With several groups and none matching, no guess is made and null is returned.
        return file.GroupCount == 1 ? file.GetGroup(0) : null;
    }

    private static ToolbarFile? Find()
    {
        foreach (var file in RhinoApp.ToolbarFiles)
            if (file.Id == RhinoToolbar.FileId) return file;
        return null;
    }

    private static ToolbarFile? Open()
    {
        var path = ShippedPath();
        if (!File.Exists(path)) return null;
        // FindByPath avoids opening the same file twice if it is loaded under another id.
        return RhinoApp.ToolbarFiles.FindByPath(path) ?? RhinoApp.ToolbarFiles.Open(path);
    }

    /// <summary>
    /// The .rui beside this plugin's own file.
    /// </summary>
    private static string ShippedPath() =>
        Path.Combine(Path.GetDirectoryName(typeof(PrilalorToolbar).Assembly.Location) ?? "", "Prilalor.RhinoPlugin.rui");
}
