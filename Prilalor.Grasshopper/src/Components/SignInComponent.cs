using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Prilalor.Core;
using Prilalor.Core.Auth;
using Prilalor.Core.Display;
using Prilalor.Core.Jobs;
using Prilalor.Grasshopper.Display;
using Rhino;

namespace Prilalor.Grasshopper.Components;

/// <summary>Sign in to prilalor once per computer, then forget: renders spend your prilalor credits.</summary>
public sealed class SignInComponent : GH_Component, ICanvasActions
{
    // The account, once known; the problem, when sign-in failed.
    private Core.Mcp.Account? _account;
    private string? _problem;
    /// <summary>
    /// Set once the account has been asked for under the current stored sign-in. Clearing it (a
    /// canvas sign-in or a render's sign-in ending) makes the next solution fetch the account
    /// again.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Only a sign-in started here sets this, so only its outcome tells other components the
    /// session changed.
    /// </summary>
    private bool _signingIn;

    // One trigger per action: the face button clicks it, a wired button feeds it its value.
    private readonly RunTrigger _signIn = new();
    private readonly RunTrigger _signOut = new();

    private readonly BackgroundWork<Core.Mcp.Account> _work = new();

    public override Guid ComponentGuid => new("a3f1e0b2-7c44-4d1e-9b8f-1e2d3c4b5a61");

    public SignInComponent()
        : base("prilalor Sign In", "Sign In", "Sign in to prilalor.ai once on this computer. Renders spend your prilalor credits.", "prilalor", "       Account")
    {
    }

    public override void CreateAttributes() => m_attributes = new ActionButtonAttributes(this);

    /// <summary>
    /// The face button is disabled while this component's worker or a canvas sign-in runs, so a
    /// second sign-in cannot start.
    /// </summary>
    IReadOnlyList<CanvasAction> ICanvasActions.CanvasActions =>
        _work.Busy || CanvasSignIn.Busy
            ? [CanvasAction.Disabled("Signing in…")]
            : CanvasClick.SignedIn
                ? [CanvasAction.Secondary("Sign out")]
                : [CanvasAction.Primary("Sign in")];

    /// <summary>
    /// The index is ignored. The action follows the stored sign-in state read now, not the label
    /// last drawn.
    /// </summary>
    void ICanvasActions.ClickAction(int index)
    {
        if (_work.Busy || CanvasSignIn.Busy)
        {
            return;
        }
        if (Services.Store.Load().SignedIn)
        {
            _signOut.Click();
        }
        else
        {
            _signIn.Click();
        }
        // The click only arms the trigger. Re-solving lets SolveInstance's Update see it.
        ExpireSolution(true);
    }

    private void OnCanvasSignIn(object? sender, EventArgs e)
    {
        _loaded = false;
        ExpireSolution(true);
    }

    // A render that ended its sign-in changes the stored account, and our Account output should not keep
    // its old idea. Ask again on the UI thread, a couple of seconds on, once the stored sign-in has landed.
    private void OnRender(object? sender, RenderEvent e)
    {
        if (e.Kind != RenderEventKind.Failed)
        {
            return;
        }
        RhinoApp.InvokeOnUiThread((Action)(() =>
        {
            _loaded = false;
            // ExpireSolution(false) is enough because ScheduleSolution recomputes after the
            // callback.
            OnPingDocument()?.ScheduleSolution(2000, _ => ExpireSolution(false));
        }));
    }

    // The events are static: unhook before hooking so a re-add never doubles up, and unhook again in
    // RemovedFromDocument so a removed component is not kept reachable.
    public override void AddedToDocument(GH_Document document)
    {
        Services.Events.Raised -= OnRender;
        Services.Events.Raised += OnRender;
        CanvasSignIn.Finished -= OnCanvasSignIn;
        CanvasSignIn.Finished += OnCanvasSignIn;
        base.AddedToDocument(document);
    }

    protected override System.Drawing.Bitmap Icon => Icons.Load("sign-in-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    // Two optional input buttons for Grasshopper only (the component face has its own): wire a Button's
    // Click output into Sign In to sign in from the definition, into Sign Out to sign out.
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddBooleanParameter("Sign In", "Sign In", "The Sign in button on the component does this; wire a Button here to press it from the definition. Opens prilalor.ai in your browser to sign in.", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Sign Out", "Sign Out", "The Sign out button on the component (once signed in) does this; wire a Button here to press it from the definition. Signs this computer out of prilalor.", GH_ParamAccess.item, false);
        p[0].Optional = true;
        p[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddBooleanParameter("Signed In", "Signed In", "True when renders can run.", GH_ParamAccess.item);
        p.AddTextParameter("Account", "Account", "Your prilalor plan and today's Grasshopper limit.", GH_ParamAccess.item);
        p.AddIntegerParameter("Credits", "Credits", "Credits left on your prilalor account.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        var signIn = false;
        var signOut = false;
        da.GetData(0, ref signIn);
        da.GetData(1, ref signOut);

        // The worker's result, whatever came of it.
        if (_work.TryTake(out var account, out var error))
        {
            _account = account;
            _problem = error switch
            {
                SignInException signInError => signInError.Message,
                not null => RenderJob.Explain(error, "Click Sign in again"),
                _ => null,
            };
            // A plain account fetch ends here too. Only a sign-in notifies, and the flag is
            // cleared either way.
            if (_signingIn)
            {
                Services.NotifySessionChanged();
            }
            _signingIn = false;
        }

        // Our triggers: the face button, or a button wired into Grasshopper.
        var now = DateTime.UtcNow;
        // Both triggers are updated on every solution so each keeps pace with its input. When both
        // fire together, sign-out wins.
        var signOutFired = _signOut.Update(signOut, now, out var signOutRecheck);
        var signInFired = _signIn.Update(signIn, now, out var signInRecheck);
        if (signOutRecheck || signInRecheck)
        {
            // A button shows pressed for RunTrigger.Settle after the click: repaint once it has.
            OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50, _ => ExpireSolution(false));
        }

        // A click while the worker runs is dropped, not queued.
        if (signOutFired && !_work.Busy)
        {
            Services.Auth.SignOut();
            _account = null;
            _problem = null;
            Services.NotifySessionChanged();
        }
        else if (signInFired && !_work.Busy)
        {
            _problem = null;
            _signingIn = true;
            // Signing in and fetching the account run as one job, so the Account output fills as
            // soon as sign-in succeeds.
            _work.Start(this, async ct =>
            {
                await Services.Auth.SignInAsync(ct).ConfigureAwait(false);
                return await Services.Api.AccountAsync(ct).ConfigureAwait(false);
            });
        }
        else if (!_loaded && !_work.Busy && Services.Store.Load().SignedIn)
        {
            // Set before starting, so the fetch runs once per stored sign-in. A failed fetch is
            // not retried until _loaded is cleared.
            _loaded = true;
            _work.Start(this, async ct => await Services.Api.AccountAsync(ct).ConfigureAwait(false));
        }

        // Read again because the sign-out above may have just changed it.
        var signedIn = Services.Store.Load().SignedIn;
        if (_problem is not null)
        {
            Messages.Problem(this, _problem);
        }
        else if (!signedIn && !_work.Busy)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, NextStep.SignIn);
        }
        Message = _work.Busy ? "Signing in…" : signedIn ? "Signed in" : "Signed out";

        // False while the worker runs, so nothing downstream treats a half-finished sign-in as
        // ready.
        da.SetData(0, signedIn && !_work.Busy);
        // A stale _account is hidden once signed out.
        da.SetData(1, signedIn && _account is not null ? Describe(_account) : null);
        da.SetData(2, signedIn ? _account?.Credits : null);
    }

    // "Free plan · 1,200 credits · 23 of 24 left today in Grasshopper".
    internal static string Describe(Core.Mcp.Account a)
    {
        // An empty plan reads "Free"; "pro" becomes "Pro".
        var plan = a.Plan.Length == 0 ? "Free" : char.ToUpperInvariant(a.Plan[0]) + a.Plan[1..];
        // This never goes below zero: with a limit of 24 and 30 used it shows 0.
        var left = Math.Max(0, a.DailyLimit - a.UsedToday);
        return $"{plan} plan · {a.Credits:N0} credits · {left:N0} of {a.DailyLimit:N0} left today in Grasshopper";
    }

    public override void RemovedFromDocument(GH_Document document)
    {
        Services.Events.Raised -= OnRender;
        CanvasSignIn.Finished -= OnCanvasSignIn;
        // Cancelled so no result lands on a component that has left the document.
        _work.Cancel();
        base.RemovedFromDocument(document);
    }
}
