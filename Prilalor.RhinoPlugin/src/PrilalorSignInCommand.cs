using Prilalor.Core;
using Rhino;
using Rhino.Commands;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// prilalorSignIn. Signs in through the browser and stores the session on this
/// computer, then tells every surface of the plugin that the session changed.
///
/// The browser step runs on a background thread, so Rhino keeps full use of its
/// command line meanwhile. What is said comes back on the UI thread.
/// </summary>
[System.Runtime.InteropServices.Guid("009ea4cc-5e9d-40b0-a3c1-af40dae87e48")]
public sealed class PrilalorSignInCommand : Command
{
    /// <summary>1 while a command-line sign-in is waiting on the browser.</summary>
    private static int _signingIn;

    public override string EnglishName => "prilalorSignIn";

    protected override string CommandContextHelpUrl => "https://studio.example/grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Already signed in: said, not silent.
        if (Services.Store.Load().SignedIn)
        {
            RhinoApp.WriteLine("prilalor: you are signed in. Type prilalorSignOut to use another account.");
            return Result.Nothing;
        }

        // At most one sign-in in flight.
        if (Interlocked.Exchange(ref _signingIn, 1) == 1)
        {
            RhinoApp.WriteLine("prilalor: a sign-in is open in your browser. Finish it there.");
            return Result.Nothing;
        }

        RhinoApp.WriteLine("prilalor: finish signing in in your browser. Rhino stays usable meanwhile.");

        _ = Task.Run(async () =>
        {
            string said;
            try
            {
                // No cancellation: the sign-in waits as long as the browser step takes.
                await Services.Auth.SignInAsync(CancellationToken.None).ConfigureAwait(false);
                said = "prilalor: signed in. Type prilalor to open the panel, or prilalorRender to render the view.";
            }
            catch (Exception e)
            {
                said = RenderJob.Explain(e, "Type prilalorSignIn again");
            }
            finally
            {
                // Cleared in finally so a failed sign-in still allows another try.
                Interlocked.Exchange(ref _signingIn, 0);
            }

            // Writing and notifying happen on the UI thread, since listeners may update UI.
            RhinoApp.InvokeOnUiThread(() =>
            {
                RhinoApp.WriteLine(said);
                Services.NotifySessionChanged();
            });
        });
        return Result.Success;
    }
}
