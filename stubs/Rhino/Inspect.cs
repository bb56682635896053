// Stands in for a person at Rhino's panels and dialogs: typed commands that show what an open panel or dialog holds
// and press, pick, type, tick, drag or key in it through the Eto platform stand-in's Inspector (stubs/EtoPlatform). A modal
// dialog reads the next typed lines while it waits, as Rhino's window would take the person's clicks.
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.StandIn;
using Rhino.UI;

namespace RhinoStandIn;

internal static class Inspect
{
    internal static Type? Inspector => UiPlatform.Assembly?.GetType("Eto.StandIn.Inspector");

    /// <summary>Panels are shown in a window in Rhino, so they load as they are made; a modal dialog takes typed lines.</summary>
    internal static void Start(Eto.Forms.Application app)
    {
        var make = Host.CreatePanel;
        var platform = UiPlatform.Assembly!.GetType("Eto.StandIn.StandInPlatform", true)!;
        var load = platform.GetMethod("Load")!;
        Host.CreatePanel = (type, serial) =>
        {
            var made = make(type, serial);
            if (made is Eto.Forms.Control control) load.Invoke(null, [control]);
            return made;
        };
        Action<Eto.Widget> shown = widget =>
        {
            if (widget is Eto.Forms.Dialog or Eto.Forms.CommonDialog) app.AsyncInvoke(() => Answer(app, widget));
        };
        platform.GetEvent("Shown")!.AddEventHandler(null, shown);
    }

    /// <summary>
    /// Runs a typed line while the dialog is open, then waits its turn in the UI queue again, so the dialog's own wait
    /// sees an answer between lines; at the end of input it is cancelled.
    /// </summary>
    private static void Answer(Eto.Forms.Application app, Eto.Widget dialog)
    {
        if (!Open().Contains(dialog)) return;
        var line = TypedInput.ReadLine("Dialog");
        if (line is null)
        {
            Call("Close", dialog);
            return;
        }
        CommandLine.RunScript(line, false);
        app.AsyncInvoke(() => Answer(app, dialog));
    }

    private static List<Eto.Widget> Open()
        => (List<Eto.Widget>)UiPlatform.Assembly!.GetType("Eto.StandIn.StandInPlatform")!.GetField("Open")!.GetValue(null)!;

    /// <summary>The open dialog, menu or window on top (Close puts it away); else the panel shown last.</summary>
    internal static Eto.Widget? Target(RhinoDoc doc, out string? problem)
    {
        problem = null;
        if (Inspector is null)
        {
            problem = "There is no Eto platform, so no panel or dialog is made.";
            return null;
        }
        if (Open().LastOrDefault() is { } top) return top;
        var panel = Panels.GetOpenPanelIds().Select(id => Panels.GetPanel(id, doc)).OfType<Eto.Widget>().LastOrDefault();
        if (panel is null) problem = "No panel or dialog is open.";
        return panel;
    }

    internal static Result Run(string what, Func<object?> act)
    {
        try
        {
            if (act() is string said) RhinoApp.WriteLine(said);
            return Result.Success;
        }
        catch (TargetInvocationException e) when (e.InnerException is ArgumentException)
        {
            RhinoApp.WriteLine($"{what}: {e.InnerException.Message}");
            return Result.Failure;
        }
    }

    internal static object? Call(string method, params object?[] args)
        => Inspector!.GetMethods().First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(null, args);
}

/// <summary>Inspect: what the open dialog or window (or the panel) holds, a control a line, numbered.</summary>
[NoCommand]
internal sealed class InspectCommand : Command
{
    public override string EnglishName => "Inspect";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var target = Inspect.Target(doc, out var problem);
        if (target is null)
        {
            RhinoApp.WriteLine(problem!);
            return Result.Nothing;
        }
        return Inspect.Run(EnglishName, () => Inspect.Call("Show", target));
    }
}

/// <summary>Press control: a click on a button, link, tile or drawn control, named by its number (#4) or text.</summary>
[NoCommand]
internal sealed class PressCommand : Command
{
    public override string EnglishName => "Press";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control to press") is not { Length: > 0 } which) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Press", target, which, Eto.Forms.MouseButtons.Primary));
    }
}

/// <summary>RightClick control: a right-click on a drawn control (a tile's menu).</summary>
[NoCommand]
internal sealed class RightClickCommand : Command
{
    public override string EnglishName => "RightClick";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control to right-click") is not { Length: > 0 } which) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Press", target, which, Eto.Forms.MouseButtons.Alternate));
    }
}

/// <summary>Pick control item: an item of a drop-down, list or segmented control.</summary>
[NoCommand]
internal sealed class PickCommand : Command
{
    public override string EnglishName => "Pick";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control to pick in") is not { Length: > 0 } which || TypedInput.Next("Item") is not { } item) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Pick", target, which, item));
    }
}

/// <summary>Type control "text": replaces the text of a box.</summary>
[NoCommand]
internal sealed class TypeCommand : Command
{
    public override string EnglishName => "Type";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control to type in") is not { Length: > 0 } which || TypedInput.Next("Text") is not { } text) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Type", target, which, text));
    }
}

/// <summary>Tick control: switches a check box.</summary>
[NoCommand]
internal sealed class TickCommand : Command
{
    public override string EnglishName => "Tick";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control to tick") is not { Length: > 0 } which) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Tick", target, which));
    }
}

/// <summary>Click control x,y: a click at a point of a drawn control (a picture in a strip, say).</summary>
[NoCommand]
internal sealed class ClickCommand : Command
{
    public override string EnglishName => "Click";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control to click") is not { Length: > 0 } which || DragCommand.Point(TypedInput.Next("At x,y")) is not { } at) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Click", target, which, at.X, at.Y, Eto.Forms.MouseButtons.Primary));
    }
}

/// <summary>Wheel control x,y notches: the mouse wheel turned over a point of a drawn control (up is positive).</summary>
[NoCommand]
internal sealed class WheelCommand : Command
{
    public override string EnglishName => "Wheel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control to turn the wheel over") is not { Length: > 0 } which || DragCommand.Point(TypedInput.Next("At x,y")) is not { } at
            || !float.TryParse(TypedInput.Next("Notches"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var notches)) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Wheel", target, which, at.X, at.Y, notches));
    }
}

/// <summary>Drag control x0,y0 x1,y1: the mouse pressed at one point of a drawn control, moved to the other and let go.</summary>
[NoCommand]
internal sealed class DragCommand : Command
{
    public override string EnglishName => "Drag";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control to drag on") is not { Length: > 0 } which
            || Point(TypedInput.Next("From x,y")) is not { } from || Point(TypedInput.Next("To x,y")) is not { } to) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Drag", target, which, from, to));
    }

    internal static Eto.Drawing.PointF? Point(string? text)
        => text?.Split(',') is [var x, var y] && float.TryParse(x, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var px)
           && float.TryParse(y, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var py) ? new Eto.Drawing.PointF(px, py) : null;
}

/// <summary>Key control key: a key pressed on a control, e.g. Key #10 Escape, Key #10 Control+Z.</summary>
[NoCommand]
internal sealed class KeyCommand : Command
{
    public override string EnglishName => "Key";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Inspect.Target(doc, out var problem) is not { } target) { RhinoApp.WriteLine(problem!); return Result.Nothing; }
        if (TypedInput.Next("Control") is not { Length: > 0 } which || TypedInput.Next("Key") is not { Length: > 0 } key) return Result.Cancel;
        return Inspect.Run(EnglishName, () => Inspect.Call("Key", target, which, key));
    }
}

/// <summary>Close: closes the dialog or window on top, dismisses a menu, or cancels a file dialog.</summary>
[NoCommand]
internal sealed class CloseCommand : Command
{
    public override string EnglishName => "Close";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        => Inspect.Run(EnglishName, () => Inspect.Inspector is null ? "Nothing is open." : Inspect.Call("Close", [null]));
}
