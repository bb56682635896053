/*
 * Four viewer modes: slider, side by side, result only and area editing.
 */
namespace Prilalor.Core.Viewer;

internal enum ViewerMode
{
    Slider,
    SideBySide,
    ResultOnly,
    EditArea,
}
