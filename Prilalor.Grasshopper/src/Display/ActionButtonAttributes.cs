using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Prilalor.Grasshopper.Display;

/// <summary>
/// A component with nothing to picture: its body, and its canvas actions as buttons under it.
/// </summary>
internal sealed class ActionButtonAttributes(IGH_Component owner) : ImageAreaAttributes(owner)
{
    protected override SizeF AreaSize() => SizeF.Empty;

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics) { }
}
