// Stands in for the Eto platform that Rhino supplies to plug-ins: the controls, windows, menus and timers.
using Eto.Drawing;
using Eto.Forms;

namespace Eto.StandIn;

/// <summary>Runs Eto's Application on the stand-in UI queue.</summary>
public class ApplicationHandler : Handler
{
    public void Attach(object context) => Loop.UiThread ??= Thread.CurrentThread;

    public void Run()
    {
        Attach(null!);
        Callback<Application.ICallback>().OnInitialized((Application)Widget, EventArgs.Empty);
        Loop.RunUntil(() => false);
    }

    public void RunIteration() => Loop.Pump(TimeSpan.Zero);

    public void Quit() => Loop.Quitting = true;

    public void Invoke(Action action) => Loop.Invoke(action);

    public void AsyncInvoke(Action action) => Loop.Post(action);

    /// <summary>No browser here: the address is printed.</summary>
    public void Open(string url) => Console.WriteLine("(open) " + url);

    public bool QuitIsSupported => true;

    public bool IsActive => true;

    public Keys CommonModifier => Keys.Control;

    public Keys AlternateModifier => Keys.Alt;
}

/// <summary>
/// A control: its size (with a plain fallback where nothing was set, as no layout runs), its
/// enabled state and focus, each raising Eto's event when it changes.
/// </summary>
public class ControlHandler : Handler
{
    /// <summary>The size a control takes where neither it nor a parent was given one.</summary>
    public static Size DefaultSize = new(360, 28);

    static Control? _focused;

    int _width = -1, _height = -1;

    Control Control => (Control)Widget;

    ControlHandler? Parent => Of(Control.VisualParent ?? Control.Parent) as ControlHandler;

    public int Width
    {
        get => _width >= 0 ? _width : Parent?.Width ?? DefaultSize.Width;
        set => Resize(value, _height);
    }

    /// <summary>Unset heights: a container fills its parent; anything else takes the default row height.</summary>
    public int Height
    {
        get => _height >= 0 ? _height : Widget is Container && Parent is { } p ? p.Height : Widget is Window ? 700 : DefaultSize.Height;
        set => Resize(_width, value);
    }

    public Size Size
    {
        get => new(Width, Height);
        set => Resize(value.Width, value.Height);
    }

    public Size ClientSize
    {
        get => Size;
        set => Size = value;
    }

    void Resize(int width, int height)
    {
        if (width == _width && height == _height) return;
        _width = width;
        _height = height;
        Callback<Control.ICallback>().OnSizeChanged(Control, EventArgs.Empty);
    }

    public bool Enabled
    {
        get => Get("Enabled", true);
        set { if (Set("Enabled", value)) Callback<Control.ICallback>().OnEnabledChanged(Control, EventArgs.Empty); }
    }

    public bool HasFocus => _focused == Widget;

    public void Focus()
    {
        if (_focused == Widget) return;
        var old = _focused;
        _focused = Control;
        if (old != null && !old.IsDisposed) ((Control.ICallback)((ICallbackSource)old).Callback).OnLostFocus(old, EventArgs.Empty);
        Callback<Control.ICallback>().OnGotFocus(Control, EventArgs.Empty);
    }

    /// <summary>A container passes loading and the like on to what it holds.</summary>
    public bool RecurseToChildren => true;

    public IEnumerable<Control> VisualControls => (Widget as Container)?.Controls ?? [];

    public SizeF GetPreferredSize(SizeF available) => Size;

    public PointF PointToScreen(PointF point) => point;

    public PointF PointFromScreen(PointF point) => point;

    /// <summary>The window the control sits in, found by walking up its parents (Eto's ParentWindow asks here).</summary>
    public Window? GetNativeParentWindow()
    {
        for (Control? c = Control; c != null; c = c.Parent)
            if (c is Window window) return window;
        return null;
    }
}

/// <summary>Text in a label, box, area or button: a change raises TextChanged.</summary>
public class TextHandler : ControlHandler
{
    public string Text
    {
        get => Get("Text", "");
        set { if (Set("Text", value ?? "")) Callback<TextControl.ICallback>().OnTextChanged((TextControl)Widget, EventArgs.Empty); }
    }

    public int TextLength => Text.Length;

    public void Append(string text, bool scrollToCursor) => Text += text;
}

/// <summary>A drop-down or list: its items are Eto's own DataStore; a new selection raises SelectedIndexChanged.</summary>
public class ListHandler : ControlHandler
{
    public int SelectedIndex
    {
        get => Get("SelectedIndex", -1);
        set { if (Set("SelectedIndex", value)) Callback<ListControl.ICallback>().OnSelectedIndexChanged((ListControl)Widget, EventArgs.Empty); }
    }
}

public class CheckBoxHandler : TextHandler
{
    public bool? Checked
    {
        get => Get<bool?>("Checked", false);
        set { if (Set("Checked", value)) Callback<CheckBox.ICallback>().OnCheckedChanged((CheckBox)Widget, EventArgs.Empty); }
    }
}

public class SliderHandler : ControlHandler
{
    public int MaxValue { get => Get("MaxValue", 100); set => Set("MaxValue", value); }

    public int Value
    {
        get => Get("Value", 0);
        set { if (Set("Value", value)) Callback<Slider.ICallback>().OnValueChanged((Slider)Widget, EventArgs.Empty); }
    }
}

public class ExpanderHandler : ControlHandler
{
    public bool Expanded
    {
        get => Get("Expanded", false);
        set { if (Set("Expanded", value)) Callback<Expander.ICallback>().OnExpandedChanged((Expander)Widget, EventArgs.Empty); }
    }
}

/// <summary>A segmented button keeps its items and which of them are selected.</summary>
public class SegmentedHandler : ControlHandler
{
    public readonly List<SegmentedItem> Items = new();
    List<int> _selected = new();

    public void InsertItem(int index, SegmentedItem item) => Items.Insert(index, item);

    public void RemoveItem(int index, SegmentedItem item) => Items.RemoveAt(index);

    public void SetItem(int index, SegmentedItem item) => Items[index] = item;

    public void ClearItems() => Items.Clear();

    public SegmentedSelectionMode SelectionMode { get => Get("SelectionMode", SegmentedSelectionMode.Single); set => Set("SelectionMode", value); }

    public IEnumerable<int> SelectedIndexes
    {
        get => _selected.ToArray();
        set
        {
            var now = (value ?? []).Distinct().OrderBy(i => i).ToList();
            if (now.SequenceEqual(_selected)) return;
            _selected = now;
            Callback<SegmentedButton.ICallback>().OnSelectedIndexesChanged((SegmentedButton)Widget, EventArgs.Empty);
        }
    }

    public int SelectedIndex
    {
        get => _selected.Count > 0 ? _selected[0] : -1;
        set => SelectedIndexes = value < 0 ? [] : [value];
    }

    public void ClearSelection() => SelectedIndexes = [];

    public void SelectAll() => SelectedIndexes = Enumerable.Range(0, Items.Count);

    /// <summary>A click on one segment: selects it as the mode says, then raises the item's and the button's Click.</summary>
    public void Click(int index)
    {
        var item = Items[index];
        var button = (SegmentedButton)Widget;
        if (SelectionMode == SegmentedSelectionMode.Single) SelectedIndex = index;
        else if (SelectionMode == SegmentedSelectionMode.Multiple)
            SelectedIndexes = _selected.Contains(index) ? _selected.Where(i => i != index) : _selected.Append(index);
        ((SegmentedItem.ICallback)((ICallbackSource)item).Callback).OnClick(item, EventArgs.Empty);
        Callback<SegmentedButton.ICallback>().OnItemClicked(button, new SegmentedItemClickEventArgs(item, index));
    }
}

public class SegmentedItemHandler : Handler
{
    SegmentedHandler? Owner => Of(((SegmentedItem)Widget).Parent) as SegmentedHandler;

    public bool Selected
    {
        get => Owner is { } o ? o.SelectedIndexes.Contains(o.Items.IndexOf((SegmentedItem)Widget)) : Get("Selected", false);
        set
        {
            if (Owner is not { } o) { Set("Selected", value); return; }
            var index = o.Items.IndexOf((SegmentedItem)Widget);
            o.SelectedIndexes = value ? o.SelectedIndexes.Append(index) : o.SelectedIndexes.Where(i => i != index);
        }
    }
}

/// <summary>A window: shown, it joins <see cref="StandInPlatform.Open"/>; closing asks Closing and raises Closed.</summary>
public class WindowHandler : ControlHandler
{
    public bool IsClosed;

    public string Title { get => Get("Title", ""); set => Set("Title", value); }

    public float LogicalPixelSize => 1;

    public Screen Screen => Screen.PrimaryScreen;

    public void SetOwner(Window owner) => Values["Owner"] = owner;

    public void BringToFront() { }

    public void SendToBack() { }

    public void Show() => Shown();

    protected void Shown()
    {
        IsClosed = false;
        StandInPlatform.Load((Control)Widget);
        StandInPlatform.Opened(Widget);
        Callback<Control.ICallback>().OnShown((Control)Widget, EventArgs.Empty);
    }

    public void Close()
    {
        var window = (Window)Widget;
        var closing = new System.ComponentModel.CancelEventArgs();
        Callback<Window.ICallback>().OnClosing(window, closing);
        if (closing.Cancel) return;
        IsClosed = true;
        StandInPlatform.Open.Remove(window);
        Callback<Window.ICallback>().OnClosed(window, EventArgs.Empty);
        StandInPlatform.Unload(window);
    }
}

/// <summary>ShowModal shows the dialog and pumps the UI queue until it is closed.</summary>
public class DialogHandler : WindowHandler
{
    public void ShowModal()
    {
        Shown();
        Loop.WaitsForUser();
        Loop.RunUntil(() => IsClosed);
    }

    public async Task ShowModalAsync()
    {
        Shown();
        while (!IsClosed && !Loop.Quitting) await Task.Delay(20);
    }
}

/// <summary>A common dialog waits, pumping the UI queue, until the inspector answers it.</summary>
public class CommonDialogHandler : Handler
{
    public DialogResult? Answer;

    public DialogResult ShowDialog(Window parent)
    {
        Answer = null;
        StandInPlatform.Opened(Widget);
        Loop.WaitsForUser();
        Loop.RunUntil(() => Answer != null);
        StandInPlatform.Open.Remove(Widget);
        return Answer ?? DialogResult.Cancel;
    }
}

/// <summary>An open or save dialog: its filters and the file names the inspector chose.</summary>
public class FileDialogHandler : CommonDialogHandler
{
    public readonly List<FileFilter> Filters = new();

    public void InsertFilter(int index, FileFilter filter) => Filters.Insert(index, filter);

    public void RemoveFilter(int index) => Filters.RemoveAt(index);

    public void ClearFilters() => Filters.Clear();

    public IEnumerable<string> Filenames => Get<string[]>("Filenames", FileName is { Length: > 0 } f ? [f] : []);

    /// <summary>Chooses the files (the first is FileName) and lets ShowDialog return Ok.</summary>
    public void Choose(params string[] files)
    {
        Values["Filenames"] = files;
        Values["FileName"] = files.FirstOrDefault();
        Answer = DialogResult.Ok;
    }

    public string? FileName { get => Get<string?>("FileName", null); set => Set("FileName", value); }
}

/// <summary>Show opens the menu (it joins <see cref="StandInPlatform.Open"/>); the inspector clicks an item or dismisses it.</summary>
public class ContextMenuHandler : Handler
{
    public void Show(Control relativeTo, PointF? location)
    {
        var menu = (ContextMenu)Widget;
        Callback<ContextMenu.ICallback>().OnOpening(menu, EventArgs.Empty);
        foreach (var item in menu.Items) ((MenuItem.ICallback)((ICallbackSource)item).Callback).OnValidate(item, EventArgs.Empty);
        StandInPlatform.Opened(menu);
    }

    public void Dismiss()
    {
        var menu = (ContextMenu)Widget;
        if (!StandInPlatform.Open.Remove(menu)) return;
        Callback<ContextMenu.ICallback>().OnClosing(menu, EventArgs.Empty);
        Callback<ContextMenu.ICallback>().OnClosed(menu, EventArgs.Empty);
    }
}

public class CheckMenuItemHandler : Handler
{
    public bool Checked
    {
        get => Get("Checked", false);
        set { if (Set("Checked", value)) Callback<CheckMenuItem.ICallback>().OnCheckedChanged((CheckMenuItem)Widget, EventArgs.Empty); }
    }
}

/// <summary>A UI timer ticks on a thread-pool timer and raises Elapsed on the UI queue (one tick pending at most).</summary>
public class TimerHandler : Handler
{
    System.Threading.Timer? _timer;
    int _pending;

    public double Interval
    {
        get => Get("Interval", 1.0);
        set { Set("Interval", value); if (_timer != null) Start(); }
    }

    public void Start()
    {
        Stop();
        var ms = Math.Max(1, (int)(Interval * 1000));
        _timer = new System.Threading.Timer(_ => Tick(), null, ms, ms);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    void Tick()
    {
        if (Interlocked.Exchange(ref _pending, 1) == 1) return;
        Loop.Post(() =>
        {
            _pending = 0;
            if (_timer != null) Callback<UITimer.ICallback>().OnElapsed((UITimer)Widget, EventArgs.Empty);
        });
    }

    protected override void Dispose(bool disposing) => Stop();
}

/// <summary>One clipboard for the process: every Clipboard made shares what was put on it.</summary>
public class ClipboardHandler : Handler
{
    static readonly Dictionary<string, object?> Shared = new();

    public ClipboardHandler() => Values = Shared;

    public bool ContainsText => Values.ContainsKey("Text");

    public bool ContainsImage => Values.ContainsKey("Image");

    public void Clear() => Values.Clear();
}

/// <summary>One screen, 1920×1080 at scale 1.</summary>
public class ScreensHandler : Handler
{
    static Screen? _screen;

    public Screen PrimaryScreen => _screen ??= new Screen(Create<Screen.IHandler>());

    public IEnumerable<Screen> Screens => [PrimaryScreen];
}

public class ScreenHandler : Handler
{
    public RectangleF Bounds => new(0, 0, 1920, 1080);

    public RectangleF WorkingArea => new(0, 0, 1920, 1040);

    public float Scale => 1;

    public float RealScale => 1;

    public bool IsPrimary => true;

    public int BitsPerPixel => 32;
}

/// <summary>Eto's thread wrapper: the main thread is the stand-in's UI thread.</summary>
public class ThreadHandler : Handler
{
    Thread? _thread;

    public void Create() { }

    public void CreateCurrent() => _thread = Thread.CurrentThread;

    public void CreateMain() => _thread = Loop.UiThread ?? Thread.CurrentThread;

    public bool IsMain => _thread != null && _thread == (Loop.UiThread ?? _thread);

    public bool IsAlive => _thread?.IsAlive ?? false;
}
