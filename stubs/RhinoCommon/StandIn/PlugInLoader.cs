// Stands in for Rhino's plug-in manager: loads a plug-in assembly the way Rhino does - creates its PlugIn, creates
// and registers its commands, and loads it at start-up or when one of its commands is first run.
// Namespace Rhino.StandIn is the stand-in's own.
using System.Reflection;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.StandIn;

public static class PlugInLoader
{
    private static readonly List<PlugIn> Plugins = [];
    private static readonly List<string> Folders = [];

    public static IReadOnlyList<PlugIn> Loaded => Plugins;

    static PlugInLoader()
    {
        // Assemblies a plug-in brings along are found beside it.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            var name = new AssemblyName(e.Name).Name;
            if (name == typeof(PlugInLoader).Assembly.GetName().Name) return typeof(PlugInLoader).Assembly;
            lock (Folders)
                foreach (var folder in Folders)
                    foreach (var ext in new[] { ".dll", ".rhp", ".exe" })
                    {
                        var path = Path.Combine(folder, name + ext);
                        if (File.Exists(path)) return Assembly.LoadFrom(path);
                    }
            return null;
        };
    }

    /// <summary>Loads the assembly at a path (a .rhp is an assembly by another name) and then its plug-in.</summary>
    public static PlugIn? LoadFile(string path)
    {
        var full = Path.GetFullPath(path);
        lock (Folders)
            if (!Folders.Contains(Path.GetDirectoryName(full)!)) Folders.Add(Path.GetDirectoryName(full)!);
        var plugIn = Load(Assembly.LoadFrom(full));
        // As Rhino does, the toolbar file of the same name beside a plug-in is opened with it.
        var rui = Path.ChangeExtension(full, ".rui");
        if (plugIn is not null && File.Exists(rui) && RhinoApp.ToolbarFiles.FindByPath(rui) is null) RhinoApp.ToolbarFiles.Open(rui);
        return plugIn;
    }

    /// <summary>
    /// Creates the assembly's PlugIn and its commands, registers them, and loads a plug-in that loads at start-up. The
    /// PlugIn, or null when the assembly has none (its commands are still registered).
    /// </summary>
    public static PlugIn? Load(Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            foreach (var problem in e.LoaderExceptions.Where(x => x is not null).Take(5))
                RhinoApp.WriteLine($"{assembly.GetName().Name}: {problem!.Message}");
            types = e.Types.Where(t => t is not null).ToArray()!;
        }

        PlugIn? plugIn = null;
        var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
        if (plugInType is not null)
        {
            plugIn = (PlugIn)Activator.CreateInstance(plugInType, nonPublic: true)!;
            Plugins.Add(plugIn);
        }

        foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is not null))
        {
            var command = (Command)Activator.CreateInstance(type, nonPublic: true)!;
            command.PlugIn = plugIn;
            CommandLine.Register(command);
        }

        if (plugIn is not null && plugIn.LoadTime == PlugInLoadTime.AtStartup) plugIn.EnsureLoaded();
        return plugIn;
    }
}
