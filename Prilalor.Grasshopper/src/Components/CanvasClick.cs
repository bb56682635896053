using Grasshopper.Kernel;
using Prilalor.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Prilalor.Core.Display;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// What a click on a canvas button does, and the account state the buttons read.
/// </summary>
internal static class CanvasClick
{
    /// <summary>How long a read of the stored login is reused.</summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromSeconds(2);
    private static bool _signedIn;
    private static DateTime _readAt = DateTime.MinValue;

    /// <summary>
    /// A session change clears the read time so the next SignedIn read goes to the store.
    /// </summary>
    static CanvasClick() =>
        Services.SessionChanged += (_, _) => _readAt = DateTime.MinValue;

    /// <summary>
    /// Whether a login is stored, read from the store at most once per <see cref="Fresh"/> and again
    /// after the session changes, rather than on every frame the canvas paints.
    /// </summary>
    public static bool SignedIn
    {
        get
        {
            var now = DateTime.UtcNow;
            // With two seconds as the window, painting many frames a second reads the store about
            // once every two seconds.
            if (now - _readAt > Fresh) { _signedIn = Services.Store.Load().SignedIn; _readAt = now; }
            return _signedIn;
        }
    }

    /// <summary>
    /// Opens sign-in rather than running when <paramref name="needsAccount"/> is set and no login is
    /// stored; otherwise clicks <paramref name="trigger"/>. Either way the component solves again.
    /// </summary>
    public static void Press(GH_Component owner, RunTrigger trigger, bool needsAccount = false)
    {
        // The click reads the store directly rather than SignedIn, so it does not act on a stale
        // cached answer.
        if (needsAccount && !Services.Store.Load().SignedIn) CanvasSignIn.Start();
        else trigger.Click();
        owner.ExpireSolution(true);
    }

    /// <summary>A widget with one command and nothing to wire.</summary>
    public static IReadOnlyList<CanvasAction> One(bool busy, string busyLabel, string label) =>
        [CanvasAction.Busy(busy, busyLabel, label)];

    /// <summary>
    /// The run action when signed in; otherwise a sign-in action, disabled while sign-in is running.
    /// </summary>
    public static IReadOnlyList<CanvasAction> Account(string verb, bool busy, string busyLabel, string label) =>
        [SignedIn ? CanvasAction.Busy(busy, busyLabel, label)
            : CanvasSignIn.Busy ? CanvasAction.Disabled("Signing in…")
            : CanvasAction.Secondary("Sign in to " + verb)];

    /// <summary>
    /// <paramref name="actions"/>, with the primary ones disabled while one of the named inputs holds
    /// no data.
    /// </summary>
    public static IReadOnlyList<CanvasAction> Needs(
        IReadOnlyList<CanvasAction> actions, GH_Component owner, params string[] inputs)
    {
        foreach (string name in inputs)
        {
            bool empty = true;
            foreach (var input in owner.Params.Input)
                if (input.Name == name) empty = input.VolatileDataCount == 0;
            if (empty)
            {
                var dimmed = new List<CanvasAction>(actions.Count);
                foreach (var a in actions)
                    dimmed.Add(a.Style == ActionStyle.Primary ? CanvasAction.Disabled(a.Label) : a);
                return dimmed;
            }
        }
        return actions;
    }
}

/// <summary>
/// Sign-in started from a canvas click, one at a time, telling listeners when it is over.
/// </summary>
internal static class CanvasSignIn
{
    private static int _running;

    public static event EventHandler? Finished;

    /// <summary>True while a click has started sign-in and it has not finished yet.</summary>
    public static bool Busy => Volatile.Read(ref _running) != 0;

    /// <summary>Starts sign-in, at most one at a time.</summary>
    public static void Start()
    {
        // Exchange sets the flag and tells whether it was already set, so two quick clicks start
        // only one sign-in.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { await Core.Services.Auth.SignInAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception e) when (e is not OutOfMemoryException) { /* a canvas click has nowhere to send the error */ }
            finally
            {
                // The flag is cleared before listeners are told, so they see Busy as false.
                Volatile.Write(ref _running, 0);
                // Listeners are told on the UI thread.
                Rhino.RhinoApp.InvokeOnUiThread(() =>
                {
                    // Session listeners, including the cached SignedIn, are told whether sign-in
                    // worked or failed.
                    Services.NotifySessionChanged();
                    Finished?.Invoke(null, EventArgs.Empty);
                });
            }
        });
    }
}
