namespace Prilalor.Grasshopper.Components;

/// <summary>
/// A component whose extra inputs, the ones typed on the component rather than wired in, can be listed in
/// the menu behind the component.
/// </summary>
internal interface IExtraInputChoices
{
    /// <summary>
    /// Each choice is one typed-in input that can be offered from the component's menu.
    /// </summary>
    IEnumerable<ExtraChoice> ExtraChoices();
}
