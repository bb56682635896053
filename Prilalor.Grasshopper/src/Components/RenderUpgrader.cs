using System;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Components;

/// <summary>
/// Upgrades a v1 prilalor Render component to its v2 successor. Inputs and outputs
/// are matched through Prilalor.Core.RenderUpgrade; the values set on the old inputs,
/// their sources and the outputs' recipients are carried over, and so are the
/// old component's pending and last render.
/// </summary>
public sealed class RenderUpgrader : IGH_UpgradeObject
{
    public DateTime Version => new(2026, 10, 12);
    public Guid UpgradeFrom => new("4b2e9d1c-0f6a-4c3e-8d7b-5a1f2e3d4c92");
    public Guid UpgradeTo => PrilalorRenderComponent.Id;

    public IGH_DocumentObject? Upgrade(IGH_DocumentObject target, GH_Document document)
    {
        // Only a RenderComponent is upgraded; any other object gets null back and stays where it
        // is.
        if (target is not RenderComponent old) return null;

        var neu = new PrilalorRenderComponent();
        neu.CreateAttributes();
        // The new component takes the old one's place on the canvas, its name and its locked and
        // hidden state, so the swap looks like the same node.
        neu.Attributes.Pivot = old.Attributes.Pivot;
        neu.NickName = old.NickName;
        neu.Locked = old.Locked;
        neu.Hidden = old.Hidden;

        // By name, not position.
        var oldInputs = old.Params.Input.Select(p => p.Name).ToList();
        var newInputs = neu.Params.Input.Select(p => p.Name).ToList();
        // Only pairs that RenderUpgrade.Match returns are carried over; an old input without a
        // partner loses its values and wires.
        foreach (var (oi, ni) in RenderUpgrade.Match(oldInputs, newInputs, RenderUpgrade.Inputs))
        {
            // Values are copied before the sources are migrated, so an input that was both set and
            // wired keeps both.
            CopySetValues(old.Params.Input[oi], neu.Params.Input[ni]);
            GH_UpgradeUtil.MigrateSources(old.Params.Input[oi], neu.Params.Input[ni]);
        }
        foreach (var (oi, ni) in RenderUpgrade.Match(
                     old.Params.Output.Select(p => p.Name).ToList(),
                     neu.Params.Output.Select(p => p.Name).ToList(),
                     RenderUpgrade.Outputs))
            GH_UpgradeUtil.MigrateRecipients(old.Params.Output[oi], neu.Params.Output[ni]);

        // The pending render is taken apart here and handed over with the last result, so a render
        // already asked for is not asked for again.
        var (pendingId, viewName, folder) = old.PendingRender;
        neu.CarryOver(old.LastRender, pendingId, viewName, folder);

        // The new object is added before the old one is removed; the old one's wires have already
        // been moved by then.
        document.AddObject(neu, false, int.MaxValue);
        document.RemoveObject(old, false);
        return neu;
    }

    /// <summary>
    /// Copies the values set on a text, integer or boolean input to the
    /// matching input of the new component.
    /// </summary>
    private static void CopySetValues(IGH_Param from, IGH_Param to)
    {
        // Only text, integer and boolean inputs whose new partner has the same data type are
        // copied; any other pairing keeps the new input's own default.
        switch (from)
        {
            case GH_PersistentParam<GH_String> s when to is GH_PersistentParam<GH_String> n:
                n.SetPersistentData(s.PersistentData.Duplicate()); break;
            case GH_PersistentParam<GH_Integer> i when to is GH_PersistentParam<GH_Integer> n:
                n.SetPersistentData(i.PersistentData.Duplicate()); break;
            case GH_PersistentParam<GH_Boolean> b when to is GH_PersistentParam<GH_Boolean> n:
                n.SetPersistentData(b.PersistentData.Duplicate()); break;
        }
    }
}
