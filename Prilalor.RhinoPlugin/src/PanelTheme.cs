using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using Prilalor.Core;
using Rhino;
using Rhino.ApplicationSettings;
using Rhino.Runtime;
using Rhino.UI;
using RhinoApp = Rhino.RhinoApp;

namespace Prilalor.RhinoPlugin;

// The palette the docked panel is painted in.
//
// PanelStyle reads PanelPalette rather than owning literals; this class supplies it.
internal static class PanelTheme {
  /// <summary>
  /// Null until first read; Palette fills it lazily and Refresh replaces it only when the reading
  /// differs.
  /// </summary>
  private static PanelPalette? _palette;
  private static bool _watching;

  public static PanelPalette Palette => _palette ??= Read();

  public static event EventHandler<PanelPalette>? Changed;

  // WPF and WinForms paint these controls from the operating system's theme,
  // ignoring the colours they are given; other platforms follow these colours
  // and need none of this.
  public static bool NativeIgnoresTheme =>
    Eto.Platform.Instance.IsWpf || Eto.Platform.Instance.IsWinForms;

  /// <summary>
  /// Only the first call subscribes, so repeated calls never add duplicate handlers.
  /// </summary>
  public static void Watch() {
    if (_watching) {
      return;
    }

    _watching = true;
    SafeEvent.Run("PanelTheme", WatchTheme);
    // Rhino's own settings change the colours too, so they are watched as well.
    SafeEvent.Run("PanelTheme", () => RhinoApp.AppSettingsChanged += OnRhinoChanged);
  }

  public static void Refresh() {
    // Reading Palette first ensures a palette exists, so the very first Refresh compares against a
    // real reading instead of null.
    var old = Palette;
    var now = Read();
    if (now == old) {
      return;
    }

    _palette = now;
    // Handlers receive the previous palette, which Restyle needs to map old colours to new ones.
    SafeEvent.Raise(typeof(PanelTheme), Changed, old);
  }

  public static T Native<T>(T control) where T : Control {
    if (!NativeIgnoresTheme) {
      return control;
    }

    SafeEvent.Run("PanelTheme", () => {
      switch (control) {
        case CheckBox check:
          check.TextColor = PanelStyle.Ink;
          break;
        case TextArea area:
          area.BackgroundColor = PanelStyle.Field;
          break;
        case TextBox box:
          box.BackgroundColor = PanelStyle.Field;
          box.TextColor = PanelStyle.Ink;
          break;
      }
    });
    return control;
  }

  // Called with the palette the previous colours came from.
  public static void Restyle(Control? root, PanelPalette old) {
    if (root is null) {
      return;
    }

    // Keys are packed ARGB values of the old palette, so only colours still exactly at an old
    // palette value are replaced; colours set some other way are left alone.
    var map = new Dictionary<int, Color> {
      [Argb(old.Text)] = PanelStyle.Ink,
      [Argb(old.Muted)] = PanelStyle.Quiet,
      [Argb(old.Disabled)] = PanelStyle.DisabledInk,
      [Argb(old.AccentText)] = PanelStyle.AccentText,
      [Argb(old.Fault)] = PanelStyle.Fault,
      [Argb(old.Background)] = PanelStyle.Surface,
    };
    // Only the root and its direct children are visited, not deeper descendants.
    var controls = new List<Control> { root };
    if (root is Container container) {
      controls.AddRange(container.Children);
    }

    foreach (var control in controls) {
      // Each control is restyled on its own guard, so one failing control does not stop the rest.
      SafeEvent.Run("PanelTheme", () => One(control, map));
    }
  }

  private static void One(Control control, Dictionary<int, Color> map) {
    // Only opaque container backgrounds are remapped; translucent fills are left as they are.
    if (control is Container && control.BackgroundColor.A > 0.99f
      && map.TryGetValue(control.BackgroundColor.ToArgb(), out var floor)) {
      control.BackgroundColor = floor;
    }

    switch (control) {
      // A Drawable paints its mark, caret and fold themselves.
      case Drawable drawable:
        drawable.Invalidate();
        break;
      case Label label when map.TryGetValue(label.TextColor.ToArgb(), out var ink):
        label.TextColor = ink;
        break;
      case TextArea area when map.TryGetValue(area.TextColor.ToArgb(), out var entered):
        area.TextColor = entered;
        Native(area);
        break;
      // Reached when a text control's ink was not in the map: the native colours are still
      // reapplied.
      case TextArea or CheckBox or TextBox:
        Native(control);
        break;
    }
  }

  private static int Argb(Rgb c) => PanelStyle.Eto(c).ToArgb();

  // Never throws: this runs while the panel paints, and a host that cannot answer
  // must fall back to another reading, not to a blank panel.
  private static PanelPalette Read() {
    // The theme's content background is tried first, then the panel paint colour; either is
    // discarded when not fully opaque.
    var background = Guard(ThemeBackground) ?? Guard(PaintBackground);
    // Order of fallbacks: brightness of the background read, then the host's dark-mode flag, then
    // the system text colour.
    var dark = background?.IsDark ?? GuardFlag() ?? InkIsLight();
    return PanelPalette.For(dark, background);
  }

  private static Rgb? Guard(Func<Rgb?> read) {
    try {
      return read();
    }
    catch (Exception) {
      return null;
    }
  }

  /// <summary>
  /// Kept out of line so a host lacking these settings fails inside Guard's try, not in the caller.
  /// </summary>
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static Rgb? ThemeBackground() {
    var c = ThemeSettings.Content.Background;
    return c.A >= 0.99f ? new Rgb((byte)c.Rb, (byte)c.Gb, (byte)c.Bb) : null;
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static Rgb? PaintBackground() {
    var c = AppearanceSettings.GetPaintColor(PaintColor.PanelBackground);
    return c.A == 255 ? new Rgb(c.R, c.G, c.B) : null;
  }

  // Only when no background record was read at all.
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static bool? GuardFlag() {
    try {
      return HostUtils.RunningInDarkMode;
    }
    catch (Exception) {
      return null;
    }
  }

  private static bool InkIsLight() {
    // Light ink means a dark palette, and the reverse.
    var c = SystemColors.ControlText;
    // Luma weights 0.299/0.587/0.114 summing to 1, compared against 0.5, which treats the colour
    // channels as fractions of 0 to 1.
    return (c.R * 0.299f) + (c.G * 0.587f) + (c.B * 0.114f) > 0.5f;
  }

  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private static void WatchTheme() {
    ThemeSettings.ThemeChanged += OnRhinoChanged;
  }

  /// <summary>
  /// Refresh is posted rather than run in place, since the host can raise these events off the UI
  /// thread or mid-paint.
  /// </summary>
  private static void OnRhinoChanged(object? sender, EventArgs e) => SafeEvent.Post("PanelTheme", Refresh);
}
