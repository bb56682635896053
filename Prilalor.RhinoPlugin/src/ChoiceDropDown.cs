/*
 * Offers a list of Choice entries as a text-valued chooser, built once at construction as either
 * an Eto DropDown or a ChoicePicker depending on PanelTheme.NativeIgnoresTheme. The control keeps
 * its own copy of the choices, and the selected index is mapped back to a Choice value. Fill and
 * Select change the selection with _filling set, so ValueChanged is raised only for picks the user
 * makes. Values are matched case-insensitively throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Prilalor.Core.Choices;

namespace Prilalor.RhinoPlugin;

// A chooser that is the native DropDown where the platform honours the panel's
// colours, and a drawn ChoicePicker where it paints from the operating system's
// theme instead.
internal sealed class ChoiceDropDown : Panel {
  public ChoiceDropDown() {
    Width = 48;
    if (PanelTheme.NativeIgnoresTheme) {
      _drawn = new ChoicePicker();
      _drawn.Picked += (_, _) => Changed();
      Content = _drawn;
    }
    else {
      _native = new DropDown { Width = 48 };
      _native.SelectedIndexChanged += (_, _) => Changed();
      Content = _native;
    }
  }

  public event EventHandler? ValueChanged;

  private readonly DropDown? _native;
  private readonly ChoicePicker? _drawn;
  private IReadOnlyList<Choice> _choices = Array.Empty<Choice>();
  private bool _filling;

  /// <summary>
  /// The constructor creates exactly one of _native and _drawn, so this returns whichever one
  /// exists.
  /// </summary>
  private Control Face() => _native ?? (Control)_drawn!;

  public string ToolTip { set => Face().ToolTip = value; get => Face().ToolTip; }

  public bool Enabled { set => Face().Enabled = value; get => Face().Enabled; }

  // The native and the drawn control keep their selection apart; this is the
  // one place that reconciles them.
  private int SelectedIndex {
    get => _native?.SelectedIndex ?? _drawn!.SelectedIndex;
    set {
      if (_native is not null) {
        _native.SelectedIndex = value;
        return;
      }

      _drawn!.SelectedIndex = value;
    }
  }

  /// <summary>
  /// Returns "" when nothing is selected (index -1) or when the index falls outside the stored
  /// list.
  /// </summary>
  public string Value => SelectedIndex is >= 0 and var i && i < _choices.Count ? _choices[i].Value : "";

  public void Fill(IReadOnlyList<Choice> choices, string value, bool keepMissing = false) {
    var wanted = value ?? "";
    var source = choices;
    // With keepMissing, a value such as "Oak" that is absent from the list gets an extra entry
    // labelled "Oak · not in this model" whose value is still "Oak", so Value reads back
    // unchanged. An empty value never adds an entry.
    if (keepMissing && wanted.Length > 0 && !choices.Any(c => Same(c.Value, wanted))) {
      source = [.. choices, new Choice(wanted + " · not in this model", wanted)];
    }

    _filling = true;
    try {
      // The control's items are rebuilt only when the new list differs from the stored one, so an
      // unchanged list keeps its existing items.
      if (!source.SequenceEqual(_choices)) {
        _choices = [.. source];
        if (_native is null) {
          _drawn!.Labels = [.. _choices.Select(c => c.Label)];
        }
        else {
          _native.Items.Clear();
          foreach (var c in _choices) {
            _native.Items.Add(new ListItem { Text = c.Label });
          }
        }
      }

      var index = IndexOf(wanted);
      // An unknown value falls back to the first entry, and an empty list gives -1 (no selection).
      var shown = index >= 0 ? index : _choices.Count > 0 ? 0 : -1;
      if (shown != SelectedIndex) {
        SelectedIndex = shown;
      }
    }
    finally {
      _filling = false;
    }
  }

  public void Select(string value) {
    var i = IndexOf(value);
    // Unknown values are ignored, leaving the current selection in place.
    if (i < 0 || i == SelectedIndex) {
      return;
    }

    _filling = true;
    try {
      SelectedIndex = i;
    }
    finally {
      _filling = false;
    }
  }

  private void Changed() {
    if (!_filling) {
      SafeEvent.Raise(this, ValueChanged);
    }
  }

  private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

  private int IndexOf(string value) {
    for (var i = 0; i < _choices.Count; i++) {
      if (Same(_choices[i].Value, value ?? "")) {
        return i;
      }
    }

    return -1;
  }
}
