using System.Drawing;
using System.Reflection;
using Rhino.Runtime;

namespace Prilalor.Grasshopper;

/// <summary>
/// Icons are PNG files embedded as resources in the assembly.
/// </summary>
/// <remarks>On a Mac running in dark mode, an icon with a <c>-dark</c> twin loads the twin
/// instead.</remarks>
internal static class Icons
{
    /// <summary>
    /// Read once when the class is first used, so a theme change while the host runs does not
    /// switch icons.
    /// </summary>
    private static readonly bool Dark = DarkRibbon();

    /// <summary>Whether the host is a Mac running in dark mode; false if that cannot be read.</summary>
    private static bool DarkRibbon()
    {
        // Host queries about the platform or theme can throw; a failure falls back to the light
        // icons.
        try
        {
            return HostUtils.RunningOnOSX && HostUtils.RunningInDarkMode;
        }
        catch
        {
            return false;
        }
    }

    public static Bitmap Load(string file)
    {
        var assembly = Assembly.GetExecutingAssembly();
        var resource = typeof(Icons).Namespace + ".Resources." + file;
        // Only a name ending in .png can have a twin: "prilalor-24.png" becomes
        // "prilalor-24-dark.png" by dropping the last four characters.
        if (Dark && file.EndsWith(".png", StringComparison.Ordinal))
        {
            var on = typeof(Icons).Namespace + ".Resources." + file[..^4] + "-dark.png";
            if (assembly.GetManifestResourceInfo(on) != null) resource = on;
        }
        using var stream = assembly.GetManifestResourceStream(resource);
        // A missing resource gives a blank 24 by 24 bitmap instead of an exception.
        return stream == null ? new Bitmap(24, 24) : new Bitmap(stream);
    }
}
