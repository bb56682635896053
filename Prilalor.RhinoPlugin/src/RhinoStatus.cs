using Prilalor.Core;
using Prilalor.Core.Jobs;
using Rhino;
using Rhino.Runtime.Notifications;
using Rhino.UI;
using System;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// Rhino's own status language for renders: the progress meter for running
/// work, and the notification bell for a finished batch or a problem.
/// </summary>
internal static class RhinoStatus
{
    private static readonly RenderActivity Activity = new();

    // The ready notice is kept so a later one updates it rather than adding
    // another line, as long as it is still on the list.
    private static Notification? _ready;
    private static (int Total, string Label)? _meter;

    private static bool _started;

    /// <summary>Subscribes once. Events may arrive from background threads, so
    /// their handling is moved to Rhino's UI thread.</summary>
    public static void Start()
    {
        // Not locked: Start is expected to be called on the UI thread, so a second call only
        // returns.
        if (_started) return;
        _started = true;

        // Each event hops to the UI thread because the progress meter and notifications are UI
        // objects.
        Services.Events.Raised += (_, e) =>
            RhinoApp.InvokeOnUiThread(() => Safely(() => On(e)));

        // Whenever panels show or hide, check whether the prilalor panel is visible.
        Panels.Show += (_, _) => RhinoApp.InvokeOnUiThread(() => Safely(PanelShownOrHidden));
    }

    private static void On(RenderEvent e)
    {
        // The active count and panel visibility are read at the moment of handling, not when the
        // event was raised.
        var notice = Activity.Apply(e, Services.Events.Active.Count, PrilalorPanels.Visible());
        ShowMeter(Activity.Meter);
        if (notice is not null) Post(notice);
    }

    /// <summary>
    /// Acknowledges a ready notice the moment the panel is visible, so the
    /// bell holds no second copy of what the panel already shows.
    /// </summary>
    private static void PanelShownOrHidden()
    {
        if (!PrilalorPanels.Visible()) return;
        Activity.PanelSeen();
        // The notice is removed from the bell as well as forgotten, so the next ready notice
        // starts a fresh entry.
        if (_ready is { } ready) NotificationCenter.Notifications.Remove(ready);
        _ready = null;
    }

    private static void ShowMeter(RenderMeter? meter)
    {
        if (meter is null)
        {
            // The bar is hidden only if it was shown, so a stop with no bar touches nothing.
            if (_meter is not null) StatusBar.HideProgressMeter();
            _meter = null;
            return;
        }
        // A new batch replaces the old bar rather than reusing a smaller one.
        if (_meter is not ({ } total, var label) || total != meter.Total || label != meter.Label)
        {
            if (_meter is not null) StatusBar.HideProgressMeter();
            StatusBar.ShowProgressMeter(0, meter.Total, meter.Label, true, false);
            _meter = (meter.Total, meter.Label);
        }
        StatusBar.UpdateProgressMeter(meter.Done, true);
    }

    private static void Post(RenderNotice notice)
    {
        // A ready notice still on the list is updated instead of adding another.
        if (!notice.Problem && _ready is { } ready
            && NotificationCenter.Notifications.Contains(ready))
        {
            ready.Title = notice.Title;
            ready.Description = notice.Description;
            // Message is set along with Description, to the same text, wherever a notice is made
            // or updated.
            ready.Message = notice.Description;
        }
        else
        {
            var added = new Notification
            {
                Title = notice.Title,
                Description = notice.Description,
                Message = notice.Description,
                SeverityLevel = notice.Problem ? Notification.Severity.Moderate : Notification.Severity.Low,
            };
            // The one action a finished batch has: open prilalor, where the image is.
            if (!notice.Problem)
            {
                added.ConfirmButtonTitle = "Show";
                added.ButtonClicked = button =>
                {
                    if (button == ButtonType.Confirm) Safely(PrilalorCommand.OpenPanel);
                };
                // Only a ready notice is kept for updating; problem notices are never remembered.
                _ready = added;
            }
            NotificationCenter.Notifications.Add(added);
        }
        // A short toast in the active view as well.
        try
        {
            RhinoDoc.ActiveDoc?.Views.ActiveView?.ShowToast(
                notice.Problem ? notice.Title : notice.Title + " · type prilalor to see it");
        }
        catch (Exception) { /* losing the toast must not lose the news itself */ }
    }

    private static void Safely(Action action)
    {
        try { action(); }
        catch (Exception ex) { RhinoApp.WriteLine("prilalor status: " + ex.Message); }
    }
}
