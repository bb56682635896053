// Stands in for RhinoCommon: dockable panels (Rhino.UI.Panels). A panel opened for a document gets its control made
// through the host's CreatePanel hook, which needs an Eto platform. Its control sits in its dock bar: the bar Layers is
// in is docked in Rhino's main window; any other bar floats in a window of its own.
using Rhino.PlugIns;
using Rhino.StandIn;

namespace Rhino.UI;

public enum PanelType
{
    PerDoc = 0,
    System = 1,
}

public enum ShowPanelReason
{
    Show = 0,
    Hide = 1,
    ShowOnDeactivate = 2,
    HideOnDeactivate = 3,
}

public interface IPanel
{
    void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
    void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
    void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
}

public class ShowPanelEventArgs : EventArgs
{
    internal ShowPanelEventArgs(Guid panelId, uint documentSerialNumber, bool show)
    {
        PanelId = panelId;
        DocumentSerialNumber = documentSerialNumber;
        Show = show;
    }

    public Guid PanelId { get; }
    public uint DocumentSerialNumber { get; }
    public bool Show { get; }
}

public static class PanelIds
{
    public static Guid Layers => new("3610bf83-047d-4f7f-93fd-163ea305b493");
    public static Guid ObjectProperties => new("34ffb674-c504-49d9-9fcd-99cc811dcd0d");
}

public static class Panels
{
    private sealed class Entry
    {
        public Type? Type;
        public string Caption = "";
        public Guid DockBar;
        public bool Visible;
        public readonly Dictionary<uint, object?> Controls = [];
    }

    private static readonly Guid RightBar = new("b6f7c6bf-6bd6-4b2c-8a2a-1f0d0e9b2a11");
    private static readonly Dictionary<Guid, Entry> Entries = new()
    {
        [PanelIds.Layers] = new Entry { Caption = "Layers", DockBar = RightBar, Visible = true },
        [PanelIds.ObjectProperties] = new Entry { Caption = "Properties", DockBar = RightBar, Visible = true },
    };

    public enum FloatPanelMode
    {
        Show = 0,
        Hide = 1,
        Toggle = 2,
    }

    /// <summary>A floating dock bar's window (Rhino names its floating containers so too).</summary>
    private sealed class FloatingPanelWindow : Eto.Forms.Form;

    private static Eto.Forms.Panel? _dockedBar;
    private static readonly Dictionary<Guid, FloatingPanelWindow> FloatingBars = [];

    public static event EventHandler<ShowPanelEventArgs>? Show;

    public static void RegisterPanel(PlugIn plugIn, Type type, string caption, System.Drawing.Icon? icon, PanelType panelType)
        => Entries[type.GUID] = new Entry { Type = type, Caption = caption };

    public static bool IsPanelVisible(Guid panelId) => Entries.TryGetValue(panelId, out var e) && e.Visible;

    public static IEnumerable<Guid> GetOpenPanelIds() => Entries.Where(e => e.Value.Visible).Select(e => e.Key).ToArray();

    public static string? Caption(Guid panelId) => Entries.TryGetValue(panelId, out var e) ? e.Caption : null;

    public static void OpenPanel(Guid panelId) => OpenPanel(panelId, true);

    /// <summary>Shows the panel for the active document, making its control the first time.</summary>
    public static void OpenPanel(Guid panelId, bool makeSelectedPanel)
    {
        if (!Entries.TryGetValue(panelId, out var entry) || entry.Visible) return;
        if (entry.DockBar == Guid.Empty) entry.DockBar = Guid.NewGuid();
        entry.Visible = true;
        var serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
        var control = Control(entry, serial);
        Place(entry, control);
        if (control is IPanel panel) panel.PanelShown(serial, ShowPanelReason.Show);
        Show?.Invoke(null, new ShowPanelEventArgs(panelId, serial, true));
    }

    public static bool OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel)
    {
        if (!Entries.TryGetValue(panelId, out var entry)) return false;
        entry.DockBar = dockBarId;
        OpenPanel(panelId, makeSelectedPanel);
        return true;
    }

    public static void OpenPanelAsSibling(Guid panelId, Guid siblingPanelId)
    {
        if (!Entries.TryGetValue(panelId, out var entry)) return;
        if (Entries.TryGetValue(siblingPanelId, out var sibling)) entry.DockBar = sibling.DockBar;
        OpenPanel(panelId, true);
    }

    public static void ClosePanel(Guid panelId)
    {
        if (!Entries.TryGetValue(panelId, out var entry) || !entry.Visible) return;
        entry.Visible = false;
        var serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
        foreach (var control in entry.Controls.Values)
            if (control is IPanel panel)
            {
                panel.PanelHidden(serial, ShowPanelReason.Hide);
                panel.PanelClosing(serial, false);
            }
        Show?.Invoke(null, new ShowPanelEventArgs(panelId, serial, false));
    }

    /// <summary>Shows or hides the panel in a floating dock bar of its own (Show moves a docked one out).</summary>
    public static bool FloatPanel(Guid panelTypeId, FloatPanelMode mode)
    {
        if (!Entries.TryGetValue(panelTypeId, out var entry)) return false;
        var floating = entry.Visible && entry.DockBar != RightBar;
        if (mode == FloatPanelMode.Hide || (mode == FloatPanelMode.Toggle && floating))
        {
            if (!floating) return false;
            ClosePanel(panelTypeId);
            return true;
        }
        if (floating) return false;
        ClosePanel(panelTypeId);
        entry.DockBar = Guid.NewGuid();
        OpenPanel(panelTypeId, true);
        return true;
    }

    /// <summary>Puts a panel's control in its bar: the docked bar in the main window, or a floating bar's window.</summary>
    private static void Place(Entry entry, object? made)
    {
        if (made is not Eto.Forms.Control control) return;
        Eto.Forms.Panel bar;
        if (entry.DockBar == RightBar)
        {
            // A docked bar is as wide as Rhino's side bar and as tall as its window.
            bar = _dockedBar ??= new Eto.Forms.Panel { Size = new Eto.Drawing.Size(360, 900) };
            if (Host.MainWindow?.Invoke() is { Content: null } main) main.Content = bar;
        }
        else if (!FloatingBars.TryGetValue(entry.DockBar, out var window))
            bar = FloatingBars[entry.DockBar] = new FloatingPanelWindow { Title = entry.Caption, Size = new Eto.Drawing.Size(360, 600) };
        else bar = window;
        if (ReferenceEquals(control.Parent, bar)) return;
        control.Parent?.Remove(control);
        bar.Content = control;
    }

    /// <summary>The dock bar a panel is in (or the id itself when it names a dock bar).</summary>
    public static Guid PanelDockBar(Guid panelOrDockBarId)
        => Entries.TryGetValue(panelOrDockBarId, out var e) ? e.DockBar
            : Entries.Values.Any(x => x.DockBar == panelOrDockBarId) ? panelOrDockBarId : Guid.Empty;

    public static T? GetPanel<T>(RhinoDoc rhinoDoc) where T : class
        => rhinoDoc is null ? null : GetPanel<T>(rhinoDoc.RuntimeSerialNumber);

    public static T? GetPanel<T>(uint documentSerialNumber) where T : class
        => Entries.TryGetValue(typeof(T).GUID, out var e) && e.Controls.TryGetValue(documentSerialNumber, out var c) ? c as T : null;

    public static object? GetPanel(Guid panelId, RhinoDoc rhinoDoc)
        => Entries.TryGetValue(panelId, out var e) && e.Controls.TryGetValue(rhinoDoc.RuntimeSerialNumber, out var c) ? c : null;

    private static object? Control(Entry entry, uint serial)
    {
        if (entry.Type is null) return null;
        if (entry.Controls.TryGetValue(serial, out var made)) return made;
        try
        {
            made = Host.CreatePanel(entry.Type, serial);
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine($"The {entry.Caption} panel could not be made here: {(e as System.Reflection.TargetInvocationException)?.InnerException?.Message ?? e.Message}");
            made = null;
        }
        entry.Controls[serial] = made;
        return made;
    }
}
