using Prilalor.Core;
using Rhino;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The panel's last render request, kept in the plug-in's settings.
/// </summary>
internal static class PanelSettings
{
    public static event EventHandler<PanelRenderRequest> Changed;
    public const string RequestKey = "panelRenderRequest";

    /// <summary>The last finished request, or null if there has never been one.</summary>
    public static PanelRenderRequest? Load()
    {
        try
        {
            var settings = PrilalorPlugIn.Instance?.Settings;
            // A missing setting reads as the empty string and is left to PanelRequestJson.Read to
            // parse.
            return settings is null ? null : PanelRequestJson.Read(settings.GetString(RequestKey, ""));
        }
        catch (Exception ex)
        {
            // A setting written by an earlier version may not match this record's shape.
            // The panel still opens; it has nowhere to remember the previous answer.
            RhinoApp.WriteLine("prilalor could not read the panel's last render: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Callers that need a value get the first-run request when nothing could be loaded.
    /// </summary>
    public static PanelRenderRequest LoadOrEmpty() => Load() ?? PanelRenderRequest.FirstRun;

    public static void Save(PanelRenderRequest request)
    {
        var plugin = PrilalorPlugIn.Instance;
        if (plugin is null) return;
        try
        {
            // The normalized request is both stored and sent to listeners, so everyone sees the
            // same value.
            var clean = request.Normalized();
            plugin.Settings.SetString(RequestKey, PanelRequestJson.Write(clean));
            plugin.SaveSettings();
            // Changed fires only after the setting is saved; a failed save raises no event.
            Changed?.Invoke(null, clean);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("prilalor could not remember the panel's render: " + ex.Message);
        }
    }
}

/// <summary>
/// Switches the prilalor panel to one of its tabs.
/// </summary>
internal static class PanelTabPicker
{
    public const string Render = "render";
    public const string Result = "result";
    public const string History = "history";

    /// <summary>
    /// Selects one of the tabs on the panel of the document. When that panel is
    /// not there yet, the tab is picked once the UI loop has run.
    /// </summary>
    public static void Show(RhinoDoc? doc, string tab)
    {
        var panel = PrilalorPanels.For(doc);
        if (panel is not null)
        {
            Pick(panel, tab);
            return;
        }
        // The document is found again by serial number when the posted action runs.
        var serial = doc?.RuntimeSerialNumber ?? 0u;
        SafeEvent.Post(nameof(PanelTabPicker), () =>
        {
            // The panel is looked up again because it may only exist once the UI loop has run.
            var opened = PrilalorPanels.For(serial == 0u ? null : RhinoDoc.FromRuntimeSerialNumber(serial));
            if (opened is not null) Pick(opened, tab);
        });
    }

    private static void Pick(PrilalorPanel panel, string tab)
    {
        try { panel.ShowTab(tab); }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("prilalor could not show the " + tab + " tab: " + ex.Message);
        }
    }
}
