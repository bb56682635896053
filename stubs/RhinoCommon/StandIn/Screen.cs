// Stands in for Rhino's screen: what a view shows, drawn on request, conduits included as on screen.
// Namespace Rhino.StandIn is the stand-in's own.
using System.Drawing;
using Rhino.Display;

namespace Rhino.StandIn;

public static class Screen
{
    /// <summary>The view as the screen shows it, at its size: grid and axes as the viewport has them, display conduits drawn.</summary>
    public static Bitmap Draw(RhinoView view)
    {
        var vp = view.ActiveViewport;
        return Raster.Draw(vp, vp.Size.Width, vp.Size.Height, vp.DisplayMode, transparent: false,
            grid: vp.ConstructionGridVisible, axes: vp.ConstructionAxesVisible, worldAxes: vp.WorldAxesVisible, inCapture: false);
    }
}
