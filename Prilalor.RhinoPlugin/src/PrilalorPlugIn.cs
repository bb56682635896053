/*
 * Loads at Rhino startup and registers the render panel with an optional embedded icon. It then
 * starts the capture frame, status and menu services. When FirstRun.IsDue says a first run is due
 * and Rhino has a UI, it hooks Idle, where each idle tick waits for an active document and
 * consults a FirstRunTries schedule before trying to open the panel. Once the schedule says it is
 * done, the handler unhooks, shows a ready notification and stores the normalised version. Any
 * failure during load is written to the command line and returned as ErrorShowDialog.
 */
using System;
using System.Drawing;
using System.Reflection;
using Prilalor.Core;
using Rhino;
using Rhino.PlugIns;
using Rhino.Runtime.Notifications;
using Rhino.UI;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The plug-in: registers the render panel when Rhino loads it and opens that panel on first run.
/// </summary>
public sealed class PrilalorPlugIn : PlugIn
{
    public PrilalorPlugIn()
    {
        // The instance is published as soon as Rhino constructs the plug-in, before OnLoad runs.
        Instance = this;
    }

    public static PrilalorPlugIn? Instance { get; private set; }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

    private FirstRunTries? _firstRun;

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        try
        {
            // If the icon resource is absent, the panel is still registered, only without an icon.
            using var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("Prilalor.RhinoPlugin.prilalor-panel.ico");
            Panels.RegisterPanel(this, typeof(PrilalorPanel), "prilalor", icon == null ? null : new Icon(icon), PanelType.System);

            CaptureFrame.Start();
            RhinoStatus.Start();

            PrilalorMenu.Start();

            // First run, or a new version: open the panel once Rhino is idle.
            if (!RhinoApp.IsRunningHeadless && FirstRun.IsDue(Settings.GetString("firstRunVersion", ""), Services.Version))
            {
                // The schedule is started from load time, in UTC.
                _firstRun = new FirstRunTries(DateTime.UtcNow);
                RhinoApp.Idle += OnFirstRunIdle;
            }
        }
        catch (Exception ex)
        {
            errorMessage = $"prilalor could not add its panel: {ex.Message}";
            RhinoApp.WriteLine(errorMessage);
            return LoadReturnCode.ErrorShowDialog;
        }
        return LoadReturnCode.Success;
    }

    /// <summary>The first-run open: tries on idle, once there is a document, until the schedule is done.</summary>
    private void OnFirstRunIdle(object? sender, EventArgs e)
    {
        // Reading the field once means an idle tick that arrives after it was cleared simply
        // returns.
        var firstRun = _firstRun;
        var now = DateTime.UtcNow;
        if (firstRun is null) return;
        if (RhinoDoc.ActiveDoc is null)
        {
            // With no active document the tick is reported to the schedule and no open is
            // attempted.
            firstRun.NoModelYet(now);
            return;
        }
        if (!firstRun.Due(now)) return;
        bool open = false;
        try
        {
            PrilalorCommand.OpenPanel(true);
            // A try counts as opened only if Rhino reports the panel visible, not merely that the
            // command ran.
            open = Panels.IsPanelVisible(typeof(PrilalorPanel).GUID);
            if (open) PanelTabPicker.Show(RhinoDoc.ActiveDoc, "render");
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"prilalor could not open its panel: {ex.Message}");
        }
        // While Tried returns false, the handler stays hooked and tries again on a later idle
        // tick.
        if (!firstRun.Tried(now, open)) return;
        // Unhooking and clearing the schedule before the notification and save keeps this end step
        // from running twice.
        RhinoApp.Idle -= OnFirstRunIdle;
        _firstRun = null;
        // The notification after the panel.
        Ready();
        try
        {
            // This stored version is what OnLoad passes to FirstRun.IsDue on later loads.
            Settings.SetString("firstRunVersion", FirstRun.Normalize(Services.Version));
            Settings.SetBool("panelOpenedOnFirstRun", true);
            SaveSettings();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"prilalor could not save its settings: {ex.Message}");
        }
    }

    /// <summary>"prilalor is ready": a notification in the Rhino notification centre, with an "Open"
    /// action that opens the panel; the command line is the fallback.</summary>
    private static void Ready()
    {
        try
        {
            var notification = new Notification
            {
                Title = "prilalor is ready",
                Description = "Render any view from the prilalor panel.",
                Message = "Render any view from the prilalor panel, or from the prilalor menu in the menu bar. Type prilalorHelp for help.",
                SeverityLevel = Notification.Severity.Informational,
                ConfirmButtonTitle = "Open",
                ButtonClicked = button =>
                {
                    // Only the Open button opens the panel, and a failure there is written to the
                    // command line.
                    if (button != ButtonType.Confirm) return;
                    try { PrilalorCommand.OpenPanel(); }
                    catch (Exception ex) { RhinoApp.WriteLine($"prilalor could not open its panel: {ex.Message}"); }
                }
            };
            NotificationCenter.Notifications.Add(notification);
        }
        catch (Exception ex)
        {
            // If the notification centre fails, the ready message goes to the command line,
            // followed by the error.
            RhinoApp.WriteLine($"prilalor is ready. Render any view from the prilalor panel. ({ex.Message})");
        }
    }
}
