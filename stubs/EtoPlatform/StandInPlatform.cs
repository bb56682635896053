// Stands in for the Eto platform that Rhino supplies to plug-ins: a plain one with no native windows.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto.Forms;

namespace Eto.StandIn;

/// <summary>
/// An Eto platform whose controls keep their properties and raise their events only when
/// told to (by the <see cref="Inspector"/>). Every handler interface in Eto is registered.
/// </summary>
public sealed class StandInPlatform : Platform
{
    public StandInPlatform()
    {
        foreach (var type in typeof(Platform).Assembly.GetTypes())
            if (type.IsInterface && type.IsNestedPublic && type.DeclaringType!.IsPublic && type.Name.EndsWith("Handler"))
                typeof(StandInPlatform).GetMethod(nameof(Register), BindingFlags.NonPublic | BindingFlags.Instance)!.MakeGenericMethod(type).Invoke(this, null);
    }

    // Eto asks for some makers as Func<T> of the handler type, so each is registered typed.
    void Register<T>() where T : class => Add<T>(() => (T)Handler.Create(typeof(T)));

    /// <summary>
    /// Raises PreLoad, Load and LoadComplete through a control and all it holds, as a platform
    /// does when a window is shown; a host showing a panel outside a window calls this.
    /// </summary>
    public static void Load(Control control)
    {
        // Eto's Window.Show has loaded the window already; LoadComplete is raised once whatever the case.
        var steps = control.Loaded ? ["TriggerLoadComplete"] : new[] { "TriggerPreLoad", "TriggerLoad", "TriggerLoadComplete" };
        foreach (var step in steps)
            typeof(Control).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);
    }

    /// <summary>Raises UnLoad through a control and all it holds, as when its window closes.</summary>
    public static void Unload(Control control)
    {
        if (control.Loaded) typeof(Control).GetMethod("TriggerUnLoad", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);
    }

    public override string ID => "StandIn";

    public override bool IsDesktop => true;

    /// <summary>Windows shown, dialogs and file dialogs waiting, context menus open: the last is on top.</summary>
    public static readonly List<Widget> Open = new();

    /// <summary>Raised when a window, dialog, file dialog or context menu opens (dialogs: before they wait).</summary>
    public static event Action<Widget>? Shown;

    internal static void Opened(Widget widget)
    {
        Open.Remove(widget);
        Open.Add(widget);
        Shown?.Invoke(widget);
    }

    /// <summary>
    /// Makes this the platform and the calling thread the UI thread, and attaches an
    /// Application (so <c>Application.Instance</c> is set). Call at start, on the thread
    /// that will pump: <c>var app = StandInPlatform.Start();</c> then <c>app.Run()</c> or <see cref="Pump"/>.
    /// Called again (a test on another thread), it keeps the platform and makes that thread the UI thread.
    /// </summary>
    public static Application Start()
    {
        Loop.UiThread = Thread.CurrentThread;
        SynchronizationContext.SetSynchronizationContext(new Loop.Context());
        if (Platform.Instance is StandInPlatform && Application.Instance is { } running) return running;
        var platform = new StandInPlatform();
        Platform.Initialize(platform);
        var app = new Application(platform);
        app.Attach();
        return app;
    }

    /// <summary>Runs the queued UI work (Invoke/AsyncInvoke, awaits, timer ticks); waits up to <paramref name="wait"/> for some.</summary>
    public static bool Pump(TimeSpan wait = default) => Loop.Pump(wait);

    /// <summary>Pumps until <paramref name="done"/> says so (a modal dialog waits like this).</summary>
    public static void PumpUntil(Func<bool> done) => Loop.RunUntil(done);

    /// <summary>Pumps for a while, so awaits and timers run (a typed "wait").</summary>
    public static void PumpFor(TimeSpan time)
    {
        var end = DateTime.UtcNow + time;
        Loop.RunUntil(() => DateTime.UtcNow >= end);
    }

    /// <summary>
    /// Runs typed lines on the UI thread, one after another, pumping in between, until the input
    /// ends. The next line is read when the last one is done, or when it opened a modal dialog or
    /// file dialog: a line typed then runs inside that dialog, as a person's click would.
    /// </summary>
    public static void RunLines(TextReader input, Action<string> run)
    {
        bool ended = false;
        var reader = new Thread(() =>
        {
            string? line;
            while ((line = input.ReadLine()) != null)
            {
                var turn = Loop.NextTurn();
                var typed = line;
                Loop.Post(() => { try { run(typed); } finally { Loop.TurnDone(turn); } });
                turn.Wait();
            }
            Loop.Post(() => ended = true);
        }) { IsBackground = true };
        reader.Start();
        Loop.RunUntil(() => ended);
    }
}

/// <summary>The UI thread's queue: what Application.Invoke/AsyncInvoke, awaits and timers post.</summary>
static class Loop
{
    static readonly BlockingCollection<Action> Queue = new();
    public static Thread? UiThread;
    public static bool Quitting;

    // The typed line running now; a modal dialog ends its turn early so the next line can answer it.
    static ManualResetEventSlim? _turn;

    public static ManualResetEventSlim NextTurn() => _turn = new ManualResetEventSlim();

    public static void TurnDone(ManualResetEventSlim? turn) => turn?.Set();

    /// <summary>A modal dialog now waits for the person: the line that opened it has had its turn.</summary>
    public static void WaitsForUser() => TurnDone(_turn);

    public static bool OnUi => UiThread == null || Thread.CurrentThread == UiThread;

    public static void Post(Action action) => Queue.Add(action);

    public static void Invoke(Action action)
    {
        if (OnUi) { action(); return; }
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
        done.Wait();
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Runs what is queued now (work queued meanwhile waits for the next pump); waits up to <paramref name="wait"/> for something.</summary>
    public static bool Pump(TimeSpan wait)
    {
        if (!Queue.TryTake(out var action, wait)) return false;
        for (int more = Queue.Count; ; more--)
        {
            Run(action);
            if (more == 0 || !Queue.TryTake(out action)) return true;
        }
    }

    public static void RunUntil(Func<bool> done)
    {
        while (!done() && !Quitting) Pump(TimeSpan.FromMilliseconds(50));
    }

    static void Run(Action action)
    {
        try { action(); }
        catch (Exception e)
        {
            // As a real platform does, an escaped exception is reported rather than ending the loop.
            var app = Application.Instance;
            var args = new Eto.UnhandledExceptionEventArgs(e, false);
            if (app != null) ((Application.ICallback)((ICallbackSource)app).Callback).OnUnhandledException(app, args);
            Console.Error.WriteLine("Eto stand-in: unhandled exception on the UI thread: " + e);
        }
    }

    /// <summary>Sends await continuations back to the UI queue, as a real Eto platform does.</summary>
    public sealed class Context : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => Loop.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => Loop.Invoke(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }
}
