using Eto.Forms;
using Prilalor.Core;
using Prilalor.Core.Capture;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System;
using System.Runtime.InteropServices;

namespace Prilalor.RhinoPlugin;

#pragma warning disable CS0618
/// <summary>
/// The prilalor command. Typing prilalor in Rhino opens the plugin's panel as a tab
/// beside Layers.
/// </summary>
[Guid("02b39e00-c1d8-468f-8247-eda0c18c3acb")]
public sealed class PrilalorCommand : Rhino.Commands.Command
{
    /// <summary>
    /// A panel window no larger than this on both sides counts as squeezed.
    /// </summary>
    private const int SqueezedSide = 260;

    public override string EnglishName => "prilalor";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        OpenPanel();
        RhinoApp.WriteLine("prilalor: the prilalor panel is open. prilalorRender renders the active view; the prilalor menu has the rest; prilalorHelp opens help.");
        return Result.Success;
    }

    /// <summary>
    /// Opens the plugin's panel as a tab beside Layers and shows it there.
    /// </summary>
    internal static void OpenPanel() => OpenPanel(false);

    /// <summary>
    /// The same open; on a first run any floating panel window is docked too.
    /// After opening, the panel is checked a few times a second for a while,
    /// and docked into the Layers bar (or the Properties bar) when Rhino put it
    /// in a window that covers Rhino or is squeezed.
    /// </summary>
    internal static void OpenPanel(bool firstRun)
    {
        var id = typeof(PrilalorPanel).GUID;
        // Placing it beside Layers only when hidden keeps a panel the user moved where it is.
        if (!Panels.IsPanelVisible(id)) Panels.OpenPanelAsSibling(id, PanelIds.Layers);
        Panels.OpenPanel(id);
        // Ten retries 0.3 s apart: about three seconds of checking after the open.
        DockSoon(id, firstRun, 10);
    }

    private static void DockSoon(Guid id, bool dockAnyFloating, int tries)
    {
        // Stops once the check settles (returns true) or the tries run out.
        if (DockIfCovering(id, dockAnyFloating) || tries <= 0) return;

        var timer = new UITimer { Interval = 0.3 };
        timer.Elapsed += (_, _) =>
        {
            // Each timer fires once and is disposed; the next try makes a fresh timer.
            timer.Stop();
            timer.Dispose();
            DockSoon(id, dockAnyFloating, tries - 1);
        };
        timer.Start();
    }

    /// <summary>
    /// Docks this plugin's panel when Rhino delivered it in a window of its own
    /// that covers Rhino's window or is squeezed, or in any floating window when
    /// `dockAnyFloating` is set. Returns false only while the panel has no
    /// window yet, so the check is tried again.
    /// </summary>
    private static bool DockIfCovering(Guid id, bool dockAnyFloating)
    {
        try
        {
            // A panel closed meanwhile needs no docking, so the retries end.
            if (!Panels.IsPanelVisible(id)) return true;

            var doc = RhinoDoc.ActiveDoc;
            var panel = PrilalorPanels.For(doc)?.ParentWindow;
            // No window yet: false makes DockSoon try again.
            if (panel is null) return false;

            var rhino = RhinoEtoApp.MainWindow ?? (doc is null ? null : RhinoEtoApp.MainWindowForDocument(doc));
            if (rhino is not null && ReferenceEquals(panel, rhino))
                return true;

            // Floating is recognised from the window type's name containing "Floating".
            bool floating = panel.GetType().Name.IndexOf("Floating", StringComparison.Ordinal) >= 0;
            // Without Rhino's window nothing can be measured, so a non-floating panel is left as
            // it is.
            if (!floating && rhino is null) return true;

            bool covering = rhino is not null
                && (panel.Width >= rhino.Width * 0.6 || panel.Height >= rhino.Height * 0.8);

            bool squeezed = panel.Width <= SqueezedSide && panel.Height <= SqueezedSide;
            if (!covering && !squeezed && !dockAnyFloating) return true;

            var bar = Panels.PanelDockBar(PanelIds.Layers);
            if (bar == Guid.Empty) bar = Panels.PanelDockBar(PanelIds.ObjectProperties);
            // No Layers or Properties bar to dock into: give up rather than close the panel.
            if (bar == Guid.Empty) return true;
            // Closed then reopened in the bar; the reverse order would leave it in the old window.
            Panels.ClosePanel(id);
            Panels.OpenPanel(bar, id, true);
            return true;
        }
        catch (Exception)
        {
            // Any failure ends the retries instead of repeating it.
            return true;
        }
    }

}
#pragma warning restore CS0618

/// <summary>
/// The plugin's menu: keeps the frame item's tick showing whether the frame is
/// shown.
/// </summary>
internal static class PrilalorMenu
{
    private static bool _started;

    public static void Start()
    {
        // Guards against registering the menu callback twice.
        if (_started) return;
        _started = true;
        try
        {
            RuiUpdateUi.RegisterMenuItem(
                RhinoToolbar.FileId,
                RhinoToolbar.MenuId,
                RhinoToolbar.FrameMenuItemId,
                TickFrame);
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine("prilalor menu: " + e.Message);
        }
    }

    private static void TickFrame(object? sender, RuiUpdateUi cmdui)
    {
        try
        {
            // Called by Rhino to refresh the menu; errors are swallowed so a menu refresh cannot
            // throw.
            cmdui.Checked = CaptureFrame.Showing;
        }
        catch (Exception)
        {
        }
    }
}

internal static class PrilalorPanels
{
    public static Guid Id => typeof(PrilalorPanel).GUID;

    /// <summary>
    /// A null doc falls back to the active document.
    /// </summary>
    internal static PrilalorPanel? For(RhinoDoc? doc) => PrilalorPanel.Find(doc ?? RhinoDoc.ActiveDoc);

    public static bool Visible()
    {
        try
        {
            return Panels.IsPanelVisible(Id);
        }
        catch (Exception)
        {
            // If Rhino cannot say, the panel counts as not visible.
            return false;
        }
    }
}
