using System.Drawing;
using Grasshopper.GUI.Canvas;
using Prilalor.Core.Display;
using Prilalor.Grasshopper.Components;

namespace Prilalor.Grasshopper.Display;

/// <summary>
/// prilalor Get Started on the canvas: one row per example under the body; clicking a row puts
/// that example on the canvas.
/// </summary>
internal sealed class GetStartedAttributes(GetStartedComponent owner) : ImageAreaAttributes(owner)
{
    protected override IReadOnlyList<CanvasAction> Actions => owner.ExampleRows;

    protected override bool Rows => true;

    protected override void Click(int index) => owner.InsertFromCanvas(index);

    protected override SizeF AreaSize() => SizeF.Empty;

    protected override void RenderArea(GH_Canvas canvas, Graphics graphics) { }
}
