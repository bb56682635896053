using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Prilalor.Core;

/// <summary>Reveal a file in the OS file manager, or open a file or URL in its default app.
/// Each OS's command is built apart from starting it, so every command can be checked as a value.</summary>
internal static class Desktop
{
    /// <summary>The platforms the commands are built for.</summary>
    internal enum Os
    {
        /// <summary>
        /// Each Os value selects one branch of RevealLabel, RevealCommand and OpenCommand; Other
        /// covers every platform that is neither macOS nor Windows.
        /// </summary>
        Mac,
        Windows,
        Other,
    }

    internal static Os Current =>
        RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? Os.Mac
        : RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? Os.Windows
        : Os.Other;

    /// <summary>The label of the reveal item in a menu.</summary>
    public static string RevealLabel(Os os) => os switch
    {
        Os.Mac => "Show in Finder",
        Os.Windows => "Show in Explorer",
        _ => "Show in folder",
    };

    /// <summary>The command that shows <paramref name="path"/> in its folder: Finder and Explorer
    /// select the file itself; elsewhere the folder is opened.</summary>
    internal static ProcessStartInfo RevealCommand(string path, Os os) => os switch
    {
        // Finder selects a FILE: "-R" reveals the item, and only an item.
        Os.Mac => new ProcessStartInfo("/usr/bin/open", $"-R {Quote(path)}") { UseShellExecute = false },
        // Explorer takes the selection as one token: /select," <file>".
        Os.Windows => new ProcessStartInfo("explorer.exe", "/select," + Quote(path)) { UseShellExecute = false },
        // No selecting file manager on the many Linuxes: open the folder.
        _ => new ProcessStartInfo("xdg-open", Quote(Path.GetDirectoryName(path) ?? path)) { UseShellExecute = false },
    };

    /// <summary>The command that opens a URL or file in its default viewer.</summary>
    internal static ProcessStartInfo OpenCommand(string target, Os os) => os switch
    {
        Os.Mac => new ProcessStartInfo("/usr/bin/open", Quote(target)) { UseShellExecute = false },
        Os.Windows => new ProcessStartInfo(target) { UseShellExecute = true },
        _ => new ProcessStartInfo("xdg-open", Quote(target)) { UseShellExecute = false },
    };

    /// <summary>Reveal a render in Finder / Explorer / its folder manager.</summary>
    public static void Reveal(string path) => Start(RevealCommand(path, Current));

    /// <summary>Open a render or a web address in the OS default app / browser. An absolute web
    /// address opens only when it is https.</summary>
    public static void Open(string target)
    {
        // Only absolute, non-file URLs are checked; a render path passes through untouched.
        if (Uri.TryCreate(target, UriKind.Absolute, out var link) && !link.IsFile
            && link.Scheme != Uri.UriSchemeHttps)
        {
            // Any absolute URL whose scheme is not https and which is not a file URI stops here,
            // before any process starts.
            throw new ArgumentException("Only https links open from prilalor.", nameof(target));
        }
        Start(OpenCommand(target, Current));
    }

    /// <summary>
    /// Disposing the Process releases only its handle; the started app keeps running and is not
    /// waited for.
    /// </summary>
    private static void Start(ProcessStartInfo info)
    {
        // Process.Start can return null when the shell reuses a running app; a using block accepts
        // null.
        using (Process.Start(info)) { }
    }

    /// <summary>One argv element, quoted so a path with spaces or quotes stays one argument:
    /// quotes are escaped, and the backslashes before a quote or at the end are doubled.</summary>
    internal static string Quote(string arg)
    {
        // Example: the input a\"b becomes "a\\\"b". The backslash before the quote is doubled,
        // then the quote is escaped.
        var quoted = new StringBuilder("\"");
        var slashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { slashes++; continue; }
            // Backslashes not followed by a quote stay as they are, so C:\dir\file passes
            // unchanged inside the quotes.
            quoted.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
            slashes = 0;
            quoted.Append(c);
        }
        // Trailing backslashes are doubled so the closing quote is not escaped: dir\ becomes
        // "dir\\".
        return quoted.Append('\\', slashes * 2).Append('"').ToString();
    }
}
