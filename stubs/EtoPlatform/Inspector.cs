// Stands in for the Eto platform that Rhino supplies to plug-ins: what a person sees and does, as typed commands.
using System.Reflection;
using System.Text;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.StandIn;

/// <summary>
/// Lists what an open window, dialog, panel or menu holds, and acts on it as a person would:
/// press, pick, type, tick, click, key. A control is named by its number in the listing
/// ("#4" or "4") or by its text (a label, a button's text, or text drawn on a drawn control).
/// Each action raises the events Eto raises for it and returns what it did; a name that
/// finds nothing, or a disabled control, throws an ArgumentException saying so.
/// </summary>
public static class Inspector
{
    /// <summary>One row of a listing.</summary>
    public sealed record Entry(int Index, int Depth, Widget Widget, string Kind, string Text, string Value, bool Enabled, IReadOnlyList<(string Text, RectangleF Bounds)> Drawn);

    /// <summary>The topmost open thing: a context menu, a dialog waiting, else the last window shown.</summary>
    public static Widget? Top => StandInPlatform.Open.LastOrDefault();

    public static IReadOnlyList<Entry> List(Widget root)
    {
        var list = new List<Entry>();
        Walk(root, 0, true, list);
        return list;
    }

    /// <summary>The listing as text, one control a line, indented under what holds it.</summary>
    public static string Show(Widget? root = null)
    {
        root ??= Top;
        if (root == null) return "(nothing open)";
        var text = new StringBuilder();
        foreach (var e in List(root))
        {
            text.Append(new string(' ', e.Depth * 2)).Append('#').Append(e.Index).Append(' ').Append(e.Kind);
            if (e.Text.Length > 0) text.Append(" \"").Append(e.Text).Append('"');
            if (e.Value.Length > 0) text.Append(' ').Append(e.Value);
            if (!e.Enabled) text.Append(" (disabled)");
            text.AppendLine();
        }
        return text.ToString().TrimEnd();
    }

    static void Walk(Widget widget, int depth, bool enabled, List<Entry> list)
    {
        switch (widget)
        {
            case Menu menu:
                foreach (var item in menu is ContextMenu c ? c.Items : ((ButtonMenuItem)menu).Items)
                {
                    if (item is SeparatorMenuItem || !item.Visible) continue;
                    var value = item is CheckMenuItem check ? (check.Checked ? "[x]" : "[ ]") : "";
                    list.Add(new Entry(list.Count + 1, depth, item, Kind(item), item.Text.Replace("&", ""), value, enabled && item.Enabled, []));
                    if (item is ButtonMenuItem { Items.Count: > 0 } sub) Walk(sub, depth + 1, enabled && item.Enabled, list);
                }
                return;
            case CommonDialog dialog:
                var files = (Handler.Of(dialog) as FileDialogHandler)?.Filters.Select(f => f.Name + " (" + string.Join(";", f.Extensions) + ")");
                list.Add(new Entry(list.Count + 1, depth, dialog, Kind(dialog), (dialog as FileDialog)?.Title ?? "",
                    (files == null ? "" : "[" + string.Join(" | ", files) + "] ") + "type a path (several split by ';') or press Cancel", true, []));
                return;
            case Control control:
                if (!control.Visible) return;
                enabled &= control.Enabled;
                if (Shown(control) is { } entry)
                {
                    list.Add(entry with { Index = list.Count + 1, Depth = depth, Enabled = enabled });
                    depth++;
                }
                if (control is Expander { Expanded: false } expander)
                {
                    if (expander.Header != null) Walk(expander.Header, depth, enabled, list);
                    return;
                }
                if (control is Container container)
                    foreach (var child in container.Controls.Where(c => c != null)) Walk(child, depth, enabled, list);
                return;
        }
    }

    /// <summary>A control's row, or null for plain layout (and for a text-less label or inert drawing).</summary>
    static Entry? Shown(Control c)
    {
        if (c.GetType() == typeof(Panel) || c is StackLayout or TableLayout or Scrollable or Splitter || c.GetType() == typeof(Container)) return null;
        var own = c switch
        {
            Window w => w.Title,
            Expander { Header: Label header } => header.Text,
            TextControl t => t.Text,
            ListControl l => ItemTexts(l).ElementAtOrDefault(l.SelectedIndex) ?? "",
            _ => OwnText(c) ?? "",
        };
        var value = c switch
        {
            CheckBox box => box.Checked == true ? "[x]" : "[ ]",
            ListControl list => "[" + string.Join(" | ", ItemTexts(list).Select((s, i) => i == list.SelectedIndex ? "*" + s : s)) + "]",
            SegmentedButton seg => "[" + string.Join(" | ", seg.Items.Select((s, i) => seg.SelectedIndexes.Contains(i) ? "*" + s.Text : s.Text)) + "]",
            Slider slider => slider.Value + " of " + slider.MinValue + ".." + slider.MaxValue,
            ImageView { Image: { } image } => "(image " + image.Width + "×" + image.Height + ")",
            Expander expander => expander.Expanded ? "(expanded)" : "(collapsed)",
            _ => OwnValue(c),
        };
        var drawn = c is Drawable d ? Paint(d, out _) : [];
        var texts = drawn.Select(x => x.Text).Where(x => x != own).Distinct().ToList();
        if (texts.Count > 0) value = (value + " drawn: " + string.Join(" · ", texts)).Trim();
        if (own.Length == 0 && value.Length == 0 && (c is Label || !Takes(c))) return null;
        return new Entry(0, 0, c, Kind(c), own, value, true, drawn);
    }

    static string Kind(Widget w) => Name(w.GetType()) + (w.GetType().Namespace?.StartsWith("Eto") == true ? "" : ":" + Name(EtoBase(w.GetType())));

    static string Name(Type t) => t.Name.Split('`')[0];

    static Type EtoBase(Type t)
    {
        while (t.Namespace?.StartsWith("Eto") != true) t = t.BaseType!;
        return t;
    }

    /// <summary>The text a control of the code's own kind keeps (a Text property of its own).</summary>
    static string? OwnText(Control c) => c.GetType().Namespace?.StartsWith("Eto") == true ? null
        : c.GetType().GetProperty("Text", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(c) as string;

    /// <summary>A selected index, value or checked state that a control of the code's own kind keeps.</summary>
    static string OwnValue(Control c)
    {
        if (c.GetType().Namespace?.StartsWith("Eto") == true) return "";
        var said = new List<string>();
        foreach (var name in new[] { "SelectedIndex", "Value", "Checked", "Selected", "HasImage" })
        {
            var p = c.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (p?.GetIndexParameters().Length == 0 && (p.PropertyType.IsPrimitive || p.PropertyType.IsEnum || p.PropertyType == typeof(string)))
                said.Add(name + "=" + p.GetValue(c));
        }
        // A picture it holds (a tile's thumbnail, a result) shows as its size.
        if (c.GetType().GetProperty("Image", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)?.GetGetMethod(true)?.Invoke(c, null) is Image image)
            said.Add("Image=" + image.Width + "×" + image.Height);
        return said.Count == 0 ? "" : "(" + string.Join(", ", said) + ")";
    }

    static IEnumerable<string> ItemTexts(ListControl list)
        => (list.DataStore ?? []).Select(item => list.ItemTextBinding?.GetValue(item) ?? item?.ToString() ?? "");

    /// <summary>Whether a control takes input: an Eto input control, or one with mouse or key handlers.</summary>
    static bool Takes(Control c)
        => c is Button or CheckBox or ListControl or SegmentedButton or TextBox or TextArea or Slider or Expander
           || new[] { Control.MouseDownEvent, Control.MouseUpEvent, Control.MouseDoubleClickEvent, Control.KeyDownEvent }
               .Any(key => c.Properties.TryGetValue(key, out var v) && v != null);

    /// <summary>
    /// Paints a drawn control onto a bitmap of its size, with a real Eto Graphics (System.Drawing),
    /// and gives back the text it drew and where. Null bitmap when it has no size.
    /// </summary>
    public static IReadOnlyList<(string Text, RectangleF Bounds)> Paint(Drawable drawable, out Bitmap? bitmap)
    {
        bitmap = null;
        var size = drawable.Size;
        if (size.Width <= 0 || size.Height <= 0) return [];
        bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgba);
        using var graphics = new Graphics(bitmap);
        if (drawable.BackgroundColor.A > 0) graphics.Clear(drawable.BackgroundColor);
        try { ((Drawable.ICallback)((ICallbackSource)drawable).Callback).OnPaint(drawable, new PaintEventArgs(graphics, new RectangleF(size))); }
        catch (Exception e) { Console.Error.WriteLine("Eto stand-in: painting " + drawable.GetType().Name + " failed: " + e); }
        return ((GraphicsHandler)Handler.Of(graphics)!).Texts.ToList();
    }

    /// <summary>Saves what a drawn control paints as a PNG (false when it has no size).</summary>
    public static bool SavePng(Drawable drawable, string file)
    {
        Paint(drawable, out var bitmap);
        if (bitmap == null) return false;
        using (bitmap) bitmap.Save(file, ImageFormat.Png);
        return true;
    }

    /// <summary>Finds a row by "#n"/"n" or by text: a control's text first, then text drawn on it, then the label beside it, then text containing it, then its tooltip.</summary>
    public static (Entry Entry, RectangleF? At) Find(Widget root, string which, Func<Entry, bool>? fits = null)
    {
        var list = List(root);
        fits ??= _ => true;
        var name = which.Trim();
        if (int.TryParse(name.StartsWith("#") ? name.Substring(1) : name, out var index))
        {
            if (index < 1 || index > list.Count) throw new ArgumentException("No control #" + index + " (the listing has " + list.Count + ").");
            return fits(list[index - 1]) ? (list[index - 1], null) : throw new ArgumentException(Said(list[index - 1], "cannot do that to"));
        }
        bool Same(string a) => string.Equals(a.Trim(), name, StringComparison.OrdinalIgnoreCase);
        var found = list.Where(fits).FirstOrDefault(e => Same(e.Text));
        if (found != null) return (found, null);
        foreach (var e in list.Where(fits))
            foreach (var d in e.Drawn)
                if (Same(d.Text)) return (e, d.Bounds);
        // A field named by the label a person reads beside it: the first fitting control in the next rows.
        if (list.FirstOrDefault(e => e.Widget is Label && Same(e.Text)) is { } label
            && list.Skip(label.Index).Take(3).FirstOrDefault(fits) is { } field) return (field, null);
        found = list.Where(fits).FirstOrDefault(e => e.Text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
        if (found != null) return (found, null);
        foreach (var e in list.Where(fits))
            foreach (var d in e.Drawn)
                if (d.Text.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return (e, d.Bounds);
        // Last, an icon without words, by the tip it shows under the pointer.
        found = list.Where(fits).FirstOrDefault(e => e.Widget is Control { ToolTip: { } tip } && tip.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        if (found != null) return (found, null);
        throw new ArgumentException("Nothing called \"" + which + "\" here.");
    }

    static Entry Usable(Entry e) => e.Enabled ? e : throw new ArgumentException("#" + e.Index + " " + e.Kind + " \"" + e.Text + "\" is disabled.");

    static string Said(Entry e, string done) => done + " #" + e.Index + " " + e.Kind + (e.Text.Length > 0 ? " \"" + e.Text + "\"" : "");

    /// <summary>
    /// Presses a button, a menu item, a check box (ticks it), or a drawn control (a click at its
    /// middle, or on the drawn text named; <paramref name="buttons"/> Alternate is a right-click).
    /// On a file dialog, "Cancel" cancels it.
    /// </summary>
    public static string Press(Widget root, string which, MouseButtons buttons = MouseButtons.Primary)
    {
        if (root is CommonDialog dialog)
        {
            ((CommonDialogHandler)Handler.Of(dialog)!).Answer = which.Trim().Equals("cancel", StringComparison.OrdinalIgnoreCase) ? DialogResult.Cancel : DialogResult.Ok;
            return "answered the dialog " + which.Trim();
        }
        var (e, at) = Find(root, which, x => x.Widget is not (Label or Window));
        Usable(e);
        switch (e.Widget)
        {
            case MenuItem item:
                if (item is CheckMenuItem check) check.Checked = !check.Checked;
                CloseMenus();
                item.PerformClick();
                return Said(e, "clicked");
            case Button button:
                Callback<Button.ICallback>(button).OnClick(button, EventArgs.Empty);
                return Said(e, "pressed");
            case CheckBox:
                return Tick(root, "#" + e.Index);
            case Expander expander:
                // A click on its header opens or closes it.
                expander.Expanded = !expander.Expanded;
                return Said(e, expander.Expanded ? "expanded" : "collapsed");
            case Control control:
                var size = control.Size;
                var point = at?.Center ?? new PointF(size.Width / 2f, size.Height / 2f);
                Click(control, point, buttons);
                return Said(e, buttons == MouseButtons.Primary ? "clicked" : "clicked (" + buttons + ")") + " at " + point.X.ToString("0") + "," + point.Y.ToString("0");
        }
        throw new ArgumentException(Said(e, "cannot press"));
    }

    /// <summary>Picks an item (by its text or 0-based number) in a drop-down, list or segmented button, or a text drawn on a drawn control.</summary>
    public static string Pick(Widget root, string which, string item)
    {
        var (e, _) = Find(root, which, x => x.Widget is ListControl or SegmentedButton or Drawable);
        Usable(e);
        int Index(IList<string> texts)
        {
            var i = texts.ToList().FindIndex(t => string.Equals(t.Trim(), item.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0 && int.TryParse(item, out var n)) i = n;
            return i >= 0 && i < texts.Count ? i : throw new ArgumentException("No item \"" + item + "\" in #" + e.Index + " [" + string.Join(" | ", texts) + "].");
        }
        switch (e.Widget)
        {
            case ListControl list:
                var i = Index(ItemTexts(list).ToList());
                list.SelectedIndex = i;
                return Said(e, "picked \"" + ItemTexts(list).ElementAt(i) + "\" in");
            case SegmentedButton seg:
                var s = Index(seg.Items.Select(x => x.Text ?? "").ToList());
                ((SegmentedHandler)Handler.Of(seg)!).Click(s);
                return Said(e, "picked \"" + seg.Items[s].Text + "\" in");
            default:
                var drawn = e.Drawn.ToList();
                var d = drawn[Index(drawn.Select(x => x.Text).ToList())];
                Click((Control)e.Widget, d.Bounds.Center, MouseButtons.Primary);
                return Said(e, "picked \"" + d.Text + "\" in");
        }
    }

    /// <summary>Types into a text box or area (its text becomes <paramref name="text"/>, raising TextChanged); on a file dialog, chooses the path(s).</summary>
    public static string Type(Widget root, string which, string text)
    {
        if (root is CommonDialog dialog)
        {
            var files = text.Split(';').Select(f => f.Trim()).Where(f => f.Length > 0).ToArray();
            if (Handler.Of(dialog) is FileDialogHandler h && files.Length > 0) h.Choose(files);
            else throw new ArgumentException("A file dialog wants a path.");
            return "chose " + string.Join(", ", files);
        }
        var (e, _) = Find(root, which, x => x.Widget is TextBox or TextArea);
        var box = (TextControl)Usable(e).Widget;
        box.Focus();
        box.Text = text;
        return Said(e, "typed into");
    }

    /// <summary>Ticks or unticks a check box or check menu item.</summary>
    public static string Tick(Widget root, string which)
    {
        var (e, _) = Find(root, which, x => x.Widget is CheckBox or CheckMenuItem);
        switch (Usable(e).Widget)
        {
            case CheckBox box:
                box.Checked = box.Checked != true;
                return Said(e, box.Checked == true ? "ticked" : "unticked");
            case CheckMenuItem item:
                return Press(root, "#" + e.Index);
        }
        throw new ArgumentException(Said(e, "cannot tick"));
    }

    /// <summary>A mouse click (enter, move, down, up, leave) at a point in the control named.</summary>
    public static string Click(Widget root, string which, float x, float y, MouseButtons buttons = MouseButtons.Primary)
    {
        var (e, _) = Find(root, which);
        Click((Control)Usable(e).Widget, new PointF(x, y), buttons);
        return Said(e, "clicked") + " at " + x + "," + y;
    }

    /// <summary>A drag with the primary button from one point of the control named to another, in a few moves (a stroke, a box, a pan).</summary>
    public static string Drag(Widget root, string which, PointF from, PointF to)
    {
        var (e, _) = Find(root, which);
        var control = (Control)Usable(e).Widget;
        Mouse(control, "enter", from);
        Mouse(control, "move", from);
        Mouse(control, "down", from, MouseButtons.Primary);
        for (var i = 1; i <= 4; i++)
            Mouse(control, "move", new PointF(from.X + (to.X - from.X) * i / 4, from.Y + (to.Y - from.Y) * i / 4), MouseButtons.Primary);
        Mouse(control, "up", to, MouseButtons.Primary);
        Mouse(control, "leave", to);
        return Said(e, "dragged on") + " from " + from.X + "," + from.Y + " to " + to.X + "," + to.Y;
    }

    /// <summary>The mouse wheel turned over a point of the control named, by notches (up is positive).</summary>
    public static string Wheel(Widget root, string which, float x, float y, float notches)
    {
        var (e, _) = Find(root, which);
        Mouse((Control)Usable(e).Widget, "wheel", new PointF(x, y), MouseButtons.None, notches);
        return Said(e, "turned the wheel " + notches + " over") + " at " + x + "," + y;
    }

    public static void Click(Control control, PointF at, MouseButtons buttons)
    {
        Mouse(control, "enter", at);
        Mouse(control, "move", at);
        Mouse(control, "down", at, buttons);
        Mouse(control, "up", at, buttons);
        Mouse(control, "leave", at);
    }

    /// <summary>One mouse action on a control: enter, move, down, up, leave, double or wheel (wheel: <paramref name="delta"/> notches).</summary>
    public static void Mouse(Control control, string action, PointF at, MouseButtons buttons = MouseButtons.None, float delta = 0)
    {
        var args = new MouseEventArgs(buttons, Keys.None, at, action == "wheel" ? new SizeF(0, delta) : null, 1);
        var cb = Callback<Control.ICallback>(control);
        switch (action)
        {
            case "enter": cb.OnMouseEnter(control, args); break;
            case "move": cb.OnMouseMove(control, args); break;
            case "down": control.Focus(); cb.OnMouseDown(control, args); break;
            case "up": cb.OnMouseUp(control, args); break;
            case "leave": cb.OnMouseLeave(control, args); break;
            case "double": cb.OnMouseDoubleClick(control, args); break;
            case "wheel": cb.OnMouseWheel(control, args); break;
            default: throw new ArgumentException("No mouse action \"" + action + "\" (enter, move, down, up, leave, double, wheel).");
        }
    }

    /// <summary>A key pressed and released on a control, e.g. "Enter", "Escape", "Control+V".</summary>
    public static string Key(Widget root, string which, string key)
    {
        var (e, _) = Find(root, which);
        var control = (Control)Usable(e).Widget;
        var keys = key.Split('+').Aggregate(Keys.None, (all, k) => all | (Keys)Enum.Parse(typeof(Keys), k.Trim(), true));
        control.Focus();
        var cb = Callback<Control.ICallback>(control);
        var down = new KeyEventArgs(keys, KeyEventType.KeyDown, null);
        cb.OnKeyDown(control, down);
        cb.OnKeyUp(control, new KeyEventArgs(keys, KeyEventType.KeyUp, null));
        return Said(e, "pressed " + key + " on");
    }

    /// <summary>Closes a window or dialog (Closing may refuse), dismisses a menu, or cancels a file dialog.</summary>
    public static string Close(Widget? target = null)
    {
        target ??= Top ?? throw new ArgumentException("Nothing is open.");
        switch (target)
        {
            case Window window: window.Close(); return "closed " + Kind(window) + " \"" + window.Title + "\"";
            case ContextMenu menu: ((ContextMenuHandler)Handler.Of(menu)!).Dismiss(); return "dismissed the menu";
            case CommonDialog dialog: ((CommonDialogHandler)Handler.Of(dialog)!).Answer = DialogResult.Cancel; return "cancelled the dialog";
        }
        throw new ArgumentException("Cannot close " + Kind(target) + ".");
    }

    static void CloseMenus()
    {
        foreach (var menu in StandInPlatform.Open.OfType<ContextMenu>().ToList()) ((ContextMenuHandler)Handler.Of(menu)!).Dismiss();
    }

    static T Callback<T>(Widget w) where T : class => (T)((ICallbackSource)w).Callback;
}
