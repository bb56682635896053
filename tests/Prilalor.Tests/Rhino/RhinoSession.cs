using System.Diagnostics;
using System.Text;

namespace Prilalor.Tests.RhinoPlugin;

/// <summary>
/// The stand-in Rhino program with the .rhp, as its start script runs it, in a settings folder of its own: no stored
/// sign-in, the first-run welcome already given (unless asked for), and the stand-in browser writing down what it was
/// asked to open. Lines are typed at its command line, each batch followed by a word no command knows, whose
/// "Unknown command" says the batch is done; what they printed comes back.
/// </summary>
sealed class RhinoSession : IDisposable
{
    static readonly string Root = FindRoot();

    /// <summary>The plug-in as built, with the files beside it.</summary>
    public static string PlugIn => Path.Combine(Root, "Prilalor.RhinoPlugin", "bin", "Debug", "Prilalor.RhinoPlugin.rhp");
    readonly Process _rhino;
    readonly StringBuilder _said = new();
    int _batch, _from;

    public string Home { get; }

    public RhinoSession(string? plugIn = null, bool welcomed = true)
    {
        Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prilalor-rhino-" + Guid.NewGuid().ToString("N"))).FullName;
        if (welcomed)
            File.WriteAllText(Path.Combine(Home, "Prilalor.RhinoPlugin.settings"), "firstRunVersion=" + typeof(Prilalor.Core.Services).Assembly.GetName().Version!.ToString(2));
        // Mono's trust of the service stand-in's certificate (made in this process's settings by its start.sh) comes along.
        var trust = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") ?? "", ".mono");
        if (Directory.Exists(trust))
            foreach (var file in Directory.GetFiles(trust, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(Home, ".mono", file[(trust.Length + 1)..]);
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
        plugIn ??= PlugIn;
        var start = new ProcessStartInfo("mono", $"--debug \"{Path.Combine(Root, "stubs", "Rhino", "bin", "Debug", "Rhino.exe")}\" \"{plugIn}\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["RHINO_STANDIN_HOME"] = Home;
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, "data");
        start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "RenderService", "browser") + ":" + Environment.GetEnvironmentVariable("PATH");
        start.EnvironmentVariables["PRILALOR_STANDIN_OPENED"] = Path.Combine(Home, "opened");
        _rhino = Process.Start(start)!;
        new Thread(() =>
        {
            var buffer = new char[4096];
            int n;
            while ((n = _rhino.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                lock (_said) _said.Append(buffer, 0, n);
        }) { IsBackground = true }.Start();
    }

    /// <summary>Everything printed so far.</summary>
    public string Said
    {
        get { lock (_said) return _said.ToString(); }
    }

    /// <summary>Types the lines and waits until they are done; what they printed.</summary>
    public string Type(params string[] lines)
    {
        var done = $"Unknown command: ~{++_batch}";
        _from = Said.Length;
        foreach (var line in lines.Append("~" + _batch)) _rhino.StandardInput.WriteLine(line);
        _rhino.StandardInput.Flush();
        if (!Until(done, 120)) throw new TimeoutException("Rhino did not finish typing:\n" + Said);
        var said = Said;
        return said.Substring(_from, said.IndexOf(done, _from, StringComparison.Ordinal) - _from);
    }

    /// <summary>Waits (Rhino running meanwhile) until the text is printed after the last lines typed.</summary>
    public bool Until(string text, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (Said.IndexOf(text, _from, StringComparison.Ordinal) < 0)
        {
            if (DateTime.UtcNow > end || _rhino.HasExited) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    /// <summary>Types the line again, a second apart, until what it prints holds the text; that print.</summary>
    public string TypeUntil(string line, string text, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        string said;
        while (!(said = Type(line)).Contains(text) && DateTime.UtcNow < end) Thread.Sleep(1000);
        return said;
    }

    /// <summary>What the stand-in browser was asked to open, once it has been.</summary>
    public string Opened(string address)
    {
        var file = Path.Combine(Home, "opened");
        for (var i = 0; i < 100 && !(File.Exists(file) && File.ReadAllText(file).Contains(address)); i++) Thread.Sleep(100);
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    public void Dispose()
    {
        try
        {
            _rhino.StandardInput.WriteLine("Exit");
            _rhino.StandardInput.Close();
        }
        catch (IOException) { }
        if (!_rhino.WaitForExit(30_000)) _rhino.Kill();
        _rhino.Dispose();
        try { Directory.Delete(Home, true); }
        catch (IOException) { }
    }

    static string FindRoot()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Prilalor.sln"))) root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        return root;
    }
}
