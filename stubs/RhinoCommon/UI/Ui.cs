// Stands in for RhinoCommon: Rhino's windows, dialogs, status bar, toolbars and theme (Rhino.UI). Dialogs are answered
// from the stand-in's typed input.
using System.Collections;
using System.Xml.Linq;
using Rhino.StandIn;

namespace Rhino.UI;

public static class RhinoEtoApp
{
    public static Eto.Forms.Window? MainWindow => Host.MainWindow?.Invoke();

    public static Eto.Forms.Window? MainWindowForDocument(RhinoDoc doc) => Host.MainWindow?.Invoke();
}

public enum ShowMessageButton
{
    OK = 0,
    OKCancel = 1,
    AbortRetryIgnore = 2,
    YesNoCancel = 3,
    YesNo = 4,
    RetryCancel = 5,
}

public enum ShowMessageIcon
{
    None = 0,
    Error = 0x10,
    Question = 0x20,
    Exclamation = 0x30,
    Information = 0x40,
}

public enum ShowMessageResult
{
    None = 0,
    OK = 1,
    Cancel = 2,
    Abort = 3,
    Retry = 4,
    Ignore = 5,
    Yes = 6,
    No = 7,
}

public static class Dialogs
{
    public static ShowMessageResult ShowMessage(string message, string title)
        => ShowMessage(message, title, ShowMessageButton.OK, ShowMessageIcon.None);

    /// <summary>The message on the command line, answered by typing a button's name; no answer is the last button.</summary>
    public static ShowMessageResult ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
    {
        ShowMessageResult[] choices = buttons switch
        {
            ShowMessageButton.OKCancel => [ShowMessageResult.OK, ShowMessageResult.Cancel],
            ShowMessageButton.AbortRetryIgnore => [ShowMessageResult.Abort, ShowMessageResult.Retry, ShowMessageResult.Ignore],
            ShowMessageButton.YesNoCancel => [ShowMessageResult.Yes, ShowMessageResult.No, ShowMessageResult.Cancel],
            ShowMessageButton.YesNo => [ShowMessageResult.Yes, ShowMessageResult.No],
            ShowMessageButton.RetryCancel => [ShowMessageResult.Retry, ShowMessageResult.Cancel],
            _ => [ShowMessageResult.OK],
        };
        // Rhino shows a modal message box; this stub prints the message instead and reads the
        // reply from typed input. The first button whose name starts with the reply, ignoring
        // case, is picked, so "y" with YesNoCancel gives Yes, while "x" or no reply gives Cancel.
        RhinoApp.WriteLine($"[{title}] {message}");
        var answer = TypedInput.NextLine("(" + string.Join("/", choices) + ")")?.Trim() ?? "";
        var picked = choices.FirstOrDefault(c => answer.Length > 0 && c.ToString().StartsWith(answer, StringComparison.OrdinalIgnoreCase));
        return picked != ShowMessageResult.None ? picked : choices[choices.Length - 1];
    }
}

public static class StatusBar
{
    private static int _lower, _upper;
    private static string _label = "";

    /// <summary>
    /// Unlike Rhino, which draws this meter in its status bar, the stub only writes a line, ignores
    /// embedLabel and showPercentComplete, and always returns 1.
    /// </summary>
    public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete)
    {
        (_lower, _upper, _label) = (lowerLimit, upperLimit, label);
        RhinoApp.WriteLine($"[progress] {label} ({lowerLimit}..{upperLimit})");
        return 1;
    }

    /// <summary>
    /// The absolute flag is ignored, so position is always read as absolute; in Rhino, false moves
    /// the meter by position from where it stands.
    /// </summary>
    public static int UpdateProgressMeter(int position, bool absolute)
    {
        RhinoApp.WriteLine($"[progress] {_label} {position - _lower}/{_upper - _lower}");
        return 1;
    }

    public static void HideProgressMeter() => RhinoApp.WriteLine($"[progress] {_label} done");
}

/// <summary>A menu item's state, asked of the plug-in when Rhino refreshes its menus.</summary>
public class RuiUpdateUi : EventArgs
{
    private static readonly Dictionary<Guid, (Guid File, Guid Menu, EventHandler<RuiUpdateUi> Callback)> Items = [];

    internal RuiUpdateUi(Guid file, Guid menu, Guid item)
    {
        FileId = file;
        MenuId = menu;
        CommandId = item;
    }

    public Guid FileId { get; }
    public Guid MenuId { get; }
    public Guid CommandId { get; }
    public bool Checked { get; set; }
    public bool Enabled { get; set; } = true;

    public static bool RegisterMenuItem(Guid file, Guid menu, Guid item, EventHandler<RuiUpdateUi> callBack)
    {
        Items[item] = (file, menu, callBack);
        return true;
    }

    /// <summary>Asks a registered item for its state, as a menu refresh does; null when none is registered.</summary>
    public static RuiUpdateUi? Refresh(Guid item)
    {
        if (!Items.TryGetValue(item, out var entry)) return null;
        var state = new RuiUpdateUi(entry.File, entry.Menu, item);
        entry.Callback(null, state);
        return state;
    }
}

public class ToolbarGroup
{
    private bool _visible;

    internal ToolbarGroup(string name) => Name = name;

    public string Name { get; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (value == _visible) return;
            _visible = value;
            RhinoApp.WriteLine($"Toolbar \"{Name}\" {(value ? "shown" : "hidden")}.");
        }
    }
}

public class ToolbarFile
{
    private readonly List<ToolbarGroup> _groups;

    internal ToolbarFile(Guid id, string path, IEnumerable<string> groups)
    {
        Id = id;
        Path = path;
        _groups = groups.Select(g => new ToolbarGroup(g)).ToList();
    }

    public Guid Id { get; }
    public string Path { get; }
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
    public int GroupCount => _groups.Count;

    public ToolbarGroup? GetGroup(int index) => index >= 0 && index < _groups.Count ? _groups[index] : null;

    public ToolbarGroup? GetGroup(string name) => _groups.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>The .rui files Rhino has open.</summary>
public class ToolbarFileCollection : IEnumerable<ToolbarFile>
{
    private readonly List<ToolbarFile> _files = [];

    public int Count => _files.Count;

    public ToolbarFile? FindByPath(string path)
        => _files.FirstOrDefault(f => string.Equals(System.IO.Path.GetFullPath(f.Path), System.IO.Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads a .rui file's id (the root's guid attribute) and its toolbar groups' names.</summary>
    public ToolbarFile? Open(string path)
    {
        try
        {
            var root = XDocument.Load(path).Root!;
            var id = (string?)root.Attribute("guid") ?? (string?)root.Attribute("id");
            var groups = root.Descendants().Where(e => e.Name.LocalName == "tool_bar_group")
                .Select(g => (string?)g.Attribute("name") ?? g.Descendants().FirstOrDefault(t => t.Name.LocalName.StartsWith("locale"))?.Value ?? "")
                .Where(n => n.Length > 0);
            var file = new ToolbarFile(Guid.TryParse(id, out var guid) ? guid : Guid.NewGuid(), path, groups);
            _files.Add(file);
            return file;
        }
        catch (Exception e)
        {
            RhinoApp.WriteLine($"Unable to open toolbar file {path}: {e.Message}");
            return null;
        }
    }

    public IEnumerator<ToolbarFile> GetEnumerator() => _files.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Rhino's colour theme as Eto colours.</summary>
public static class ThemeSettings
{
    public sealed class ContentColors
    {
        internal ContentColors() { }
        public Eto.Drawing.Color Background { get; set; } = Eto.Drawing.Color.FromArgb(240, 240, 240);
    }

    public static ContentColors Content { get; } = new();

    public static event EventHandler? ThemeChanged;

    internal static void RaiseThemeChanged() => ThemeChanged?.Invoke(null, EventArgs.Empty);
}
