using System;
using System.Linq;
using Prilalor.Core;
using Prilalor.Core.Jobs;
using Rhino;

namespace Prilalor.RhinoPlugin;

// Render settings remembered for each render, where they are found again.
//
// Each request is kept by its render id, in memory and in the model's document
// strings, so the render id alone finds the settings it was rendered with.
internal static class RenderSettingsMemory {
  // The document strings section the settings are kept under.
  public const string Section = "prilalor render settings";

  private static readonly object Gate = new();
  /// <summary>
  /// Volatile because it is written from settings events and read through Pairing.LastSaved,
  /// possibly on other threads.
  /// </summary>
  private static volatile PanelRenderRequest? _lastSaved;
  private static bool _started;

  public static RequestStore Store { get; } = new RequestStore();

  public static RequestPairing Pairing { get; } = new RequestPairing();

  public static RenderFacts Facts { get; } = new RenderFacts();

  public static event EventHandler<string>? Remembered;

  public static void Start() {
    // The lock makes Start run once even if called from several threads; the rest runs outside it.
    lock (Gate) {
      if (_started) {
        return;
      }

      _started = true;
    }

    _lastSaved = PanelSettings.Load();
    Pairing.LastSaved = () => _lastSaved;
    Pairing.Paired += OnPaired;
    PanelSettings.Changed += (_, request) => {
      _lastSaved = request;
      Pairing.Offer(request, RhinoDoc.ActiveDoc?.RuntimeSerialNumber);
    };
    Services.Events.Raised += (_, e) => {
      Facts.Observe(e);
      Pairing.Observe(e);
    };
  }

  public static PanelRenderRequest? Find(string renderId, RhinoDoc doc) {
    if (string.IsNullOrWhiteSpace(renderId)) {
      return null;
    }

    // The in-memory store is checked before any model.
    var remembered = Store.Find(renderId);
    if (remembered is not null) {
      return remembered;
    }

    // The given document, the active one, then every open one; nulls are skipped and a model may
    // be visited twice.
    foreach (var document in new[] { doc, RhinoDoc.ActiveDoc }.Concat(RhinoDoc.OpenDocuments()).Where(d => d is not null)) {
      try {
        if (PanelRequestJson.Read(document!.Strings.GetValue(Section, renderId)) is { } request) {
          return request;
        }
      }
      catch (Exception) {
        // The next model may remember it.
      }
    }

    return null;
  }

  private static void OnPaired(object? sender, PairedRequest p) {
    // Held in the store first; the model write happens on the UI thread.
    Store.Put(p.RenderId, p.Request);
    var json = PanelRequestJson.WriteForModel(p.Request);
    // The tag is the document serial from the Offer call; without one the write falls back to the
    // active document.
    var serial = p.Tag as uint?;
    RhinoApp.InvokeOnUiThread(new Action(() => {
      try {
        // The serial the request was offered with, not the model under the window:
        // another document may be active by now.
        var doc = serial is { } s ? RhinoDoc.FromRuntimeSerialNumber(s) : RhinoDoc.ActiveDoc;
        if (doc is not null) {
          doc.Strings.SetString(Section, p.RenderId, json);
        }
      }
      catch (Exception ex) {
        RhinoApp.WriteLine("prilalor could not keep the render's settings in the model: " + ex.Message);
      }

      // Remembered is raised even when the model write failed, since the store already holds the
      // settings.
      SafeEvent.Run("RenderSettingsMemory", () => Remembered?.Invoke(null, p.RenderId));
    }));
  }
}
