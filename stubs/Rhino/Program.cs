// Stands in for the Rhino program: the host's part only. It loads plug-ins the way Rhino does, opens a model with the
// four standard views, and runs the commands typed on the console until Exit or the end of input.
using Rhino;
using Rhino.StandIn;

namespace RhinoStandIn;

internal static class Program
{
    /// <summary>Set by the Exit command.</summary>
    internal static bool Exiting;

    /// <summary>
    /// Arguments: plug-in files (.rhp, or any assembly holding a PlugIn or commands) or folders holding them.
    /// RHINO_STANDIN_HOME is where plug-in settings are kept (default ~/.rhino-standin); RHINO_STANDIN_PLUGINS adds
    /// plug-in paths, separated by ':'.
    /// </summary>
    private static int Main(string[] args)
    {
        var home = Environment.GetEnvironmentVariable("RHINO_STANDIN_HOME")
                   ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".rhino-standin");
        Host.Attach(home);
        RhinoApp.WriteLine($"{RhinoApp.Name}. Settings in {home}. Type Commands for the list, Exit to end.");

        // The UI toolkit first: panels made while plug-ins load need it.
        UiPlatform.Start();

        // Commands of the host itself, then the plug-ins, as Rhino loads its own commands before plug-ins.
        PlugInLoader.Load(typeof(Program).Assembly);
        foreach (var path in PlugInPaths(args))
        {
            try
            {
                var plugIn = PlugInLoader.LoadFile(path);
                RhinoApp.WriteLine(plugIn is null ? $"Loaded commands from {Path.GetFileName(path)}." : $"Loaded {plugIn.Name} ({plugIn.LoadTime}).");
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"Unable to load {path}: {e.Message}");
            }
        }

        // A new model, as Rhino opens one at start.
        RhinoDoc.Create(null);
        Host.Pump();

        while (!Exiting)
        {
            var line = TypedInput.ReadLine("Command");
            if (line is null) break;
            CommandLine.RunScript(line, false);
            Host.Pump();
        }

        Host.Close();
        return 0;
    }

    private static IEnumerable<string> PlugInPaths(string[] args)
    {
        var listed = (Environment.GetEnvironmentVariable("RHINO_STANDIN_PLUGINS") ?? "")
            .Split([':'], StringSplitOptions.RemoveEmptyEntries);
        foreach (var item in args.Concat(listed))
        {
            if (Directory.Exists(item))
            {
                foreach (var file in Directory.GetFiles(item, "*.rhp")) yield return file;
            }
            else if (File.Exists(item)) yield return item;
            else RhinoApp.WriteLine($"No plug-in at {item}.");
        }
        // Plug-ins dropped beside the program load too.
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.rhp")) yield return file;
    }
}
