/*
 * Puts a ready-made example on the canvas as one group beside this component, chosen by clicking a
 * row on the component or by a press on Insert. Both routes go through Schedule, which defers the
 * actual insertion to a scheduled solution and blocks further inserts until it has run. Insert
 * records the outcome in _done, _doneFor and _failed, then expires the component so SolveInstance
 * shows it in Status and as a warning. _picked is set from the Example input and shared with
 * ExampleRows, which the canvas attributes draw.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Undo;
using Grasshopper.Kernel.Undo.Actions;
using Prilalor.Core;
using Prilalor.Core.Display;
using Prilalor.Core.Examples;
using Prilalor.Grasshopper.Display;

namespace Prilalor.Grasshopper.Components;

/// <summary>prilalor Get Started: puts one of the ready-made examples on the canvas as one group, beside this one, picked by clicking it on the component
/// or through the Example input. Free: inserting an example spends no render credit, and nothing renders until you click one of its buttons.</summary>
public sealed class GetStartedComponent : GH_Component
{
    /// <summary>
    /// _done is the message from the last insert, and _doneFor is the number of the example it
    /// concerns.
    /// </summary>
    string? _done;
    int _doneFor;
    bool _failed;
    /// <summary>
    /// This is true from Schedule until Insert runs; while it is set, further inserts are refused
    /// and every row is disabled.
    /// </summary>
    bool _scheduled;
    string? _inserting;
    readonly RunTrigger _insert = new();
    /// <summary>
    /// It starts at 1 to match the Example input's default of "1".
    /// </summary>
    int _picked = 1;

    public GetStartedComponent() : base(
        "prilalor Get Started",
        "Get Started",
        "Put one of five ready-made prilalor examples on the canvas: massing options sweep, façade study, interior staging, masterplan aerial, sketch to render. "
        + "Free: nothing renders until you click a Render button.",
        "prilalor",
        "       Account")
    {
    }

    public override Guid ComponentGuid => new("b8ef452f-2c00-467c-9625-f3459baf1449");

    public override void CreateAttributes()
    {
        m_attributes = new GetStartedAttributes(this);
    }

    /// <summary>
    /// One row per catalog example: all are disabled while an insert is pending, and only the
    /// picked one is drawn as primary.
    /// </summary>
    internal IReadOnlyList<CanvasAction> ExampleRows => ExampleCatalog.All.Select(e =>
    {
        var label = $"{e.Number}   {e.Name}";
        if (_scheduled) return CanvasAction.Disabled(label);
        return e.Number == _picked ? CanvasAction.Primary(label) : CanvasAction.Secondary(label);
    }).ToList();

    /// <summary>
    /// A click inserts the clicked row without changing _picked, so it can insert an example other
    /// than the highlighted one; an out-of-range index does nothing.
    /// </summary>
    internal void InsertFromCanvas(int index)
    {
        if (index < 0 || index >= ExampleCatalog.All.Count) return;
        var definition = ExampleCatalog.All[index];
        _done = null;
        _doneFor = definition.Number;
        Schedule(definition);
    }

    protected override Bitmap? Icon => Icons.Load("get-started-24.png");

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddTextParameter("Example", "Example",
            $"Which example: 1–{ExampleCatalog.All.Count} or its name ({string.Join(", ", ExampleCatalog.All.Select(e => e.Name))})."
            + " Right-click → Create example list for a drop-down.",
            GH_ParamAccess.item, "1");
        p.AddBooleanParameter("Insert", "Insert",
            "Clicking an example on the component does this; wire a Button here to insert the one Example names from the definition. Each press puts the example "
            + "on the canvas, beside this component, as one group (one Undo removes it).",
            GH_ParamAccess.item, false);
        p[0].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddTextParameter("Status", "Status", "Which example a press inserts, what was inserted, or why not.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        string? example = null;
        var press = false;
        da.GetData(0, ref example);
        da.GetData(1, ref press);

        var trigger = _insert.Update(press, DateTime.UtcNow, out var settling);
        if (settling) OnPingDocument()?.ScheduleSolution((int)RunTrigger.Settle.TotalMilliseconds + 50, _ => ExpireSolution(recompute: false));

        // When the Example matches no catalog entry, the problem becomes the warning and the
        // Status, and nothing is inserted even on a press.
        var definition = ExampleCatalog.Find(example, out var problem);
        if (definition is null)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, problem);
            Message = "";
            da.SetData(0, problem);
            return;
        }

        // A note about another example goes once a different example is picked.
        if (_doneFor != definition.Number && definition.Number != _picked) _done = null;
        // For instance, with a note for example 2 and 2 picked, re-solves keep the note, but
        // switching Example to 3 clears it, and 3 becomes picked.
        _picked = definition.Number;
        // Schedule ignores the press while an earlier insert is still pending.
        if (trigger) Schedule(definition);
        // Only a failed outcome warns; a successful message appears in Status alone.
        if (_done is not null && _failed) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, _done);
        if (Params.Input[1].SourceCount == 0)
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Click an example on this component to put it on the canvas.");
        Message = $"Example {definition.Number}";
        da.SetData(0, _scheduled ? "Inserting " + (_inserting ?? definition.Title) + "…"
            : _done ?? definition.Title + ". Click it on this component to put it on the canvas beside it: " + definition.Explanation.Split('\n')[0]);
    }

    /// <summary>Inserts the example in the next solution, one at a time, and only while this component is still in the document it was scheduled for.</summary>
    void Schedule(ExampleDefinition example)
    {
        // Also returns when the component is in no document.
        if (_scheduled || OnPingDocument() is not { } document) return;
        _scheduled = true;
        _inserting = example.Title;
        // The insertion runs in the scheduled callback, so the document changes between solutions
        // rather than during this one.
        document.ScheduleSolution(1, d => Insert(example, d));
    }

    void Insert(ExampleDefinition example, GH_Document document)
    {
        // The flag is cleared first, so the early return and the failure path still allow the next
        // insert.
        _scheduled = false;
        // The insert is skipped if the component has since left, or moved to another document than
        // the one it was scheduled for.
        if (OnPingDocument() is not { } definition || !ReferenceEquals(definition, document)) return;
        try
        {
            var outcome = ExampleInserter.Insert(document, example, Attributes.Bounds);
            _done = outcome.Message;
            _doneFor = example.Number;
            _failed = !outcome.Inserted;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A failed insert shows as a warning on this component rather than as a crash.
            _done = example.Title + " could not be inserted: " + e.Message;
            _doneFor = example.Number;
            _failed = true;
        }

        // This expires the component so the pending solution solves it again and shows the
        // outcome.
        ExpireSolution(recompute: false);
    }

    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        // The item is enabled only while Example has no source.
        Menu_AppendItem(menu, "Create example list", OnCreateList, Params.Input[0].SourceCount == 0);
    }

    void OnCreateList(object? sender, EventArgs e)
    {
        if (OnPingDocument() is not { } document) return;
        document.ScheduleSolution(5, d =>
        {
            // The check is repeated inside the callback, because a source may have been wired
            // between the click and the callback.
            if (Params.Input[0] is not { } input || input.SourceCount > 0) return;
            var list = ValueLists.Create("Example",
                ExampleCatalog.All.Select(x => ($"{x.Number} · {x.Name}", x.Name)), 0);
            ValueLists.PlaceLeftOf(list, this, input, float.MinValue);
            // The list is added to the document before it is wired in as Example's source.
            document.AddObject(list, false, int.MaxValue);
            input.AddSource(list);
            ExpireSolution(recompute: false);
        });
    }
}
