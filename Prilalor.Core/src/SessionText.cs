/*
 * Fixed command-line messages for signing in and out, the panel, help, library, history and the
 * toolbar, plus one message built at call time around a given address. Only BrowserFailed takes
 * input; the rest are constants.
 */
namespace Prilalor.Core;

/// <summary>
/// Command-line messages, each prefixed with "prilalor:" so they can be told apart in Rhino's
/// output.
/// </summary>
internal static class SessionText
{
    public const string AlreadySignedIn = "prilalor: you are signed in. Type prilalorSignOut to use another account.";
    public const string StillSigningIn = "prilalor: a sign-in is open in your browser. Finish it there.";
    public const string FinishInBrowser = "prilalor: finish signing in in your browser. Rhino stays usable meanwhile.";
    public const string SignedIn = "prilalor: signed in. Type prilalor to open the panel, or prilalorRender to render the view.";
    public const string NotSignedIn = "prilalor: you are not signed in. Type prilalorSignIn to sign in.";
    public const string SignedOut = "prilalor: signed out on this computer. Type prilalorSignIn to sign in again.";
    public const string PanelOpened = "prilalor: the prilalor panel is open. prilalorRender renders the active view; the prilalor menu has the rest; prilalorHelp opens help.";
    public const string HelpOpened = "prilalor: help and getting started open in your browser (https://prilalor.example/grasshopper).";
    public const string LibraryOpened = "prilalor: your renders open on prilalor.example in your browser.";
    public const string HistoryOpened = "prilalor: the prilalor panel is open on your past renders.";
    /// <summary>
    /// The four commands named here match RhinoToolbar.Commands, so a change to that list should be
    /// made here and in ToolbarMissing too.
    /// </summary>
    public const string ToolbarShown = "prilalor: the prilalor toolbar is shown. Every button is also a command: prilalor, prilalorRender, prilalorRenderViews, prilalorFrame.";
    public const string ToolbarMissing = "prilalor: Rhino did not show the prilalor toolbar. Open it from the Toolbars list (or reinstall prilalor from the Package Manager); every button is also a command: prilalor, prilalorRender, prilalorRenderViews, prilalorFrame.";
    /// <summary>
    /// The address is appended as given, with no checking. A null url adds nothing, so the message
    /// ends at "Go to ".
    /// </summary>
    public static string BrowserFailed(string url) => "prilalor: the browser did not open. Go to " + url;
}
