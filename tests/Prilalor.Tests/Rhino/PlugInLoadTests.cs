using System.Diagnostics;
using Xunit;

namespace Prilalor.Tests.RhinoPlugin;

public class PlugInLoadTests
{
    [Fact]
    public void RhinoLoadsThePlugInAndPrilalorOpensItsPanel()
    {
        var said = RunRhino("prilalor", "Inspect", "Exit");

        Assert.Contains("Loaded Prilalor.RhinoPlugin (AtStartup).", said);
        Assert.Contains("the prilalor panel is open", said);
        // Signed out, the panel holds its welcome page.
        Assert.Contains("PanelButton:Drawable \"Sign in to prilalor\"", said);
    }

    /// <summary>The stand-in Rhino program with the .rhp, as its start script runs it, given typed lines; what it printed.</summary>
    static string RunRhino(params string[] lines)
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Prilalor.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        var home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prilalor-rhino-" + Guid.NewGuid().ToString("N"))).FullName;
        var start = new ProcessStartInfo("mono",
            $"--debug \"{Path.Combine(root, "stubs", "Rhino", "bin", "Debug", "Rhino.exe")}\" \"{Path.Combine(root, "003_PrilalorRhinoPlugin", "bin", "Debug", "Prilalor.RhinoPlugin.rhp")}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        // Its own settings and no stored sign-in.
        start.EnvironmentVariables["RHINO_STANDIN_HOME"] = home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = home;
        using var rhino = Process.Start(start)!;
        var output = rhino.StandardOutput.ReadToEndAsync();
        foreach (var line in lines) rhino.StandardInput.WriteLine(line);
        rhino.StandardInput.Close();
        if (!rhino.WaitForExit(120_000)) rhino.Kill();
        Directory.Delete(home, true);
        return output.Result;
    }
}
