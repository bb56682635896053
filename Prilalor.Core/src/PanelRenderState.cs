namespace Prilalor.Core;

/// <summary>The render panel's whole state, freezable so one shell performs one transition: choose the action and its words;
/// pressing it returns the answer and the shell acts on it. The words are kept beside the action here.</summary>
internal sealed record PanelRenderState(PanelRenderAction Action, string Button, string Note, bool Fault = false,
    RenderBrief Brief = null, PressPlan Plan = null)
{
    /// <summary>A disabled button is not a wish: clicking it is inert in the panel.</summary>
    public bool Enabled => Action != PanelRenderAction.None;
}
