// Stands in for Grasshopper's window: the Grasshopper command of the stand-in Rhino program loads the
// .gha libraries, opens a canvas with a new document, and takes typed canvas commands (place, set,
// wire, click, menu, solve, print, ...) until Close. Namespace Grasshopper.StandIn is the stand-in's
// own; no Grasshopper caller names it.
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Windows.Forms;
using GH_IO.Serialization;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;
using Rhino.Commands;
using Rhino.StandIn;

namespace Grasshopper.StandIn;

/// <summary>Grasshopper: opens the canvas and reads canvas commands until Close.</summary>
public sealed class GrasshopperCommand : Command
{
    private static bool _showing;

    public override string EnglishName => "Grasshopper";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var console = CanvasConsole.Open(RhinoApp.WriteLine);
        // Asked again while the canvas is showing (by a plug-in, say), Grasshopper is already open.
        if (_showing) return Result.Success;
        _showing = true;
        // Asked by a script (a plug-in's button, say), the window opens and the script goes on, as Grasshopper's
        // window does not hold its caller up: the canvas reads typed lines once the command that asked is done.
        if (CommandLine.FromScript > 0 && Host.Post is { } post)
        {
            post(() =>
            {
                _showing = false;
                CommandLine.Run(EnglishName);
            });
            return Result.Success;
        }
        try
        {
            RhinoApp.WriteLine("Grasshopper canvas. Type help for the canvas commands, close to go back to Rhino.");
            // Typed at Rhino's command line, the command stays here and reads canvas lines until
            // close, so Rhino takes no other command meanwhile. Grasshopper's command opens its
            // window and ends at once.
            while (TypedInput.NextLine("Canvas") is { } line && console.Execute(line))
                Host.Pump();
        }
        finally
        {
            _showing = false;
        }
        return Result.Success;
    }
}

/// <summary>The typed commands of the canvas, each run against the canvas's document.</summary>
public sealed class CanvasConsole
{
    /// <summary>Where .gha files are looked for besides the Grasshopper libraries folder: files or folders, ':'-separated.</summary>
    public const string LibrariesVariable = "GRASSHOPPER_STANDIN_LIBRARIES";

    private static bool _loaded;
    private readonly GH_Canvas _canvas;
    private readonly Action<string> _say;

    public CanvasConsole(GH_Canvas canvas, Action<string> say)
    {
        _canvas = canvas;
        _say = say;
    }

    private GH_Document Doc => _canvas.Document!;

    /// <summary>
    /// The canvas as Grasshopper opens: libraries loaded the first time, then the canvas that is
    /// showing, or a new one with a new document.
    /// </summary>
    public static CanvasConsole Open(Action<string> say)
    {
        if (!_loaded)
        {
            _loaded = true;
            // Scheduled solutions fall due while Rhino idles, as they do between Rhino's messages.
            RhinoApp.Idle += (_, _) => RunScheduled();
            var files = LibraryFiles().ToList();
            foreach (var path in files) Load(path, say);
            if (files.Count == 0) say($"No .gha libraries found: list their files or folders in {LibrariesVariable}, or type load <file.gha>.");
        }
        var canvas = Instances.ActiveCanvas ??= new GH_Canvas();
        canvas.Document ??= Instances.DocumentServer.AddNewDocument();
        return new CanvasConsole(canvas, say);
    }

    private static IEnumerable<string> LibraryFiles()
    {
        var places = (Environment.GetEnvironmentVariable(LibrariesVariable) ?? "").Split([':'], StringSplitOptions.RemoveEmptyEntries).ToList();
        places.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "Libraries"));
        foreach (var place in places)
        {
            // Only .gha files lying directly in a listed folder are found, since GetFiles is not
            // asked to search subfolders. Grasshopper also loads libraries kept in subfolders of
            // its Libraries folder.
            if (File.Exists(place)) yield return Path.GetFullPath(place);
            else if (Directory.Exists(place))
                foreach (var file in Directory.GetFiles(place, "*.gha")) yield return Path.GetFullPath(file);
        }
    }

    private static void Load(string path, Action<string> say)
    {
        try
        {
            var errors = Instances.ComponentServer.LoadingErrors.Count;
            var info = Instances.ComponentServer.LoadLibrary(path);
            say(info is null ? $"{Path.GetFileName(path)} did not load (no assembly info, or its loader said Abort)."
                : $"Loaded {info.Name} {info.Version} from {path}.");
            foreach (var error in Instances.ComponentServer.LoadingErrors.Skip(errors)) say("  " + error);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            say($"Unable to load {path}: {(e is System.Reflection.ReflectionTypeLoadException r ? r.LoaderExceptions.FirstOrDefault()?.Message : e.Message)}");
        }
    }

    /// <summary>Runs the scheduled solutions of every open document that have fallen due.</summary>
    public static bool RunScheduled()
    {
        var ran = false;
        foreach (var doc in Instances.DocumentServer.ToList()) ran |= doc.RunScheduled();
        return ran;
    }

    /// <summary>
    /// Lets the host run posted work and scheduled solutions until nothing has happened for half a
    /// second and nothing is due within three, or <paramref name="most"/> has passed.
    /// </summary>
    public static void Settle(TimeSpan most, bool whole = false)
    {
        var end = DateTime.UtcNow + most;
        var quiet = DateTime.UtcNow;
        while (DateTime.UtcNow < end)
        {
            Host.Pump();
            if (RunScheduled()) quiet = DateTime.UtcNow;
            var next = Instances.DocumentServer.Select(d => d.NextScheduled).Where(t => t != null).DefaultIfEmpty(null).Min();
            if (!whole && DateTime.UtcNow - quiet > TimeSpan.FromMilliseconds(500) && (next is null || next > DateTime.UtcNow.AddSeconds(3))) break;
            Thread.Sleep(20);
        }
    }

    /// <summary>Runs one typed line; false when it closes the canvas.</summary>
    public bool Execute(string line)
    {
        var words = TypedInput.Words(line);
        if (words.Count == 0) return true;
        var verb = words[0].ToLowerInvariant();
        var rest = words.Skip(1).ToList();
        try
        {
            switch (verb)
            {
                case "close" or "exit" or "quit": return false;
                case "help": Help(); break;
                case "components": Components(rest.FirstOrDefault()); break;
                case "load": Load(Path.GetFullPath(string.Join(" ", rest)), _say); break;
                case "place": Place(rest); break;
                case "list": List(); break;
                case "set": Set(rest); break;
                case "wire": Wire(rest); break;
                case "unwire": Unwire(rest); break;
                case "click": Click(rest); break;
                case "drag": Drag(rest); break;
                case "menu": Menu(rest); break;
                case "solve": Solve(rest.FirstOrDefault() == "all"); break;
                case "wait": Settle(TimeSpan.FromSeconds(double.Parse(rest.FirstOrDefault() ?? "1", CultureInfo.InvariantCulture)), true); break;
                case "print" or "show": Print(rest); break;
                case "remove": Remove(rest); break;
                case "undo": _say(Doc.UndoServer.Undo() ? "Undone." : "Nothing to undo."); Settle(TimeSpan.FromSeconds(5)); break;
                case "upgrade": Upgrade(); break;
                case "draw": Draw(rest); break;
                case "save": Save(rest); break;
                case "open": OpenFile(rest); break;
                default: _say($"Unknown canvas command \"{words[0]}\". Type help."); break;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _say($"{verb} failed: {e.GetType().Name}: {e.Message}");
        }
        return true;
    }

    private void Help()
    {
        foreach (var text in new[]
                 {
                     "components [filter]            the objects that can be placed",
                     "place <name> [x y]             puts a component or param on the canvas",
                     "list                           what is on the canvas, by number",
                     "set <obj> <input> [value]      sets an input's value (list items with |); no value clears it",
                     "set <list|slider|panel> <value> picks a value list item, sets a slider or a panel's text",
                     "wire <obj>[:output] <obj>[:input]   wires an output into an input",
                     "unwire <obj>:<input>           takes the wires off an input",
                     "click <obj> [button]           clicks a button the object draws on the canvas",
                     "drag <obj> x0 y0 x1 y1         drags the mouse across the object (0-1 across and down its box)",
                     "menu <obj> [item]              lists the object's menu, or clicks an item in it",
                     "solve [all]                    solves what is expired (all: everything)",
                     "wait <seconds>                 lets background work and scheduled solutions run",
                     "print <obj>                    outputs, message, runtime messages and buttons",
                     "remove <obj> | undo | upgrade  edits the document",
                     "draw <file.png> | save <file> | open <file> | load <file.gha> | close",
                     "<obj> is a number from list (#3 or 3), a nickname or a name.",
                 })
            _say("  " + text);
    }

    private void Components(string? filter)
    {
        foreach (var proxy in Instances.ComponentServer.ObjectProxies
                     .Where(p => filter is null ? p.Exposure != GH_Exposure.hidden
                         : (p.Desc.Name + " " + p.Desc.NickName + " " + p.Desc.Category).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                     .OrderBy(p => p.Desc.Category).ThenBy(p => p.Desc.SubCategory.Trim()).ThenBy(p => p.Desc.Name))
            _say($"  {proxy.Desc.Name} ({proxy.Desc.NickName}) · {proxy.Desc.Category}/{proxy.Desc.SubCategory.Trim()}");
    }

    private string Label(IGH_DocumentObject obj) => $"#{Doc.Objects.IndexOf(obj) + 1} {obj.NickName}";

    private IGH_DocumentObject Find(string name)
    {
        var objects = Doc.Objects;
        if (int.TryParse(name.TrimStart('#'), out var number) && number >= 1 && number <= objects.Count) return objects[number - 1];
        return objects.LastOrDefault(o => string.Equals(o.NickName, name, StringComparison.OrdinalIgnoreCase))
            ?? objects.LastOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"Nothing on the canvas is called \"{name}\". Type list.");
    }

    private static IGH_Param Port(IGH_DocumentObject obj, string? name, bool input)
    {
        if (obj is IGH_Param param) return param;
        if (obj is not IGH_Component component) throw new ArgumentException($"{obj.NickName} has no {(input ? "inputs" : "outputs")}.");
        var side = input ? component.Params.Input : component.Params.Output;
        if (name is null && side.Count == 1) return side[0];
        return (int.TryParse(name, out var i) && i >= 0 && i < side.Count ? side[i] : null)
            ?? side.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? side.FirstOrDefault(p => string.Equals(p.NickName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"{obj.NickName} has no {(input ? "input" : "output")} \"{name}\": {string.Join(", ", side.Select(p => p.Name))}.");
    }

    private (IGH_DocumentObject Object, string? Port) Split(string word)
    {
        var at = word.IndexOf(':');
        return at < 0 ? (Find(word), null) : (Find(word[..at]), word[(at + 1)..]);
    }

    private void Place(List<string> words)
    {
        if (words.Count == 0) throw new ArgumentException("Place what? Type components.");
        var at = words.Count >= 3 && float.TryParse(words[^2], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(words[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ? new PointF(x, y) : (PointF?)null;
        var name = string.Join(" ", at is null ? words : words.Take(words.Count - 2));
        // By name first, then by nickname (what shows on the tabs before what is hidden), then by part of a name.
        var proxies = Instances.ComponentServer.ObjectProxies.OrderBy(p => p.Exposure == GH_Exposure.hidden).ToList();
        var proxy = proxies.FirstOrDefault(p => string.Equals(p.Desc.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? proxies.FirstOrDefault(p => string.Equals(p.Desc.NickName, name, StringComparison.OrdinalIgnoreCase))
            ?? proxies.FirstOrDefault(p => p.Desc.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
            ?? throw new ArgumentException($"No object called \"{name}\". Type components.");
        // Each new object goes right of everything there, unless a place is given.
        var right = Doc.Objects.Where(o => o.Attributes != null).Select(o => o.Attributes.Bounds.Right).DefaultIfEmpty(0).Max();
        var obj = _canvas.InstantiateNewObject(proxy.Guid, at ?? new PointF(right + 240, 40), true)!;
        _say($"Placed {Label(obj)} ({obj.Name}).");
        Settle(TimeSpan.FromSeconds(10));
    }

    private void List()
    {
        foreach (var obj in Doc.Objects)
        {
            var level = obj is IGH_ActiveObject a && a.RuntimeMessageLevel != GH_RuntimeMessageLevel.Blank ? $" [{a.RuntimeMessageLevel}]" : "";
            _say($"  {Label(obj)} ({obj.Name}){level}");
        }
        if (Doc.ObjectCount == 0) _say("  The canvas is empty.");
    }

    private void Set(List<string> words)
    {
        if (words.Count == 0) throw new ArgumentException("Set what?");
        var obj = Find(words[0]);
        var value = string.Join(" ", words.Skip(obj is IGH_Component ? 2 : 1));
        IGH_ActiveObject changed;
        // Recorded before the change, so an undo puts back the value there was.
        Doc.UndoUtil.RecordGenericObjectEvent("Set " + obj.NickName, obj);
        switch (obj)
        {
            case GH_ValueList list:
                if (!list.SelectItem(value)) throw new ArgumentException($"{list.NickName} has no item \"{value}\": {string.Join(", ", list.ListItems.Select(i => i.Name))}.");
                changed = list;
                break;
            case GH_NumberSlider slider:
                slider.SetSliderValue(decimal.Parse(value, CultureInfo.InvariantCulture));
                changed = slider;
                break;
            case GH_Panel panel:
                panel.UserText = value;
                changed = panel;
                break;
            default:
                var param = Port(obj, obj is IGH_Component ? words.ElementAtOrDefault(1) : null, true);
                if (param is not IGH_PersistentData data) throw new ArgumentException($"{param.Name} keeps no values of its own.");
                object[] values = value.Length == 0 ? [] : value.Split('|').Select(v => (object)v.Trim()).ToArray();
                if (!data.SetPersistentData(values)) throw new ArgumentException($"\"{value}\" is not a value {param.Name} takes ({param.TypeName}).");
                changed = param;
                break;
        }
        changed.ExpireSolution(true);
        _say($"Set {Label(obj)}.");
        Settle(TimeSpan.FromSeconds(10));
    }

    private void Wire(List<string> words)
    {
        if (words.Count != 2) throw new ArgumentException("wire <obj>[:output] <obj>[:input]");
        var (from, output) = Split(words[0]);
        var (to, input) = Split(words[1]);
        var source = Port(from, output, false);
        var target = Port(to, input, true);
        Doc.UndoUtil.RecordWireEvent("Wire", target);
        target.AddSource(source);
        Doc.NewSolution(false);
        _say($"Wired {from.NickName}.{source.Name} into {to.NickName}.{target.Name}.");
        Settle(TimeSpan.FromSeconds(10));
    }

    private void Unwire(List<string> words)
    {
        var (obj, input) = Split(words.FirstOrDefault() ?? throw new ArgumentException("unwire <obj>:<input>"));
        var target = Port(obj, input, true);
        Doc.UndoUtil.RecordWireEvent("Unwire", target);
        target.RemoveAllSources();
        Doc.NewSolution(false);
        _say($"Took the wires off {obj.NickName}.{target.Name}.");
        Settle(TimeSpan.FromSeconds(10));
    }

    /// <summary>The buttons the object drew when the canvas was last drawn, in drawing order.</summary>
    private List<GH_Capsule> Buttons(IGH_DocumentObject obj)
    {
        _canvas.Refresh();
        return _canvas.CapsulesOf(obj).Where(c => c.Text != null).ToList();
    }

    private void Click(List<string> words)
    {
        var obj = Find(words.FirstOrDefault() ?? throw new ArgumentException("Click what?"));
        var label = string.Join(" ", words.Skip(1));
        var buttons = Buttons(obj);
        var button = label.Length == 0 ? buttons.FirstOrDefault()
            : buttons.FirstOrDefault(b => string.Equals(b.Text, label, StringComparison.OrdinalIgnoreCase))
              ?? buttons.FirstOrDefault(b => b.Text!.StartsWith(label, StringComparison.OrdinalIgnoreCase))
              ?? buttons.FirstOrDefault(b => b.Text!.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0);
        if (button is null)
        {
            _say($"{obj.NickName} shows no button{(label.Length > 0 ? $" \"{label}\"" : "")}. Buttons: {Describe(buttons)}");
            return;
        }
        var point = new PointF(button.Box.X + button.Box.Width / 2, button.Box.Y + button.Box.Height / 2);
        _canvas.MouseDown(point);
        _canvas.MouseUp(point);
        _say($"Clicked [{button.Text}] on {Label(obj)}.");
        Settle(TimeSpan.FromSeconds(10));
    }

    private void Drag(List<string> words)
    {
        var obj = Find(words.FirstOrDefault() ?? throw new ArgumentException("Drag on what?"));
        var at = words.Skip(1).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToList();
        if (at.Count != 4) throw new ArgumentException("drag <obj> x0 y0 x1 y1: fractions of the object's box, from its top-left.");
        _canvas.Refresh();
        var box = obj.Attributes.Bounds;
        PointF Point(float x, float y) => new(box.X + x * box.Width, box.Y + y * box.Height);
        _canvas.MouseDown(Point(at[0], at[1]));
        // A few steps between, as a hand moves the mouse.
        for (var step = 1; step <= 4; step++)
            _canvas.MouseMove(Point(at[0] + (at[2] - at[0]) * step / 4, at[1] + (at[3] - at[1]) * step / 4), MouseButtons.Left);
        _canvas.MouseUp(Point(at[2], at[3]));
        _say($"Dragged across {Label(obj)}.");
        Settle(TimeSpan.FromSeconds(10));
    }

    private static string Describe(List<GH_Capsule> buttons) => buttons.Count == 0 ? "none"
        : string.Join(" ", buttons.Select(b => $"[{b.Text}{(b.Palette is GH_Palette.Grey or GH_Palette.Locked ? " (disabled)" : "")}]"));

    private void Menu(List<string> words)
    {
        var obj = Find(words.FirstOrDefault() ?? throw new ArgumentException("The menu of what?"));
        var wanted = string.Join(" ", words.Skip(1));
        using var menu = new ContextMenuStrip();
        obj.AppendMenuItems(menu);
        var items = menu.Items.OfType<ToolStripMenuItem>().ToList();
        if (wanted.Length == 0)
        {
            foreach (var item in items)
                _say($"  {item.Text}{(item.Enabled ? "" : " (disabled)")}{(item.Checked ? " (checked)" : "")}");
            if (items.Count == 0) _say($"  {obj.NickName} has no menu items of its own.");
            return;
        }
        var chosen = items.FirstOrDefault(i => string.Equals(i.Text, wanted, StringComparison.OrdinalIgnoreCase))
            ?? items.FirstOrDefault(i => i.Text.StartsWith(wanted, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"{obj.NickName}'s menu has no \"{wanted}\": {string.Join(" | ", items.Select(i => i.Text))}.");
        if (!chosen.Enabled)
        {
            _say($"\"{chosen.Text}\" is disabled.");
            return;
        }
        chosen.PerformClick();
        _say($"Chose \"{chosen.Text}\".");
        Settle(TimeSpan.FromSeconds(10));
    }

    private void Solve(bool all)
    {
        Doc.NewSolution(all);
        Settle(TimeSpan.FromSeconds(10));
        var troubled = Doc.Objects.OfType<IGH_ActiveObject>().Count(o => o.RuntimeMessageLevel >= GH_RuntimeMessageLevel.Warning);
        _say($"Solved {Doc.ObjectCount} objects; {troubled} with warnings or errors.");
    }

    private void Print(List<string> words)
    {
        var obj = Find(words.FirstOrDefault() ?? throw new ArgumentException("Print what?"));
        _say($"{Label(obj)} ({obj.Name})");
        static string Show(IGH_Param p)
        {
            var items = p.VolatileData.AllData(false).Select(g => g?.ToString() ?? "<null>").ToList();
            var shown = items.Take(12).Select(t => t.Length > 200 ? t[..200] + "…" : t);
            return $"{p.Name}: " + (items.Count == 0 ? "(empty)" : string.Join(" | ", shown) + (items.Count > 12 ? $" | … {items.Count} in all" : ""));
        }
        switch (obj)
        {
            case IGH_Component component:
                _say("  Inputs: " + string.Join(", ", component.Params.Input.Select(p => p.Name)));
                foreach (var output in component.Params.Output) _say("  " + Show(output));
                if (!string.IsNullOrEmpty(component.Message)) _say($"  Message: {component.Message}");
                break;
            case IGH_Param param:
                _say("  " + Show(param));
                break;
        }
        if (obj is IGH_ActiveObject active)
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark, GH_RuntimeMessageLevel.Blank })
                foreach (var text in active.RuntimeMessages(level)) _say($"  {level}: {text}");
        var buttons = Buttons(obj);
        if (buttons.Count > 0) _say($"  Buttons: {Describe(buttons)}");
    }

    private void Remove(List<string> words)
    {
        var obj = Find(words.FirstOrDefault() ?? throw new ArgumentException("Remove what?"));
        Doc.RemoveObject(obj, true);
        _say($"Removed {obj.NickName}.");
    }

    private void Upgrade()
    {
        var count = 0;
        foreach (var obj in Doc.Objects.ToList())
            foreach (var upgrader in Instances.ComponentServer.Upgraders.Where(u => u.UpgradeFrom == obj.ComponentGuid))
                if (upgrader.Upgrade(obj, Doc) is not null) count++;
        Doc.NewSolution(false);
        _say($"Upgraded {count} objects.");
        Settle(TimeSpan.FromSeconds(10));
    }

    private void Draw(List<string> words)
    {
        var path = Path.GetFullPath(words.Count == 0 ? "canvas.png" : string.Join(" ", words));
        // A first drawing starts the pictures decoding; they are in by the second.
        _canvas.Refresh();
        Settle(TimeSpan.FromSeconds(3));
        var boxes = Doc.Objects.Where(o => o.Attributes != null).Select(o => o.Attributes.Bounds).ToList();
        if (boxes.Count > 0) _canvas.Viewport.Fit(boxes.Aggregate(RectangleF.Union));
        _canvas.Refresh();
        _canvas.Image!.Save(path, ImageFormat.Png);
        _say($"Drew the canvas to {path} ({_canvas.Image.Width} × {_canvas.Image.Height}).");
        foreach (var error in _canvas.PaintErrors) _say("  Drawing " + error);
    }

    private void Save(List<string> words)
    {
        var path = Path.GetFullPath(string.Join(" ", words));
        var archive = new GH_Archive();
        Doc.Write(archive.CreateTopLevelNode("Definition"));
        archive.WriteToFile(path);
        Doc.FilePath = path;
        _say($"Saved {Doc.ObjectCount} objects to {path}.");
    }

    private void OpenFile(List<string> words)
    {
        var path = Path.GetFullPath(string.Join(" ", words));
        var archive = new GH_Archive();
        archive.ReadFromFile(path);
        var doc = Instances.DocumentServer.AddNewDocument();
        doc.FilePath = path;
        doc.Read(archive.GetRootNode);
        // The document the canvas showed stays open, out of sight.
        _canvas.Document?.ChangeContext(GH_DocumentContext.Unloaded);
        _canvas.Document = doc;
        doc.ChangeContext(GH_DocumentContext.Loaded);
        doc.NewSolution(false);
        _say($"Opened {path}: {doc.ObjectCount} objects.");
        Settle(TimeSpan.FromSeconds(10));
    }
}
