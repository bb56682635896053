using System;
using Eto.Forms;

namespace Prilalor.RhinoPlugin;

// A prompt with GHOST TEXT: the placeholder is shown in grey while the artist
// hasn't typed. It is NOT the field's value - Value is only what the user typed.
internal sealed class PromptBox : TextArea {
  public PromptBox(string placeholder) {
    _placeholder = placeholder;
    Wrap = true;
    AcceptsTab = false;
    Height = 88;
    Width = 48;
    PanelTheme.Native(this);
    ShowPlaceholder();

    // Focus clears the placeholder so the user starts in an empty box.
    GotFocus += (_, _) => { if (_ghost) Set("", ghost: false); };
    // Leaving a box with only whitespace puts the placeholder back.
    LostFocus += (_, _) => { if (!_ghost && (Text ?? "").Trim().Length == 0) ShowPlaceholder(); };
    TextChanged += (_, _) => {
      // Set's own writes to Text are not treated as typing.
      if (_setting) {
        return;
      }
      if (_ghost) {
        // Typing replaced the placeholder: keep only what was typed.
        var text = (Text ?? "").Replace(_placeholder, "");
        Set(text, ghost: false);
        CaretIndex = text.Length;
      }
      SafeEvent.Raise(this, ValueChanged);
    };
    // On WPF the TextArea takes the wheel before it reaches the panel; while the
    // box has no focus, the panel is scrolled instead.
    MouseWheel += (_, e) => {
      if (HasFocus || !Eto.Platform.Instance.IsWpf || WheelTarget?.Invoke() is not { } panel) {
        return;
      }
      var at = panel.ScrollPosition;
      // Delta.Height is multiplied by 40; the result is kept at 0 or above so the panel cannot
      // scroll past its top.
      panel.ScrollPosition = new Eto.Drawing.Point(at.X, Math.Max(0, at.Y - (int)(e.Delta.Height * 8 * 5)));
      e.Handled = true;
    };
  }

  public event EventHandler? ValueChanged;

  // The panel this box sits in, scrolled by the wheel while the box has no focus.
  public Func<Scrollable>? WheelTarget { set; get; }

  private string _placeholder;
  private bool _ghost;
  private bool _setting;

  public string Placeholder {
    get => _placeholder;
    set {
      if (_placeholder == value) {
        return;
      }

      _placeholder = value;
      if (_ghost) {
        ShowPlaceholder();
      }
    }
  }

  // What the user typed. Empty meaning nothing.
  public string Value { set {
    // Blank values show the placeholder only when unfocused; with focus the box stays empty for
    // typing.
    if (string.IsNullOrWhiteSpace(value) && !HasFocus) {
      ShowPlaceholder();
    }
    else {
      Set(value ?? "", ghost: false);
    }

    SafeEvent.Raise(this, ValueChanged);
  } get => _ghost ? "" : Text ?? ""; }

  private void ShowPlaceholder() => Set(_placeholder, ghost: true);

  private void Set(string text, bool ghost) {
    _setting = true;
    try {
      _ghost = ghost;
      TextColor = ghost ? PanelStyle.Quiet : PanelStyle.Ink;
      Text = text;
    }
    finally {
      _setting = false;
    }
  }
}
