using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Prilalor.Core;
using Prilalor.Core.Mcp;
using Rhino;

namespace Prilalor.Grasshopper.Components;

/// A pressable component for the post-actions on renders or images:
/// a Source list first, the action's own inputs, and a Run input last.
/// Paid-only actions show a plan message when the account lacks the
/// paid tools.
public abstract class PostActionComponent : RenderPressComponent
{
  /// The paid tools, read off the UI thread; null until an answer
  /// comes back.
  private PaidTools? _paidTools;

  /// Whether an answer was asked for, so a failed call is not asked
  /// for again on every solution.
  private bool _paidAsked;

  /// The verb of the last action read, for the button.
  private string _verb = "Run";

  /// The paid tools of the account (Prilalor.Core.Services.Api.PaidToolsAsync),
  /// fetched away from the UI thread; the UI thread reads only the
  /// ready result.
  private readonly BackgroundWork<PaidTools> _paid = new();

  /// Whether the last solution had the button pressed.
  private bool _lastRun;

  internal abstract PressAction? ReadAction(IGH_DataAccess da, out string? problem);

  protected PostActionComponent(string name, string nickname, string description)
    : base(name, nickname, description, "   Enhance")
  {
    // Asked again when the account changes, so the reminder does not
    // show what the last account could do.
    Prilalor.Core.Services.SessionChanged += OnAccountChanged;
  }

  internal sealed override PressInputs Gather(IGH_DataAccess da)
  {
    IReadOnlyList<IGH_Goo?> data = PressInputParams.ReadSources(da, 0);
    bool run = false;
    da.GetData(Params.Input.Count - 1, ref run);
    string? problem;
    PressAction? action = ReadAction(da, out problem);
    if (action is not null) _verb = action.Verb;
    // A press is the rising edge of Run (false, then true) or a click on the canvas button, so
    // holding Run true runs only once.
    bool pressed = (run && !_lastRun) || CanvasClickPending;
    _lastRun = run;
    bool locked = false;
    // The plan message for a paid-only action the account cannot run.
    if (problem is null && action is PaidPostAction paid && paid.PaidOnly)
    {
      string? lack = PlanLock(pressed);
      if (lack is not null)
      {
        problem = PostActions.PlanText(action.Verb, lack);
        locked = true;
      }
    }
    // A problem or a missing action means no work is attached, so a locked or bad action never
    // spends.
    return new PressInputs(data, null, 0,
        action is null || problem is not null ? null : new ActionWork(action), problem, run,
        locked);
  }

  /// The plans link when the account lacks the paid tools; null when
  /// it has them or no answer has come yet.
  private string? PlanLock(bool pressed)
  {
    if (_paid.TryTake(out PaidTools? taken, out Exception? failed))
      _paidTools = failed == null ? taken : null;
    // Asks once per account; afterwards it asks again only when an account that lacked the tools
    // presses, in case the plan has changed. Never while a call is running or when signed out.
    if ((!_paidAsked || (pressed && _paidTools is { Available: false })) && !_paid.Busy
        && Prilalor.Core.Services.Store.Load().SignedIn)
    {
      _paidAsked = true;
      _paid.Start(this, ct => Prilalor.Core.Services.Api.PaidToolsAsync(ct));
    }
    return _paidTools is { Available: false } lacking ? lacking.PlansUrl : null;
  }

  /// The verb of the last action read.
  private protected override string DefaultVerb => _verb;

  /// The Run input, always last: the button on the component does the
  /// same.
  protected static void RunActionInput(GH_InputParamManager p)
  {
    // The Run input must stay last: Gather reads Run at Params.Input.Count - 1.
    p.AddBooleanParameter("Run", "Run", "The button on the component does this; wire a Button here to press it from the definition. Each press runs once on every Source and spends the price shown; a big press asks first.", GH_ParamAccess.item, false);
  }

  protected static void ActionSourceInput(GH_InputParamManager p, string verb)
  {
    RenderPressComponent.SourceInput(p, "The images to " + verb + ": prilalor results (sent by their id), prilalor images or image files. A list does each one.");
  }

  private void OnAccountChanged(object? sender, EventArgs e)
  {
    // The event may fire off the UI thread; the reset and the re-solve are moved onto it.
    RhinoApp.InvokeOnUiThread(new Action(() =>
    {
        _paid.Cancel();
        _paidTools = null;
        _paidAsked = false;
        ExpireSolution(true);
    }));
  }

  public override void RemovedFromDocument(GH_Document document)
  {
    // Unsubscribing lets a removed component stop being kept alive and re-solved by account
    // changes.
    Prilalor.Core.Services.SessionChanged -= OnAccountChanged;
    _paid.Cancel();
    base.RemovedFromDocument(document);
  }
}
