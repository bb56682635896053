// Stands in for the part of Rhino that RhinoCommon talks to: the UI thread, the settings folder, and the hooks the
// stand-in program (and its Eto platform) fill in. Namespace Rhino.StandIn is the stand-in's own; no RhinoCommon
// caller names it.
using System.Collections.Concurrent;

namespace Rhino.StandIn;

public static class Host
{
    private static readonly ConcurrentQueue<Action> Posted = new();
    private static int _uiThread = -1;

    /// <summary>True once the stand-in program hosts the session.</summary>
    public static bool Attached { get; private set; }

    /// <summary>Where plug-in settings files are kept; null keeps them in memory only.</summary>
    public static string? SettingsFolder { get; set; }

    /// <summary>
    /// Hands work to the UI thread when a UI toolkit owns it (an Eto platform sets this); when null, posted work waits
    /// for <see cref="Pump"/>.
    /// </summary>
    public static Action<Action>? Post { get; set; }

    /// <summary>Runs a UI toolkit's queued work (an Eto platform sets this); called whenever the host pumps.</summary>
    public static Action? PumpUi { get; set; }

    /// <summary>Makes a panel's control for a document; the default calls the panel type's (uint) constructor.</summary>
    public static Func<Type, uint, object?> CreatePanel { get; set; } = (type, serial) => Activator.CreateInstance(type, serial);

    /// <summary>Rhino's main window, when a UI toolkit gives one.</summary>
    public static Func<Eto.Forms.Window?>? MainWindow { get; set; }

    /// <summary>Every line written to the command line, for whoever listens (tests, transcripts).</summary>
    public static event Action<string>? Output;

    internal static void Said(string line) => Output?.Invoke(line);

    /// <summary>Takes the calling thread as Rhino's UI thread and reads typed input from the console.</summary>
    public static void Attach(string? settingsFolder)
    {
        _uiThread = Environment.CurrentManagedThreadId;
        SettingsFolder = settingsFolder;
        Attached = true;
        TypedInput.UseConsole = true;
    }

    public static bool OnUiThread => _uiThread < 0 || Environment.CurrentManagedThreadId == _uiThread;

    internal static void Invoke(Delegate method, object[] args)
    {
        void Run()
        {
            try
            {
                method.DynamicInvoke(args);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                RhinoApp.WriteLine("Error in UI thread call: " + (e.InnerException ?? e).Message);
            }
        }

        if (OnUiThread) Run();
        else if (Post is { } post) post(Run);
        else Posted.Enqueue(Run);
    }

    /// <summary>Runs the work posted to the UI thread, then raises Idle, as Rhino does between messages.</summary>
    public static void Pump()
    {
        while (Posted.TryDequeue(out var action)) action();
        PumpUi?.Invoke();
        RhinoApp.RaiseIdle();
    }

    /// <summary>Raises the application settings and theme events, as a change of Rhino's options does.</summary>
    public static void SettingsChanged()
    {
        RhinoApp.RaiseAppSettingsChanged();
        UI.ThemeSettings.RaiseThemeChanged();
    }

    /// <summary>Closes the session: plug-ins shut down and Closing is raised.</summary>
    public static void Close()
    {
        RhinoApp.RaiseClosing();
        foreach (var plugIn in PlugInLoader.Loaded) plugIn.Shutdown();
    }
}
