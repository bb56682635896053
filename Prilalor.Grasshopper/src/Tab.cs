/*
 * Holds the plugin's category and panel names as constants, which components pass to their base
 * constructor, as the workflows component does with Category and Library.
 */
namespace Prilalor.Grasshopper;

/// <summary>
/// The plugin's tabs and category, named once.
/// </summary>
static class Tab
{
    public const string Category = "prilalor";
    /// <summary>
    /// Leading spaces run from seven down to none, so an ordinal sort puts these panels in the
    /// order listed, Account first.
    /// </summary>
    public const string Account = "       Account";
    public const string Capture = "      Capture";
    public const string Render = "     Render";
    public const string Edit = "    Edit";
    public const string Enhance = "   Enhance";
    public const string Video = "  Animate";
    public const string Library = " Library";
    public const string Display = "Display";
}
