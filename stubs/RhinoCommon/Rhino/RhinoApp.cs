// Stands in for RhinoCommon: the application (Rhino.RhinoApp); the command line is the console.
using Rhino.StandIn;
using Rhino.UI;

namespace Rhino;

public static class RhinoApp
{
    private static readonly object Gate = new();

    public static string Name => "Rhinoceros (stand-in)";
    public static Version Version => new(8, 0);

    public static void WriteLine() => WriteLine("");

    public static void WriteLine(string message)
    {
        lock (Gate) Console.Out.WriteLine(message);
        Host.Said(message);
    }

    public static void WriteLine(string format, params object[] args) => WriteLine(string.Format(format, args));

    public static void Write(string message)
    {
        lock (Gate) Console.Out.Write(message);
    }

    /// <summary>Runs on the host's UI thread: at once when called there (or with no host), else at the host's next pump.</summary>
    public static void InvokeOnUiThread(Delegate method, params object[] args) => Host.Invoke(method, args);

    public static event EventHandler? Idle;
    public static event EventHandler? AppSettingsChanged;
    public static event EventHandler? Closing;

    internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    internal static void RaiseAppSettingsChanged() => AppSettingsChanged?.Invoke(null, EventArgs.Empty);
    internal static void RaiseClosing() => Closing?.Invoke(null, EventArgs.Empty);

    /// <summary>True unless the stand-in program is hosting the session with its command line.</summary>
    public static bool IsRunningHeadless => !Host.Attached;

    /// <summary>Runs commands as if typed: each word ends a prompt, as a space does on Rhino's command line.</summary>
    public static bool RunScript(string script, bool echo)
    {
        // Counted while it runs, so a window the script opens (Grasshopper's) can let it go on.
        CommandLine.FromScript++;
        try { return CommandLine.RunScript(script, echo); }
        finally { CommandLine.FromScript--; }
    }

    public static ToolbarFileCollection ToolbarFiles { get; } = new();
}
