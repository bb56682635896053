using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Prilalor.Core;
using Prilalor.Core.Mcp;
using Xunit;

namespace Prilalor.Tests.Service;

/// <summary>
/// The render service stand-in (stubs/RenderService), started for this test process the way a person
/// starts it: its start.sh, whose printed settings the process then runs under.
/// </summary>
/// <remarks>
/// Endpoints reads its settings once, so the module initializer sets them before any test can touch
/// Services: the port is picked there, and the script runs when the first service test does. The session
/// file, the result cache and Mono's trust of the stand-in's certificate live in this run's own folder.
/// </remarks>
public sealed class StandIn : IDisposable
{
    static readonly string Home = Path.Combine(Path.GetTempPath(), "prilalor-tests-" + Process.GetCurrentProcess().Id);
    static int _port;
    readonly int _pid;

    public static string Site => $"https://127.0.0.1:{_port}";
    public static string Folder(string name) => Path.Combine(Home, name);

    [ModuleInitializer]
    internal static void Settings()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder("config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder("data"));
        Environment.SetEnvironmentVariable("PRILALOR_STANDIN_PORT", _port.ToString());
        Environment.SetEnvironmentVariable("PRILALOR_STANDIN_PARENT", Process.GetCurrentProcess().Id.ToString());
        Environment.SetEnvironmentVariable("PRILALOR_MCP_URL", Site + "/mcp");
        Environment.SetEnvironmentVariable("PRILALOR_AUTH_URL", Site + "/api/auth/oauth2");
        // The folders of earlier runs go once their process has.
        foreach (var earlier in Directory.GetDirectories(Path.GetTempPath(), "prilalor-tests-*"))
        {
            try
            {
                if (int.TryParse(earlier[(earlier.LastIndexOf('-') + 1)..], out var pid) && !Running(pid)) Directory.Delete(earlier, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    static bool Running(int pid)
    {
        try { return !Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return false; }
    }

    public StandIn()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "RenderService", "start.sh")))
            root = Path.GetDirectoryName(root.TrimEnd('/')) ?? throw new InvalidOperationException("stubs/RenderService is not above the tests.");
        var start = new ProcessStartInfo("bash", $"\"{Path.Combine(root, "stubs", "RenderService", "start.sh")}\"")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Named here too: the runner's other application domain may have set the process's copy to its own port.
        start.EnvironmentVariables["PRILALOR_STANDIN_PORT"] = _port.ToString();
        using var script = Process.Start(start)!;
        var errors = script.StandardError.ReadToEndAsync();
        var printed = script.StandardOutput.ReadToEnd();
        script.WaitForExit();
        if (script.ExitCode != 0) throw new InvalidOperationException("start.sh failed: " + errors.Result);
        foreach (var line in printed.Split('\n').Where(l => l.StartsWith("export ")))
        {
            var (name, value) = (line[7..line.IndexOf('=')], line[(line.IndexOf('=') + 1)..].Trim('"'));
            Environment.SetEnvironmentVariable(name, value.Replace("$PATH", Environment.GetEnvironmentVariable("PATH")));
        }
        Assert.Equal(Site + "/mcp", Environment.GetEnvironmentVariable("PRILALOR_MCP_URL"));
        _pid = int.Parse(Environment.GetEnvironmentVariable("PRILALOR_STANDIN_PID")!);
    }

    public void Dispose()
    {
        try { Process.GetProcessById(_pid).Kill(); }
        catch (ArgumentException) { }
    }

    /// <summary>Sets the account's books on the stand-in: the test's own call, which the plug-ins never make.</summary>
    public static async Task AdminAsync(string path, string json = "{}")
    {
        using var res = await Services.Http.PostAsync(Site + path, new StringContent(json));
        res.EnsureSuccessStatusCode();
        // The client keeps the paid-tools answer and the prices for a while; a changed account is read afresh.
        Services.Api.ForgetCatalogs();
    }

    public static async Task SignedInAsync()
    {
        if (!Services.Store.Load().SignedIn) await Services.Auth.SignInAsync(CancellationToken.None);
    }

    /// <summary>A view: sky, ground and a house with a window, in the colours given.</summary>
    public static byte[] View(Color wall, int width = 480, int height = 320)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.LightSkyBlue);
            g.FillRectangle(Brushes.ForestGreen, 0, height * 3 / 4, width, height / 4);
            using var brush = new SolidBrush(wall);
            g.FillRectangle(brush, width / 4, height / 3, width / 2, height * 5 / 12);
            g.FillRectangle(Brushes.LightCyan, width / 3, height / 2, width / 12, height / 8);
        }
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        return png.ToArray();
    }

    /// <summary>A finished render of a view, made straight through the API and kept in the cache: a source for the
    /// tests of what acts on one.</summary>
    public static async Task<(string Id, string Path)> RenderedAsync(string prompt = "a brick house at dusk")
    {
        await SignedInAsync();
        var api = Services.Api;
        var upload = await api.UploadAsync(View(Color.Firebrick), CancellationToken.None);
        var price = await api.PriceAsync("exterior", null, CancellationToken.None);
        var start = await api.StartAsync(new RenderCall(prompt, "exterior", null, null, [new CallSource(upload, null)], 1, [],
            new Dictionary<string, string>(), price.Credits, "4:3", null), Guid.NewGuid(), CancellationToken.None);
        var done = await api.WaitAsync(start.RenderIds[0], CancellationToken.None);
        return (done.RenderId, await Services.Cache.EnsureAsync(done.RenderId, done.ImageUrl, api.DownloadAsync, CancellationToken.None));
    }

    public static (int Width, int Height) Size(string path)
    {
        using var image = Image.FromFile(path);
        return (image.Width, image.Height);
    }
}

/// <remarks>Run alone, after the other collections: the Grasshopper tests here make their thread Rhino's UI thread and
/// make their model the active one.</remarks>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class RenderServiceCollection : ICollectionFixture<StandIn>
{
    public const string Name = "Render service";
}
