using System.Windows.Forms;
using Grasshopper.GUI;

namespace Prilalor.Grasshopper.Display;

internal sealed partial class ViewerAttributes
{
    /// <summary>
    /// Whether the event is the left button's. An event that carries no button, as on hosts whose
    /// mouse events have none, counts as the left one.
    /// </summary>
    private static bool IsLeft(GH_CanvasMouseEvent e) =>
        ButtonProperty?.GetValue(e) is not MouseButtons button || button == MouseButtons.Left;
}
