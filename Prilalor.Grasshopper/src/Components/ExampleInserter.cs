using System.Drawing;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Prilalor.Core.Examples;
using Rhino;

namespace Prilalor.Grasshopper.Components;

/// Puts an example from the Studio library onto the canvas as a Grasshopper definition. It adds Grasshopper's own components, the prilalor ones, canvas devices, wires and presets in one group, recorded as one Undo step. Grasshopper's own components are found by id, then by name. When a component or a port is missing, nothing is inserted. The prilalor Sign In and Project already on the canvas are reused rather than adding a second one.
internal static class ExampleInserter
{
    /// What happened, with a message for the user either way.
    internal sealed record Outcome(bool Inserted, string Message);

    private sealed record Placed(ExampleNode Node, IGH_DocumentObject Object);

    public static Outcome Insert(GH_Document doc, ExampleDefinition example, RectangleF anchor)
    {
        IReadOnlyList<string> problems = ExampleCheck.Problems(example);
        if (problems.Count > 0) return new Outcome(false, $"{example.Title} is not complete: {problems[0]}");

        // The prilalor authenticators: borrow the instance already on the canvas before anything is added — never a second account.
        bool keepSignIn = doc.Objects.OfType<SignInComponent>().Any();
        bool keepProject = doc.Objects.OfType<ProjectComponent>().Any();
        List<ExampleNode> nodes = example.Nodes
            .Where(n => n.Shared != ExampleShared.SignIn || !keepSignIn)
            .Where(n => n.Shared != ExampleShared.Project || !keepProject)
            .ToList();
        // Ids are compared ordinally, the same way as the placed dictionary, so two ids that
        // differ only in case are different nodes.
        var ids = new HashSet<string>(nodes.Select(n => n.Id), StringComparer.Ordinal);
        // Wires and presets only when both ends were kept — Sign In supplying Project's token is not an example's wiring.
        List<ExampleWire> wires = example.Wires.Where(w => ids.Contains(w.From) && ids.Contains(w.To)).ToList();
        List<ExamplePreset> presets = example.Presets.Where(p => ids.Contains(p.Node)).ToList();

        // First the vanilla components: a missing one stops the insert before anything is added.
        var placed = new Dictionary<string, Placed>(StringComparer.Ordinal);
        // Only the components with no ClassName are built here. Failing on one of them costs
        // nothing, since no prilalor component exists yet to be discarded.
        foreach (ExampleNode n in nodes.Where(n => n.Kind == ExampleNodeKind.Component && ExamplePorts.All[n.Component].ClassName == null))
        {
            IGH_Component? vanilla = BuiltIn(ExamplePorts.All[n.Component], out string why);
            if (vanilla is null) return new Outcome(false, $"Example {example.Number} needs Grasshopper's {n.Component}; {why} Nothing was inserted.");
            placed[n.Id] = new Placed(n, vanilla);
        }
        string? wrong = PortProblem(example, placed, wires, presets);
        if (wrong is not null) return new Outcome(false, wrong);

        // Then the prilalor ones: one that isn't loaded needs a restart, and nothing is inserted.
        foreach (ExampleNode n in nodes.Where(n => n.Kind == ExampleNodeKind.Component && ExamplePorts.All[n.Component].ClassName is not null))
        {
            ExampleComponent component = ExamplePorts.All[n.Component];
            if (Instances.ComponentServer.EmitObjectProxy(component.Id) is null || Instances.ComponentServer.EmitObject(component.Id) is not IGH_Component plugin)
            {
                // Components already emitted are discarded before returning. The prilalor ones get
                // RemovedFromDocument so they release whatever they set up, and Grasshopper's own
                // are simply dropped.
                Discard(doc, placed.Values);
                return new Outcome(false, $"Example {example.Number} needs {component.Name}, which is not loaded. Restart Rhino after installing prilalor. Nothing was inserted.");
            }
            placed[n.Id] = new Placed(n, plugin);
        }
        // The ports are checked again once the prilalor components are in hand; a missing one discards them and nothing is added to the document.
        string? wrongKept = PortProblem(example, placed, wires, presets);
        if (wrongKept is not null)
        {
            Discard(doc, placed.Values);
            return new Outcome(false, wrongKept);
        }

        // This is the factor from metres to the model's units. A millimetre model gives 1000, and
        // with no active Rhino document it falls back to metres, giving 1.
        double scale = RhinoMath.UnitScale(UnitSystem.Meters, RhinoDoc.ActiveDoc?.ModelUnitSystem ?? UnitSystem.Meters);
        foreach (ExampleNode n in nodes.Where(n => n.Kind != ExampleNodeKind.Component))
            placed[n.Id] = new Placed(n, Special(n, scale));

        foreach (Placed p in placed.Values)
        {
            p.Object.CreateAttributes();
            if (p.Node.NickName is { } name) p.Object.NickName = name;
        }
        foreach (ExamplePreset p in presets)
            Preset(Input(placed[p.Node].Object, p.Input), p.Value, p.Metres ? scale : 1);

        Lay(doc, example, nodes, placed, anchor);

        List<IGH_DocumentObject> objects = placed.Values.Select(p => p.Object).ToList();
        // Every object is added before any wire, because AddSource links two parameters that
        // should both already be in the document; int.MaxValue puts each one at the top of the
        // draw order.
        foreach (IGH_DocumentObject o in objects) doc.AddObject(o, update: false, index: int.MaxValue);
        foreach (ExampleWire w in wires)
            Input(placed[w.To].Object, w.Input).AddSource(Output(placed[w.From].Object, w.Output));

        var group = new GH_Group { NickName = "prilalor · " + example.Title, Colour = Color.FromArgb(48, 0x1d, 0x4e, 0xd8) };
        group.CreateAttributes();
        foreach (IGH_DocumentObject o in objects) group.AddObject(o.InstanceGuid);
        doc.AddObject(group, update: false, index: int.MaxValue);

        objects.Add(group);
        // Only the objects made here, plus the group, go into the undo record, so one Undo removes
        // exactly the example and leaves earlier canvas content alone.
        doc.UndoUtil.RecordAddObjectEvent("Insert prilalor " + example.Title, objects);    // New objects only, so undo deletes the group's members, not the user's work
        // Solutions are expired without recomputing each time. The canvas refresh below then
        // leaves Grasshopper to solve once.
        foreach (IGH_ActiveObject a in objects.OfType<IGH_ActiveObject>()) a.ExpireSolution(false);

        Instances.ActiveCanvas?.Refresh();
        // When both shared components are reused, the account and project come from the canvas, so
        // no hint about the example project is added.
        if (keepSignIn && keepProject) return new Outcome(true, $"Inserted {example.Title}: {objects.Count - 1} objects in one group; Undo removes it. It uses the prilalor Sign In and prilalor Project already on the canvas. Read the title, then click the buttons on the components in order. Nothing is spent until you click a Render button.");
        string account = keepSignIn ? " It uses the prilalor Sign In already on the canvas."
            : keepProject ? " It uses the prilalor Project already on the canvas, so renders go to that project."
            : " Renders go to the Studio project \"prilalor examples\" (click Create project on prilalor Project if you have none of that name).";
        // The count leaves out the group itself, which was appended to objects last.
        return new Outcome(true, $"Inserted {example.Title}: {objects.Count - 1} objects in one group; Undo removes it.{account} Read the title, then click the buttons on the components in order. Nothing is spent until you click a Render button.");
    }

    /// This machine's Grasshopper component for the example's one: by its id first, then by its name.
    private static IGH_Component? BuiltIn(ExampleComponent c, out string why)
    {
        // The id is tried first; the name lookup is the fallback, for when this Grasshopper has no
        // object under that id.
        IGH_ObjectProxy? proxy = Instances.ComponentServer.EmitObjectProxy(c.Id) ?? Instances.ComponentServer.FindObjectByName(c.Name, true, true);
        why = "it was not found in this Grasshopper.";
        if (proxy is null) return null;
        // A proxy found by name can belong to a parameter or another non-component object, which
        // gets its own message.
        if (Instances.ComponentServer.EmitObject(proxy.Guid) is IGH_Component found) return found;
        why = "it is not a component in this Grasshopper.";
        return null;
    }

    /// The first wire endpoint or preset the placed component doesn't actually have — so an example written against another version of prilalor or Grasshopper says which one, by name, instead of failing while it is wired.
    private static string? PortProblem(ExampleDefinition example, Dictionary<string, Placed> placed, List<ExampleWire> wires, List<ExamplePreset> presets)
    {
        foreach (ExampleWire w in wires)
        {
            // Nodes not yet placed are skipped, so the first pass does not report on prilalor
            // components that have not been built yet.
            if (placed.TryGetValue(w.From, out Placed? from) && Output(from.Object, w.Output) is null) return Missing(example, from, "output", w.Output);
            if (placed.TryGetValue(w.To, out Placed? to) && Input(to.Object, w.Input) is null) return Missing(example, to, "input", w.Input);
        }
        foreach (ExamplePreset p in presets)
            if (placed.TryGetValue(p.Node, out Placed? at) && Input(at.Object, p.Input) is null) return Missing(example, at, "input", p.Input);
        return null;
    }

    private static string Missing(ExampleDefinition example, Placed p, string side, string port)
    {
        // Grasshopper's own components are labelled as such, so the user can tell whether their
        // Grasshopper or prilalor lacks the port.
        string name = ExamplePorts.All[p.Node.Component].ClassName is null ? $"Grasshopper's {p.Node.Component}" : p.Node.Component;
        return $"Example {example.Number} needs {name} with an {side} \"{port}\"; this one has none (another version or language?). Nothing was inserted.";
    }

    /// A component's input by name; "" means the object itself when it is a parameter (a panel, slider or button). Null when there is none by that name.
    private static IGH_Param? Input(IGH_DocumentObject o, string name) => o switch
    {
        IGH_Component c => c.Params.Input.FirstOrDefault(p => p.Name == name),
        IGH_Param p when name.Length == 0 => p,
        _ => null,
    };

    private static IGH_Param? Output(IGH_DocumentObject o, string name) => o switch
    {
        IGH_Component c => c.Params.Output.FirstOrDefault(p => p.Name == name),
        IGH_Param p when name.Length == 0 => p,
        _ => null,
    };

    /// A half-inserted example leaves nothing behind.
    private static void Discard(GH_Document doc, IEnumerable<Placed> made)
    {
        foreach (Placed p in made) if (p.Object is GH_DocumentObject gh && ExamplePorts.All[p.Node.Component].ClassName is not null) gh.RemovedFromDocument(doc);
    }

    /// A canvas device for a node: a slider in the author's units (metres → the document's), a button, a Data Recorder, or a panel.
    private static IGH_DocumentObject Special(ExampleNode n, double scale)
    {
        switch (n.Kind)
        {
            case ExampleNodeKind.Slider:
                var unitScale = n.Metres ? scale : 1;                                    // metres on the slider are shown in the document's units
                // A whole-number scale keeps the author's decimals. A fractional one, such as
                // metres to feet, needs at least one decimal or the converted values would round
                // away.
                int decimals = Math.Abs(unitScale - Math.Round(unitScale)) < 1e-9 ? n.Decimals : Math.Max(1, n.Decimals);
                // The bounds are set before the value so that SetSliderValue works within the
                // converted range. Minimum, maximum and value are all rounded to the same
                // decimals.
                var number = new GH_NumberSlider { Slider = { Type = decimals == 0 ? global::Grasshopper.GUI.Base.GH_SliderAccuracy.Integer : global::Grasshopper.GUI.Base.GH_SliderAccuracy.Float, DecimalPlaces = decimals, Maximum = (decimal)Math.Round(n.Maximum * unitScale, decimals), Minimum = (decimal)Math.Round(n.Minimum * unitScale, decimals) } };
                number.SetSliderValue((decimal)Math.Round(n.Value * unitScale, decimals));
                return number;
            case ExampleNodeKind.Button:
                return new GH_ButtonObject();
            case ExampleNodeKind.Recorder:
                return new GH_DataRecorder();
            default:
                var panel = new GH_Panel { UserText = n.Text ?? "" };
                // Panels of the Text kind get a fixed light fill so they stand apart from Note
                // panels.
                if (n.Kind == ExampleNodeKind.Panel) panel.Properties.Colour = Color.FromArgb(255, 0xdb, 0xea, 0xfe);
                return panel;
        }
    }

    /// A preset for what an input is: numbers, integers, text, booleans; other params keep their default.
    private static void Preset(IGH_Param? input, object value, double scale)
    {
        switch (input)
        {
            case Param_Number p:
                p.PersistentData.Clear();
                // Clearing first means the preset replaces whatever default the parameter carried
                // instead of being added next to it.
                p.PersistentData.Append(new GH_Number(Convert.ToDouble(value) * scale));
                break;
            case Param_Integer p:
                p.PersistentData.Clear();
                p.PersistentData.Append(new GH_Integer(Convert.ToInt32(value)));
                break;
            case Param_Boolean p:
                p.PersistentData.Clear();
                p.PersistentData.Append(new GH_Boolean(Convert.ToBoolean(value)));
                break;
            case Param_String p:
                p.PersistentData.Clear();
                p.PersistentData.Append(new GH_String(Convert.ToString(value)!));
                break;
        }
    }

    /// Lays the objects out where the example's layout puts them. Each one is measured by Grasshopper where it can be and estimated elsewhere.
    /// Then the objects are moved so that the top-left of their bounding box sits at a free spot next to the anchor.
    private static void Lay(GH_Document doc, ExampleDefinition example, List<ExampleNode> nodes, Dictionary<string, Placed> placed, RectangleF anchor)
    {
        var measured = new Dictionary<string, (double W, double H)>(StringComparer.Ordinal);
        foreach (Placed p in placed.Values)
        {
            IGH_Attributes? a = p.Object.Attributes;
            // Note and Text panels take the size the example declares, because a new panel's own
            // layout would not reflect it.
            if (a is null || p.Node.Kind is ExampleNodeKind.Note or ExampleNodeKind.Panel)  // panels take the size the example gives them
                measured[p.Node.Id] = ExampleLayout.Estimate(p.Node);
            else
            {
                // The pivot is reset to the origin before the object is measured, so every object
                // is sized from the same starting point.
                a.Pivot = PointF.Empty;
                a.ExpireLayout();
                a.PerformLayout();
                // AtLeast is given Grasshopper's measured size together with the node, so the
                // layout works from what Grasshopper reports here.
                measured[p.Node.Id] = ExampleLayout.AtLeast(p.Node, a.Bounds.Width, a.Bounds.Height);
            }
        }
        // The layout sees only the kept nodes, so a Sign In or Project that was dropped leaves no
        // gap.
        var laid = example with { Nodes = nodes };
        IReadOnlyDictionary<string, CanvasBox> boxes = ExampleLayout.Place(laid, n => measured[n.Id]);
        CanvasBox union = CanvasBox.Union(boxes.Values);
        var placedOnCanvas = doc.Objects
            .Where(o => o.Attributes is not null)
            .Select(o => o.Attributes.Bounds)
            .Select(b => new CanvasBox(b.X, b.Y, b.Width, b.Height))
            .ToList();
        (double left, double top) = ExampleLayout.FreeSpot(new CanvasBox(anchor.X, anchor.Y, anchor.Width, anchor.Height), (union.Width, union.Height), placedOnCanvas);
        foreach (Placed p in placed.Values)
        {
            CanvasBox b = boxes[p.Node.Id];
            // Each box keeps its offset from the union's top-left corner. Coordinates are rounded
            // to whole canvas units.
            MoveTo(p, new PointF((float)Math.Round(left + b.X - union.X), (float)Math.Round(top + b.Y - union.Y)));
        }
    }

    /// Parks an object's top-left at the point (a panel gets the example's size; anything else moves its pivot by its laid-out bounds).
    private static void MoveTo(Placed p, PointF topLeft)
    {
        IGH_Attributes a = p.Object.Attributes;
        if (p.Node.Kind is ExampleNodeKind.Note or ExampleNodeKind.Panel)
        {
            a.Pivot = topLeft;
            // The panel's bounds are set directly, so the example's size wins over the panel's
            // default.
            a.Bounds = new RectangleF(topLeft.X, topLeft.Y, (float)p.Node.Width, (float)p.Node.Height);
        }
        else
        {
            a.ExpireLayout();
            a.PerformLayout();
            RectangleF b = a.Bounds;
            // The pivot rarely sits at an object's top-left, so it is shifted by the gap between
            // the laid-out bounds and the target point. A second layout then moves the bounds to
            // match.
            a.Pivot = new PointF(a.Pivot.X + topLeft.X - b.Left, a.Pivot.Y + topLeft.Y - b.Top);
            a.ExpireLayout();
            a.PerformLayout();
        }
    }
}
