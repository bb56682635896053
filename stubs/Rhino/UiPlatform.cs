// Stands in for Rhino's UI start-up: when the Eto platform stand-in (stubs/EtoPlatform, assembly Eto.StandIn) is
// there, it becomes the Eto platform, its UI loop is pumped with Rhino's, and panels get real Eto controls.
using System.Reflection;
using Rhino;
using Rhino.StandIn;

namespace RhinoStandIn;

internal static class UiPlatform
{
    /// <summary>The Eto.StandIn assembly, once loaded; its Inspector is what panel inspection commands use.</summary>
    internal static Assembly? Assembly { get; private set; }

    /// <summary>
    /// Looks for Eto.StandIn.dll (RHINO_STANDIN_ETO, beside this program, or the stubs/EtoPlatform build), and starts
    /// its platform on this thread: StandInPlatform.Start() and, between commands, StandInPlatform.Pump().
    /// </summary>
    internal static void Start()
    {
        var path = Find("RHINO_STANDIN_ETO", "Eto.StandIn.dll", Path.Combine("EtoPlatform", "bin", "Debug", "Eto.StandIn.dll"));
        if (path is null)
        {
            RhinoApp.WriteLine("No Eto platform: panels and dialogs are not made.");
            return;
        }
        try
        {
            Assembly = Assembly.LoadFrom(path);
            var platform = Assembly.GetType("Eto.StandIn.StandInPlatform", true)!;
            var app = (Eto.Forms.Application)platform.GetMethod("Start", BindingFlags.Public | BindingFlags.Static)!.Invoke(null, null)!;
            var pump = platform.GetMethod("Pump", BindingFlags.Public | BindingFlags.Static)!;
            Host.PumpUi = () => pump.Invoke(null, [TimeSpan.Zero]);
            Host.Post = action => app.AsyncInvoke(action);
            // Rhino's main window: never shown here, it holds the docked panel bar and is what panels measure against.
            var main = new Eto.Forms.Form { Title = RhinoApp.Name, Size = new Eto.Drawing.Size(1600, 1000) };
            Host.MainWindow = () => main;
            Inspect.Start(app);
            RhinoApp.WriteLine($"Eto platform: {Eto.Platform.Instance.ID}.");
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine($"The Eto platform at {path} did not start: {(e as TargetInvocationException)?.InnerException?.Message ?? e.Message}");
        }
    }

    /// <summary>A stand-in assembly: named by an environment variable, beside this program, or in the stubs folder's build.</summary>
    internal static string? Find(string variable, string fileName, string stubsRelative)
    {
        var named = Environment.GetEnvironmentVariable(variable);
        if (!string.IsNullOrEmpty(named) && File.Exists(named)) return named;
        var beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        if (File.Exists(beside)) return beside;
        // The program's build sits in stubs/Rhino/bin/<configuration>/, so the stubs folder is three up.
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
        var built = Path.Combine(stubs, stubsRelative);
        return File.Exists(built) ? built : null;
    }
}
