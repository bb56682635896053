namespace Prilalor.Core;

/// <summary>
/// What the Go button does next.
/// </summary>
internal enum PanelRenderAction
{
    /// <summary>
    /// None means the button has nothing to do next.
    /// </summary>
    None,
    SignIn,
    LoadPrice,
    Render,
}
