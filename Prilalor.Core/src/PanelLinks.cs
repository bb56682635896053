namespace Prilalor.Core;

/// <summary>
/// The places the panel sends someone instead of holding money or files itself.
/// </summary>
internal static class PanelLinks
{
    /// <summary>
    /// Billing, the library and help are web pages opened outside the panel.
    /// </summary>
    public const string Billing = "https://render.example/billing";
    public const string Library = "https://render.example/library";
    public const string Help = "https://render.example/help";
}
