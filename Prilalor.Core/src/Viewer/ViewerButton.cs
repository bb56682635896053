/*
 * Declares sixteen viewer buttons, from Play and Upscale through to Reveal and CopyPrompt.
 */
namespace Prilalor.Core.Viewer;

internal enum ViewerButton
{
    Play,
    Upscale,
    Place,
    Save,
    Copy,
    Enhance,
    RemoveBackground,
    Extend,
    Animate,
    EditArea,
    Linework,
    UseSettings,
    OpenInPrilalor,
    OpenFile,
    Reveal,
    CopyPrompt,
}
