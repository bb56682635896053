using Prilalor.Core.Display;

namespace Prilalor.Grasshopper.Display;

/// <summary>
/// A component's button row on the canvas.
/// </summary>
internal interface ICanvasActions
{
    IReadOnlyList<CanvasAction> CanvasActions { get; }
    /// <summary>
    /// The index is the position of the clicked button in CanvasActions.
    /// </summary>
    void ClickAction(int index);
}
