using System.Drawing;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Prilalor.Core;
using Prilalor.Core.Examples;

namespace Prilalor.Grasshopper.Components;

/// Opens one of prilalor's worked examples as a whole new Grasshopper
/// canvas.
internal static class PanelExamples
{
  private const float Margin = 40f;

  /// The message to show, or null when there is no canvas.
  public static string? Insert(int number)
  {
    // An unknown number gives a message instead of throwing; the canvas is checked only after the
    // example is found.
    ExampleDefinition? example = ExampleCatalog.All.FirstOrDefault(e => e.Number == number);
    if (example == null) return $"There is no example {number}.";
    GH_Canvas? canvas = Instances.ActiveCanvas;
    if (canvas == null) return null;
    try
    {
      // A canvas is one document, and the user's definition stays
      // where it is. Make a fresh one and look at it.
      GH_Document document = Instances.DocumentServer.AddNewDocument();
      canvas.Document = document;
      RectangleF view = canvas.Viewport.VisibleRegion;
      // The examples are placed from the top-left of the visible region, inset by the margin, and
      // 70 units further left on x.
      ExampleInserter.Outcome outcome = ExampleInserter.Insert(document, example,
          new RectangleF(view.Left - 70f + Margin,
                          view.Top + Margin, 0, 0));
      // Solves the new document once, so the inserted components show their state right away.
      document.NewSolution(false);
      canvas.Refresh();
      return outcome.Inserted
          ? $"{example.Title} is on a new Grasshopper canvas. Click the buttons on its components from left to right."
          : outcome.Message;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException)
    {
      return $"{example.Title} could not be inserted: {ex.Message}";
    }
  }
}
