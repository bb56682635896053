// Stands in for Rhino's own commands: a few plain ones that make a model to capture, look at the views, and end the
// session. Each reads its answers from the typed input, as Rhino's command line does. A few stand for what a person
// does without a command: waiting (Wait), dragging a panel out (FloatPanel), clicking in a plug-in's menu (Menu).
using System.Drawing.Imaging;
using System.Globalization;
using System.Xml.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime.Notifications;
using Rhino.StandIn;
using Rhino.UI;

namespace RhinoStandIn;

/// <summary>The answers the built-in commands read.</summary>
internal static class Ask
{
    internal static Point3d? Point(string prompt)
    {
        var text = TypedInput.Next(prompt);
        if (Point3d.TryParse(text, out var point)) return point;
        if (text is { Length: > 0 }) RhinoApp.WriteLine($"\"{text}\" is not a point: type x,y,z.");
        return null;
    }

    internal static double? Number(string prompt)
        => double.TryParse(TypedInput.Next(prompt), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : null;

    internal static string? Word(string prompt) => TypedInput.Next(prompt) is { Length: > 0 } word ? word : null;

    internal static Result Added(RhinoDoc doc, Guid id, string what)
    {
        if (id == Guid.Empty)
        {
            RhinoApp.WriteLine($"No {what} was added.");
            return Result.Failure;
        }
        doc.Views.Redraw();
        RhinoApp.WriteLine($"Added {what} {id}.");
        return Result.Success;
    }
}

/// <summary>Line x0,y0,z0 x1,y1,z1</summary>
internal sealed class LineCommand : Command
{
    public override string EnglishName => "Line";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Ask.Point("Line from") is not { } a || Ask.Point("Line to") is not { } b) return Result.Cancel;
        return Ask.Added(doc, doc.Objects.Add(new LineCurve(a, b), null), "line");
    }
}

/// <summary>Polyline p0 p1 ... then Enter, or Close to close it.</summary>
internal sealed class PolylineCommand : Command
{
    public override string EnglishName => "Polyline";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var points = new List<Point3d>();
        while (true)
        {
            var text = TypedInput.Next(points.Count < 2 ? "Next point" : "Next point ( Close ), Enter to end");
            if (text is null || text.Length == 0 || text.Equals("_Enter", StringComparison.OrdinalIgnoreCase)) break;
            if (text.TrimStart('_').Equals("Close", StringComparison.OrdinalIgnoreCase))
            {
                if (points.Count > 2) points.Add(points[0]);
                break;
            }
            if (Point3d.TryParse(text, out var point)) points.Add(point);
            else RhinoApp.WriteLine($"\"{text}\" is not a point: type x,y,z.");
        }
        if (points.Count < 2) return Result.Cancel;
        return Ask.Added(doc, doc.Objects.Add(new PolylineCurve(points), null), "polyline");
    }
}

/// <summary>Rectangle x0,y0,z x1,y1,z: a closed rectangle in the plane of its first corner.</summary>
internal sealed class RectangleCommand : Command
{
    public override string EnglishName => "Rectangle";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Ask.Point("First corner") is not { } a || Ask.Point("Other corner") is not { } b) return Result.Cancel;
        // The corners keep the first corner's Z and ignore the second's, so the rectangle always
        // lies parallel to the world XY plane. Rhino's own Rectangle draws in the active
        // construction plane instead. For corners 0,0,5 and 4,2,9, this gives 0,0,5 4,0,5 4,2,5
        // 0,2,5 and back to 0,0,5.
        Point3d[] corners = [a, new(b.X, a.Y, a.Z), new(b.X, b.Y, a.Z), new(a.X, b.Y, a.Z), a];
        return Ask.Added(doc, doc.Objects.Add(new PolylineCurve(corners), null), "rectangle");
    }
}

/// <summary>Box x0,y0,z0 x1,y1,z1: a closed box from two opposite corners.</summary>
internal sealed class BoxCommand : Command
{
    public override string EnglishName => "Box";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Here two opposite corners are the whole input, and the box is the axis-aligned bounds of
        // those two points. Rhino's Box instead asks for the two corners of a base rectangle and
        // then a height.
        if (Ask.Point("First corner") is not { } a || Ask.Point("Opposite corner") is not { } b) return Result.Cancel;
        var box = new BoundingBox([a, b]);
        return Brep.CreateFromBox(box) is { } brep ? Ask.Added(doc, doc.Objects.Add(brep, null), "box") : Result.Failure;
    }
}

/// <summary>Import path: reads a DXF's linework into the model.</summary>
internal sealed class ImportCommand : Command
{
    public override string EnglishName => "Import";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (TypedInput.NextLine("File to import") is not { Length: > 0 } path) return Result.Cancel;
        var before = doc.Objects.Count;
        if (!doc.Import(path.Trim().Trim('"')))
        {
            RhinoApp.WriteLine($"Nothing was imported from {path}.");
            return Result.Failure;
        }
        RhinoApp.WriteLine($"Imported {doc.Objects.Count - before} objects.");
        return Result.Success;
    }
}

/// <summary>NamedView Save|Restore|Delete name, or NamedView List.</summary>
internal sealed class NamedViewCommand : Command
{
    public override string EnglishName => "NamedView";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var action = (Ask.Word("NamedView ( Save Restore Delete List )") ?? "").TrimStart('_').ToLowerInvariant();
        if (action == "list")
        {
            foreach (var view in doc.NamedViews) RhinoApp.WriteLine($"  {view.Name}: camera {view.Viewport.CameraLocation} looking {view.Viewport.CameraDirection}");
            if (doc.NamedViews.Count == 0) RhinoApp.WriteLine("No named views.");
            return Result.Success;
        }
        if (action is not ("save" or "restore" or "delete")) return Result.Cancel;
        if (Ask.Word("Name") is not { } name) return Result.Cancel;
        var active = doc.Views.ActiveView;
        switch (action)
        {
            case "save" when active is not null:
                doc.NamedViews.Add(name, active.ActiveViewport.Id);
                RhinoApp.WriteLine($"Named view \"{name}\" saved from {active.ActiveViewport.Name}.");
                return Result.Success;
            case "restore" when active is not null && doc.NamedViews.Restore(doc.NamedViews.FindByName(name), active.ActiveViewport, false):
                active.Redraw();
                RhinoApp.WriteLine($"Named view \"{name}\" restored in {active.ActiveViewport.Name}.");
                return Result.Success;
            case "delete" when doc.NamedViews.Delete(name):
                RhinoApp.WriteLine($"Named view \"{name}\" deleted.");
                return Result.Success;
        }
        RhinoApp.WriteLine($"No named view \"{name}\".");
        return Result.Failure;
    }
}

/// <summary>Views: the views with their size, projection, camera and display mode, then the named views.</summary>
internal sealed class ViewsCommand : Command
{
    public override string EnglishName => "Views";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        foreach (var view in doc.Views)
        {
            var vp = view.ActiveViewport;
            var active = ReferenceEquals(view, doc.Views.ActiveView) ? "*" : " ";
            RhinoApp.WriteLine($"{active} {vp.Name}: {vp.Size.Width}x{vp.Size.Height}, {(vp.IsPerspectiveProjection ? $"perspective {vp.Camera35mmLensLength:0.#} mm" : "parallel")}, " +
                               $"camera {vp.CameraLocation} looking {vp.CameraDirection}, {vp.DisplayMode.EnglishName}");
        }
        foreach (var named in doc.NamedViews) RhinoApp.WriteLine($"  named: {named.Name}");
        return Result.Success;
    }
}

/// <summary>SetActiveViewport name</summary>
internal sealed class SetActiveViewportCommand : Command
{
    public override string EnglishName => "SetActiveViewport";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Ask.Word("Viewport to make active") is not { } name) return Result.Cancel;
        if (doc.Views.Find(name, false) is not { } view)
        {
            RhinoApp.WriteLine($"No view \"{name}\".");
            return Result.Failure;
        }
        doc.Views.ActiveView = view;
        return Result.Success;
    }
}

/// <summary>ViewSize width height: the active viewport's size on screen.</summary>
internal sealed class ViewSizeCommand : Command
{
    public override string EnglishName => "ViewSize";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (doc.Views.ActiveView is not { } view || Ask.Number("Width") is not { } w || Ask.Number("Height") is not { } h || w < 1 || h < 1) return Result.Cancel;
        view.ActiveViewport.Size = new System.Drawing.Size((int)w, (int)h);
        view.Redraw();
        return Result.Success;
    }
}

/// <summary>Camera location target: where the active viewport's camera stands and what it looks at.</summary>
internal sealed class CameraCommand : Command
{
    public override string EnglishName => "Camera";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (doc.Views.ActiveView is not { } view || Ask.Point("Camera location") is not { } at || Ask.Point("Target") is not { } target) return Result.Cancel;
        view.ActiveViewport.SetCameraLocations(target, at);
        view.Redraw();
        return Result.Success;
    }
}

/// <summary>SetDisplayMode name: the active viewport's display mode.</summary>
internal sealed class SetDisplayModeCommand : Command
{
    public override string EnglishName => "SetDisplayMode";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var names = string.Join(" ", DisplayModeDescription.GetDisplayModes().Select(m => m.EnglishName));
        if (doc.Views.ActiveView is not { } view || Ask.Word($"Mode ( {names} )") is not { } name) return Result.Cancel;
        if (DisplayModeDescription.FindByName(name.Replace("Mode=", "")) is not { } found)
        {
            RhinoApp.WriteLine($"No display mode \"{name}\".");
            return Result.Failure;
        }
        view.ActiveViewport.DisplayMode = found;
        view.Redraw();
        return Result.Success;
    }
}

/// <summary>ZoomExtents (ZE): the active viewport shows the whole model.</summary>
internal sealed class ZoomExtentsCommand : Command
{
    public override string EnglishName => "ZoomExtents";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        => doc.Views.ActiveView?.ActiveViewport.ZoomExtents() == true ? Result.Success : Result.Nothing;
}

/// <summary>
/// In Rhino, ZE is a command alias for ZoomExtents, not a command. Here it is a command of its own
/// that passes control to ZoomExtents through the command line and returns that command's result.
/// </summary>
internal sealed class ZeCommand : Command
{
    public override string EnglishName => "ZE";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode) => CommandLine.Run("ZoomExtents", doc);
}

/// <summary>ViewCaptureToFile path [width height]: the active view as a PNG, drawn as a capture.</summary>
internal sealed class ViewCaptureToFileCommand : Command
{
    public override string EnglishName => "ViewCaptureToFile";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (doc.Views.ActiveView is not { } view || TypedInput.Next("File name") is not { Length: > 0 } path) return Result.Cancel;
        var size = view.ActiveViewport.Size;
        if (TypedInput.Pending > 0 && Ask.Number("Width") is { } w && Ask.Number("Height") is { } h) size = new System.Drawing.Size((int)w, (int)h);
        using var bitmap = view.CaptureToBitmap(size);
        // The file is always written as PNG, whatever extension the path has, and the size comes
        // only from typed input with no dialog. Rhino's ViewCaptureToFile instead picks the image
        // format from the file name.
        bitmap.Save(path, ImageFormat.Png);
        RhinoApp.WriteLine($"Saved {bitmap.Width}x{bitmap.Height} capture of {view.ActiveViewport.Name} to {path}.");
        return Result.Success;
    }
}

/// <summary>ScreenCapture path: the active view as the screen shows it, overlays included.</summary>
internal sealed class ScreenCaptureCommand : Command
{
    public override string EnglishName => "ScreenCapture";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (doc.Views.ActiveView is not { } view || TypedInput.Next("File name") is not { Length: > 0 } path) return Result.Cancel;
        using var bitmap = Screen.Draw(view);
        bitmap.Save(path, ImageFormat.Png);
        RhinoApp.WriteLine($"Saved the screen of {view.ActiveViewport.Name} to {path}.");
        return Result.Success;
    }
}

/// <summary>List: the objects, with type, layer, name and state.</summary>
internal sealed class ListCommand : Command
{
    public override string EnglishName => "List";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Every object in the document is listed without asking for a selection. Rhino's List
        // command first prompts for the objects to list and then prints their geometry details.
        foreach (var o in doc.Objects)
        {
            var layer = doc.Layers.FindIndex(o.Attributes.LayerIndex)?.Name ?? "?";
            var state = (o.IsSelected(false) ? " selected" : "") + (o.Attributes.Mode != ObjectMode.Normal ? " " + o.Attributes.Mode.ToString().ToLowerInvariant() : "");
            var picture = o is PictureObject p ? $" picture of {p.FilePath}{(p.EmbeddedBitmap is null ? "" : " (embedded)")}" : "";
            RhinoApp.WriteLine($"  {o.Id} {o.ObjectType} on \"{layer}\"{(o.Attributes.Name is { } n ? $" named \"{n}\"" : "")}{state}{picture}");
        }
        RhinoApp.WriteLine($"{doc.Objects.Count} objects.");
        return Result.Success;
    }
}

/// <summary>Layers: the layer table. Layer name On|Off|Lock|Unlock changes one.</summary>
internal sealed class LayersCommand : Command
{
    public override string EnglishName => "Layers";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        foreach (var layer in doc.Layers.Where(l => !l.IsDeleted))
            RhinoApp.WriteLine($"  {layer.Index}: {layer.Name} {(layer.IsVisible ? "on" : "off")}{(layer.IsLocked ? " locked" : "")}{(layer.Index == doc.Layers.CurrentLayerIndex ? " current" : "")}");
        return Result.Success;
    }
}

internal sealed class LayerCommand : Command
{
    public override string EnglishName => "Layer";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Ask.Word("Layer name") is not { } name || Ask.Word("( On Off Lock Unlock )") is not { } what) return Result.Cancel;
        if (doc.Layers.FindName(name) is not { } layer)
        {
            RhinoApp.WriteLine($"No layer \"{name}\".");
            return Result.Failure;
        }
        switch (what.ToLowerInvariant())
        {
            case "on": layer.IsVisible = true; break;
            case "off": layer.IsVisible = false; break;
            case "lock": layer.IsLocked = true; break;
            case "unlock": layer.IsLocked = false; break;
            default: return Result.Cancel;
        }
        return doc.Layers.Modify(layer, layer.Index, false) ? Result.Success : Result.Failure;
    }
}

internal sealed class SelAllCommand : Command
{
    public override string EnglishName => "SelAll";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var count = doc.Objects.Count(o => o.Select(true) == 1);
        RhinoApp.WriteLine($"{count} objects selected.");
        return Result.Success;
    }
}

internal sealed class SelNoneCommand : Command
{
    public override string EnglishName => "SelNone";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        doc.Objects.UnselectAll();
        return Result.Success;
    }
}

/// <summary>Hide: hides the selected objects.</summary>
internal sealed class HideCommand : Command
{
    public override string EnglishName => "Hide";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // When nothing is selected, this hides nothing and still returns Success. Rhino's Hide
        // instead prompts for the objects to hide when none are preselected.
        foreach (var o in doc.Objects.GetSelectedObjects(false, false).ToList()) doc.Objects.Hide(o.Id, true);
        return Result.Success;
    }
}

/// <summary>Show: shows every hidden object.</summary>
internal sealed class ShowCommand : Command
{
    public override string EnglishName => "Show";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        foreach (var o in doc.Objects.Where(o => o.Attributes.Mode == ObjectMode.Hidden).ToList()) doc.Objects.Show(o.Id, true);
        return Result.Success;
    }
}

/// <summary>Delete: deletes the selected objects.</summary>
internal sealed class DeleteCommand : Command
{
    public override string EnglishName => "Delete";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        foreach (var o in doc.Objects.GetSelectedObjects(false, false).ToList()) doc.Objects.Delete(o, true);
        return Result.Success;
    }
}

/// <summary>Panels: the panels and whether each is open.</summary>
internal sealed class PanelsCommand : Command
{
    public override string EnglishName => "Panels";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        foreach (var id in new[] { PanelIds.Layers, PanelIds.ObjectProperties }.Concat(Panels.GetOpenPanelIds()).Distinct())
            RhinoApp.WriteLine($"  {Panels.Caption(id)}: {Where(id, doc)}");
        return Result.Success;
    }

    /// <summary>Closed, open, open beside Layers (in its dock bar), or open floating in a window of its own.</summary>
    internal static string Where(Guid id, RhinoDoc doc)
    {
        if (!Panels.IsPanelVisible(id)) return "closed";
        if (Panels.GetPanel(id, doc) is Eto.Forms.Control { ParentWindow: { } window } && window != RhinoEtoApp.MainWindow)
            return $"open, floating in a {window.Width}x{window.Height} window";
        return id != PanelIds.Layers && Panels.PanelDockBar(id) == Panels.PanelDockBar(PanelIds.Layers) ? "open, docked beside Layers" : "open";
    }
}

/// <summary>FloatPanel name [width height]: moves an open panel into a floating window of that size, as dragging its tab out does.</summary>
internal sealed class FloatPanelCommand : Command
{
    public override string EnglishName => "FloatPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (Ask.Word("Panel") is not { } name) return Result.Cancel;
        var id = Panels.GetOpenPanelIds().FirstOrDefault(p => string.Equals(Panels.Caption(p), name, StringComparison.OrdinalIgnoreCase));
        if (id == Guid.Empty)
        {
            RhinoApp.WriteLine($"No open panel \"{name}\".");
            return Result.Failure;
        }
        Panels.FloatPanel(id, Panels.FloatPanelMode.Show);
        if (TypedInput.Pending > 0 && Ask.Number("Width") is { } w && Ask.Number("Height") is { } h
            && Panels.GetPanel(id, doc) is Eto.Forms.Control { ParentWindow: { } window })
            window.Size = new Eto.Drawing.Size((int)w, (int)h);
        RhinoApp.WriteLine($"{Panels.Caption(id)}: {PanelsCommand.Where(id, doc)}");
        return Result.Success;
    }
}

/// <summary>Menu: the menus of the open toolbar files, with each item's tick as its plug-in says. Menu item runs one.</summary>
internal sealed class MenuCommand : Command
{
    public override string EnglishName => "Menu";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        static string Text(XElement e) => e.Element("text")?.Elements().FirstOrDefault()?.Value ?? "";
        var items = new List<(string Menu, Guid Id, string Text, string Script)>();
        foreach (var file in RhinoApp.ToolbarFiles)
        {
            var root = XDocument.Load(file.Path).Root!;
            var macros = root.Descendants("macro_item").ToDictionary(m => (string?)m.Attribute("guid") ?? "", m => (string?)m.Element("script") ?? "");
            foreach (var menu in root.Descendants("menu"))
                foreach (var item in menu.Elements("menu_item"))
                    items.Add((Text(menu), Guid.Parse((string)item.Attribute("guid")!), Text(item), macros.TryGetValue((string?)item.Element("macro_id") ?? "", out var m) ? m : ""));
        }
        if (TypedInput.Pending > 0)
        {
            var name = Ask.Word("Item");
            var picked = items.FirstOrDefault(i => string.Equals(i.Text, name, StringComparison.OrdinalIgnoreCase));
            if (picked.Text is null)
            {
                RhinoApp.WriteLine($"No menu item \"{name}\".");
                return Result.Failure;
            }
            return RhinoApp.RunScript(picked.Script, true) ? Result.Success : Result.Failure;
        }
        foreach (var menu in items.GroupBy(i => i.Menu))
        {
            RhinoApp.WriteLine($"{menu.Key}:");
            foreach (var item in menu)
            {
                var state = RuiUpdateUi.Refresh(item.Id);
                RhinoApp.WriteLine($"  {(state is null ? "   " : state.Checked ? "[x]" : "[ ]")} {item.Text}{(state is { Enabled: false } ? " (disabled)" : "")}");
            }
        }
        if (items.Count == 0) RhinoApp.WriteLine("No menus: no toolbar file is open.");
        return Result.Success;
    }
}

/// <summary>Notifications: the notification centre's list. Notifications n Confirm|Cancel clicks a button of one.</summary>
internal sealed class NotificationsCommand : Command
{
    public override string EnglishName => "Notifications";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var all = NotificationCenter.Notifications.ToList();
        if (TypedInput.Pending > 0 && Ask.Number("Notification") is { } n && n >= 1 && n <= all.Count)
        {
            var button = Ask.Word("( Confirm Cancel Alternate )") ?? "Confirm";
            all[(int)n - 1].Click(Enum.TryParse<ButtonType>(button, true, out var b) ? b : ButtonType.Confirm);
            return Result.Success;
        }
        for (var i = 0; i < all.Count; i++)
            RhinoApp.WriteLine($"  {i + 1}. {all[i].Title}: {all[i].Description}{(all[i].ConfirmButtonTitle is { } c ? $" [{c}]" : "")}");
        if (all.Count == 0) RhinoApp.WriteLine("No notifications.");
        return Result.Success;
    }
}

/// <summary>Grasshopper: loads the Grasshopper stand-in (stubs/Grasshopper) as a plug-in and runs its own Grasshopper command.</summary>
internal sealed class GrasshopperCommand : Command
{
    public override string EnglishName => "Grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var path = UiPlatform.Find("RHINO_STANDIN_GRASSHOPPER", "Grasshopper.dll", Path.Combine("Grasshopper", "bin", "Debug", "Grasshopper.dll"));
        if (path is null)
        {
            RhinoApp.WriteLine("Grasshopper is not here: build stubs/Grasshopper first.");
            return Result.Failure;
        }
        // Its assembly registers its commands; its Grasshopper command takes this one's place from then on.
        PlugInLoader.LoadFile(path);
        if (CommandLine.Find(EnglishName) is { } own && own != this) return CommandLine.Run(EnglishName, doc);
        RhinoApp.WriteLine($"{Path.GetFileName(path)} has no Grasshopper command.");
        return Result.Failure;
    }
}

/// <summary>Commands: every command there is.</summary>
internal sealed class CommandsCommand : Command
{
    public override string EnglishName => "Commands";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        foreach (var group in CommandLine.Commands.GroupBy(c => c.PlugIn?.Name ?? "Rhino").OrderBy(g => g.Key == "Rhino" ? 0 : 1))
            RhinoApp.WriteLine($"{group.Key}: {string.Join(" ", group.Select(c => c.EnglishName).OrderBy(n => n))}");
        return Result.Success;
    }
}

/// <summary>Wait seconds: lets the UI thread run for a while (sign-in, renders, timers), as a person waiting would.</summary>
[NoCommand]
internal sealed class WaitCommand : Command
{
    public override string EnglishName => "Wait";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var end = DateTime.UtcNow.AddSeconds(Ask.Number("Seconds") ?? 1);
        while (DateTime.UtcNow < end)
        {
            Host.Pump();
            Thread.Sleep(20);
        }
        return Result.Success;
    }
}

internal sealed class ExitCommand : Command
{
    public override string EnglishName => "Exit";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        // Only a flag is set, and Success is returned at once. Rhino's Exit also asks whether to
        // save a modified model before it closes.
        Program.Exiting = true;
        return Result.Success;
    }
}

/// <summary>Open path: a DXF opened as a new model, which becomes the active one.</summary>
internal sealed class OpenCommand : Command
{
    public override string EnglishName => "Open";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (TypedInput.NextLine("File to open") is not { Length: > 0 } path) return Result.Cancel;
        if (RhinoDoc.Open(path.Trim().Trim('"'), out _) is not { } opened)
        {
            RhinoApp.WriteLine($"Unable to open {path}.");
            return Result.Failure;
        }
        opened.Views.ActiveView?.ActiveViewport.ZoomExtents();
        RhinoApp.WriteLine($"Opened {opened.Name}: {opened.Objects.Count} objects.");
        return Result.Success;
    }
}
