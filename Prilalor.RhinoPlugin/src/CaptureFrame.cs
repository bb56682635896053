using Prilalor.Capture;
using Prilalor.Core.Capture;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using DrawColor = System.Drawing.Color;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// The frame drawn over the viewport to show the part of the view a grab takes.
/// </summary>
internal static class CaptureFrame
{
    private const string EnabledKey = "captureFrame";
    private const string AspectKey = "captureAspect";
    private static readonly DrawColor Blue = DrawColor.FromArgb(0x1d, 0x4e, 0xd8);
    private static readonly DrawColor Dim = DrawColor.FromArgb(0x2e, 0, 0, 0);
    private static readonly DrawColor LabelBack = DrawColor.FromArgb(0xe0, 0xff, 0xff, 0xff);

    private static bool _pinned;
    private static bool _panelVisible;
    private static string? _view;
    private static readonly FrameConduit Conduit = new();
    private static bool _started;

    /// <summary>Fires when the frame's state may have changed.</summary>
    public static event EventHandler? Changed;

    /// <summary>On unless it was switched off.</summary>
    public static bool Enabled
    {
        // With no plug-in instance the frame counts as enabled, the same as the setting's default.
        get => PrilalorPlugIn.Instance?.Settings.GetBool(EnabledKey, true) ?? true;
        set
        {
            // Equal values are ignored, so no settings write or redraw happens.
            if (value == Enabled) return;
            Save(settings => settings.SetBool(EnabledKey, value));
            Update();
        }
    }

    /// <summary>The frame's aspect preset, "view" unless one was picked.</summary>
    public static string Aspect
    {
        get => FrameAspect.Normalize(PrilalorPlugIn.Instance?.Settings.GetString(AspectKey, "view"));
        set
        {
            var aspect = FrameAspect.Normalize(value);
            if (aspect == Aspect) return;
            Save(settings => settings.SetString(AspectKey, aspect));
            Update();
        }
    }

    /// <summary>The Rhino view the grab shows; null is the active view.
    /// Follows the panel's choice.</summary>
    public static string? View
    {
        get => _view;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (normalized == _view) return;
            _view = normalized;
            Update();
        }
    }

    /// <summary>Whether the frame is drawn, from the setting, the panel's visibility and the pin.</summary>
    public static bool Showing => FrameRules.Shows(Enabled, _panelVisible, _pinned);

    /// <summary>Switches the frame on or off and updates the pin.</summary>
    public static void Toggle()
    {
        var (enabled, pinned) = FrameRules.Toggle(Enabled, _panelVisible, _pinned);
        _pinned = pinned;
        Save(settings => settings.SetBool(EnabledKey, enabled));
        Update();
    }

    /// <summary>A chip names the aspect to keep, switches on, and takes the pin: a pick is a request to see it.</summary>
    public static void Pick(string aspect)
    {
        // Only the pin from Picked is used; the frame is enabled here whatever Picked returns
        // first.
        _pinned = FrameRules.Picked(_panelVisible, _pinned).Item2;
        Save(settings =>
        {
            settings.SetBool(EnabledKey, true);
            settings.SetString(AspectKey, FrameAspect.Normalize(aspect));
        });
        Update();
    }

    /// <summary>Subscribes once; panel changes are handled on Rhino's UI thread.</summary>
    public static void Start()
    {
        if (_started) return;
        _started = true;
        // The view starts from the stored request, so the frame targets the remembered view before
        // the panel changes it.
        _view = PanelSettings.LoadOrEmpty().View;
        PanelSettings.Changed += (_, request) => View = request.View;
        Panels.Show += (_, _) => SafeEvent.Idle(nameof(CaptureFrame), PanelShownOrHidden);
        // Without a chosen view the frame follows the active viewport.
        RhinoView.SetActive += (_, _) => SafeEvent.Run(nameof(CaptureFrame), () =>
        {
            // A chosen view is redrawn regardless of focus, so only a frame that follows the
            // active view needs this.
            if (Showing && _view is null) RhinoDoc.ActiveDoc?.Views.Redraw();
        });
        // A panel that is already visible at start-up raises no Show, so ask once now.
        PanelShownOrHidden();
    }

    private static void PanelShownOrHidden()
    {
        var open = PrilalorPanels.Visible();
        // Show fires for every panel, so only a real change of the prilalor panel's visibility
        // causes an update.
        if (open == _panelVisible) return;
        _panelVisible = open;
        Update();
    }

    private static void Save(Action<PersistentSettings> write)
    {
        var plugin = PrilalorPlugIn.Instance;
        if (plugin is null) return;
        write(plugin.Settings);
        plugin.SaveSettings();
    }

    private static void Update()
    {
        // The conduit is switched off when hidden, so no draw callback runs at all.
        Conduit.Enabled = Showing;
        RhinoDoc.ActiveDoc?.Views.Redraw();
        // Each listener runs guarded on its own, so one that throws does not stop the rest.
        foreach (var handler in Changed?.GetInvocationList() ?? Array.Empty<Delegate>())
            SafeEvent.Run(nameof(CaptureFrame), () => ((EventHandler)handler)(null, EventArgs.Empty));
    }

    private static RhinoViewport? Target(RhinoDoc doc)
        => (_view is null ? null : doc.Views.Find(_view, false)?.ActiveViewport) ?? doc.Views.ActiveView?.ActiveViewport;

    private static void DrawOn(DrawEventArgs e)
    {
        try
        {
            var display = e.Display;
            // The frame is left out of captures and prints, so it never appears in the image that
            // is sent.
            if (CaptureGate.Busy || display.IsInViewCapture || display.IsPrinting) return;
            var doc = RhinoDoc.ActiveDoc;
            if (doc is null) return;
            var target = Target(doc);
            // Only the target viewport draws the frame; other views are left untouched.
            if (target is null || target.Id != e.Viewport.Id) return;
            Draw(display, e.Viewport.Size, Aspect, _view ?? target.Name);
        }
        catch (Exception ex)
        {
            // A draw handler that throws keeps re-arming; stop drawing and say why once.
            Conduit.Enabled = false;
            RhinoApp.WriteLine("prilalor frame: " + ex.Message);
        }
    }

    private static void Draw(DisplayPipeline display, System.Drawing.Size size, string aspect, string viewName)
    {
        var box = FrameAspect.Box(size.Width, size.Height, aspect);
        // A box two pixels or smaller has no room for an outline and label, so nothing is drawn.
        if (box.Width <= 2 || box.Height <= 2) return;

        // The dim bands are drawn only on the sides the box does not reach, top and bottom or left
        // and right.
        if (box.Y > 0)
        {
            display.Draw2dRectangle(new System.Drawing.Rectangle(0, 0, size.Width, box.Y), DrawColor.Transparent, 0, Dim);
            display.Draw2dRectangle(new System.Drawing.Rectangle(0, box.Y + box.Height, size.Width, size.Height - box.Y - box.Height), DrawColor.Transparent, 0, Dim);
        }
        if (box.X > 0)
        {
            display.Draw2dRectangle(new System.Drawing.Rectangle(0, 0, box.X, size.Height), DrawColor.Transparent, 0, Dim);
            display.Draw2dRectangle(new System.Drawing.Rectangle(box.X + box.Width, 0, size.Width - box.X - box.Width, size.Height), DrawColor.Transparent, 0, Dim);
        }

        // DpiScale is floored at 1, so the line and text never shrink below their size in pixels.
        var pixels = Math.Max(1, display.DpiScale);
        const float outline = 1.5f;
        // Half the stroke is moved inside, so the outline lies within the box; at scale 2 the
        // 3-pixel line is inset 1.5.
        var inset = outline * pixels / 2;
        var left = box.X + inset;
        var top = box.Y + inset;
        var right = box.X + box.Width - inset;
        var bottom = box.Y + box.Height - inset;
        display.Draw2dLine(new System.Drawing.PointF(left, top), new System.Drawing.PointF(right, top), Blue, outline * pixels);
        display.Draw2dLine(new System.Drawing.PointF(right, top), new System.Drawing.PointF(right, bottom), Blue, outline * pixels);
        display.Draw2dLine(new System.Drawing.PointF(right, bottom), new System.Drawing.PointF(left, bottom), Blue, outline * pixels);
        display.Draw2dLine(new System.Drawing.PointF(left, bottom), new System.Drawing.PointF(left, top), Blue, outline * pixels);

        // The proportions in words, because nothing else on screen says which
        // aspect the grab will have.
        var textHeight = (int)Math.Round(11f * pixels);
        var margin = (int)Math.Round(8f * pixels);
        var label = FrameAspect.FrameLabel(aspect, viewName);
        // The text point is its baseline, so the text height is added to put the label below the
        // top margin.
        var point = new Point2d(box.X + margin + outline * pixels, box.Y + margin + outline * pixels + textHeight);
        var measured = display.Measure2dText(label, point, false, 0, textHeight, "Arial");
        // The measured text box is widened by 5 and 3 pixels at scale 1, so the white back reaches
        // beyond the letters.
        measured.Inflate(
            (int)Math.Round(5f * pixels),
            (int)Math.Round(3f * pixels));
        display.Draw2dRectangle(measured, DrawColor.Transparent, 0, LabelBack);
        display.Draw2dText(label, Blue, point, false, textHeight, "Arial");
    }

    private sealed class FrameConduit : DisplayConduit
    {
        protected override void DrawForeground(DrawEventArgs e) => DrawOn(e);
    }
}
