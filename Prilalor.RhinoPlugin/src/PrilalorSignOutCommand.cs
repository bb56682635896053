using Prilalor.Core;
using Rhino;
using Rhino.Commands;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// prilalorSignOut. Clears the stored session on this computer and tells every
/// surface of the plugin that the session changed. It reports what it did.
/// </summary>
[System.Runtime.InteropServices.Guid("8f1a7f2a-a3c9-4f83-8daa-3a0eba96d4bb")]
public sealed class PrilalorSignOutCommand : Command
{
    public override string EnglishName => "prilalorSignOut";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Nothing to sign out of: said, not silent.
        if (!Services.Store.Load().SignedIn)
        {
            RhinoApp.WriteLine("prilalor: you are not signed in. Type prilalorSignIn to sign in.");
            return Result.Nothing;
        }

        // Sign-out comes before the notification so listeners read the cleared session.
        Services.Auth.SignOut();
        Services.NotifySessionChanged();
        RhinoApp.WriteLine("prilalor: signed out on this computer. Type prilalorSignIn to sign in again.");
        return Result.Success;
    }
}
