namespace Prilalor.Core;

using System;

// The installed toolbar's names and ids. They persist in users' workspaces, so
// they must not change.
internal static class RhinoToolbar
{
    public const string FileName = "Prilalor.RhinoPlugin.rui";
    public const string GroupName = "prilalor";
    public const string LibraryName = "Prilalor.RhinoPlugin";

    /// <summary>
    /// Parsed once at load; changing any of these ids would leave users' saved workspaces pointing
    /// at a toolbar that no longer exists.
    /// </summary>
    public static readonly System.Guid FileId = new("367e2b94-5e0d-49b0-abef-a4b232cf7947");

    public static readonly Guid MenuId = new("34df68d3-b9f0-43ff-8970-c9636f2536a9");
    public static readonly Guid FrameMenuItemId = new("b694895d-041e-4775-87e6-a5171122d778");
    public static readonly string[] Commands = ["prilalor", "prilalorRender", "prilalorRenderViews", "prilalorFrame"];

    // The commands the prilalor menu lists.
    public static readonly string[] MenuCommands = ["prilalor", "prilalorRender", "prilalorRenderViews", "prilalorHistory", "prilalorFrame", "prilalorSignIn", "prilalorSignOut", "prilalorToolbar", "prilalorHelp", "prilalorLibrary"];
}
