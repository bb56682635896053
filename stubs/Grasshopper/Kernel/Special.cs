// Stands in for Grasshopper: the canvas devices - value lists, number sliders, buttons, data
// recorders, panels - and groups.
using System.Drawing;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Base;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special;

public enum GH_ValueListMode { CheckList, DropDown, Sequence, Cycle }

/// <summary>One item of a value list: what it shows, and the expression it puts out.</summary>
public class GH_ValueListItem
{
    public GH_ValueListItem(string name, string expression)
    {
        Name = name;
        Expression = expression;
    }

    public string Name { get; set; }
    public string Expression { get; set; }
    public bool Selected { get; set; }

    /// <summary>The expression's value: quoted text as text, a number as a number, true/false as a boolean.</summary>
    public IGH_Goo Value
    {
        get
        {
            // Only quoted text, a number or true/false is recognised, and anything else comes out
            // as its trimmed text; Grasshopper evaluates a value list item's expression with its
            // expression parser, so an expression such as a sum gives its result there but plain
            // text here.
            var text = Expression.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[^1] == '"') return new GH_String(text[1..^1]);
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return new GH_Number(number);
            if (bool.TryParse(text, out var flag)) return new GH_Boolean(flag);
            return new GH_String(text);
        }
    }
}

/// <summary>A list of named values; puts out the selected ones.</summary>
public class GH_ValueList : GH_Param<IGH_Goo>
{
    public GH_ValueList() : base("Value List", "List", "Puts out the named values picked from its list", "Params", "Input", GH_ParamAccess.list) { }

    public override Guid ComponentGuid => new("0239d456-5bd5-46f1-a855-5723eb613df9");
    public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
    public List<GH_ValueListItem> ListItems { get; } = new();
    public GH_ValueListItem? FirstSelectedItem => ListItems.FirstOrDefault(i => i.Selected);
    public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();

    /// <summary>Selects the item named <paramref name="name"/> (a drop-down keeps only that one); false when none is.</summary>
    public bool SelectItem(string name)
    {
        var item = ListItems.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? ListItems.FirstOrDefault(i => string.Equals(i.Value.ToString(), name, StringComparison.OrdinalIgnoreCase));
        if (item == null) return false;
        if (ListMode == GH_ValueListMode.CheckList) item.Selected = !item.Selected;
        else foreach (var i in ListItems) i.Selected = i == item;
        return true;
    }

    protected override void CollectVolatileData_Custom()
    {
        foreach (var item in SelectedItems) m_data.Append(item.Value);
    }

    public override void CreateAttributes() => m_attributes = new ValueListAttributes(this);

    public override bool Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetInt32("ListMode", (int)ListMode);
        writer.SetInt32("ListCount", ListItems.Count);
        for (var i = 0; i < ListItems.Count; i++)
        {
            var chunk = writer.CreateChunk("ListItem", i);
            chunk.SetString("Name", ListItems[i].Name);
            chunk.SetString("Expression", ListItems[i].Expression);
            chunk.SetBoolean("Selected", ListItems[i].Selected);
        }
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        base.Read(reader);
        ListMode = (GH_ValueListMode)reader.GetInt32("ListMode");
        ListItems.Clear();
        for (var i = 0; i < reader.GetInt32("ListCount"); i++)
            if (reader.FindChunk("ListItem", i) is { } chunk)
                ListItems.Add(new GH_ValueListItem(chunk.GetString("Name"), chunk.GetString("Expression")) { Selected = chunk.GetBoolean("Selected") });
        return true;
    }

    private sealed class ValueListAttributes(GH_ValueList owner) : GH_FloatingParamAttributes(owner)
    {
        private float Width => Math.Min(220f, Math.Max(80f, owner.ListItems.Select(i => 6f * i.Name.Length).DefaultIfEmpty(0).Max() + 36f));

        protected override void Layout()
        {
            var rows = owner.ListMode == GH_ValueListMode.CheckList ? Math.Max(1, owner.ListItems.Count) : 1;
            Bounds = new RectangleF(Pivot, new SizeF(Width, 22f * rows));
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            var shown = owner.ListMode == GH_ValueListMode.CheckList
                ? string.Join("\n", owner.ListItems.Select(i => (i.Selected ? "[x] " : "[ ] ") + i.Name))
                : owner.FirstSelectedItem?.Name ?? "(none)";
            DrawBox(graphics, Bounds, PaletteOf(owner), shown + " ▾");
        }
    }
}

/// <summary>A slider of numbers between a minimum and a maximum.</summary>
public class GH_NumberSlider : GH_Param<GH_Number>
{
    public GH_NumberSlider() : base("Number Slider", "Slider", "Puts out one number, dragged between two limits", "Params", "Input", GH_ParamAccess.item) { }

    public override Guid ComponentGuid => new("bc0151e6-db7a-4f73-8e60-121fc38ae517");
    public GH_SliderBase Slider { get; } = new();
    public decimal CurrentValue => Slider.Value;

    /// <summary>Sets the value, kept within the range and rounded as the slider rounds.</summary>
    public void SetSliderValue(decimal value)
    {
        value = Math.Max(Slider.Minimum, Math.Min(Slider.Maximum, value));
        Slider.Value = Slider.Type == GH_SliderAccuracy.Float ? Math.Round(value, Slider.DecimalPlaces) : Math.Round(value);
    }

    protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Number((double)Slider.Value));

    public override void CreateAttributes() => m_attributes = new SliderAttributes(this);

    public override bool Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetInt32("Type", (int)Slider.Type);
        writer.SetInt32("Decimals", Slider.DecimalPlaces);
        writer.SetString("Minimum", Slider.Minimum.ToString(CultureInfo.InvariantCulture));
        writer.SetString("Maximum", Slider.Maximum.ToString(CultureInfo.InvariantCulture));
        writer.SetString("Value", Slider.Value.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        base.Read(reader);
        Slider.Type = (GH_SliderAccuracy)reader.GetInt32("Type");
        Slider.DecimalPlaces = reader.GetInt32("Decimals");
        Slider.Minimum = decimal.Parse(reader.GetString("Minimum"), CultureInfo.InvariantCulture);
        Slider.Maximum = decimal.Parse(reader.GetString("Maximum"), CultureInfo.InvariantCulture);
        Slider.Value = decimal.Parse(reader.GetString("Value"), CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// These attributes draw the value but answer no mouse events, so the slider cannot be dragged
    /// on the canvas here as it can in Grasshopper.
    /// </summary>
    private sealed class SliderAttributes(GH_NumberSlider owner) : GH_FloatingParamAttributes(owner)
    {
        protected override void Layout() => Bounds = new RectangleF(Pivot, new SizeF(200f, 20f));

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Objects)
                DrawBox(graphics, Bounds, PaletteOf(owner), $"{owner.NickName}  {owner.Slider.Value.ToString(CultureInfo.InvariantCulture)}");
        }
    }
}

/// <summary>A button: true while it is held down, false otherwise.</summary>
public class GH_ButtonObject : GH_Param<GH_Boolean>
{
    public GH_ButtonObject() : base("Button", "Button", "Puts out true while pressed, else false", "Params", "Input", GH_ParamAccess.item) { }

    public override Guid ComponentGuid => new("d7d4ab72-f18f-497f-bdd2-77318043464e");
    public bool ButtonDown { get; set; }

    /// <summary>
    /// Puts out only true or false; Grasshopper's button puts out expressions that can be set for
    /// its pressed and released states, and gives true and false only until they are changed.
    /// </summary>
    protected override void CollectVolatileData_Custom() => m_data.Append(new GH_Boolean(ButtonDown));

    public override void CreateAttributes() => m_attributes = new ButtonAttributes(this);

    private sealed class ButtonAttributes(GH_ButtonObject owner) : GH_FloatingParamAttributes(owner)
    {
        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Objects) return;
            using var capsule = GH_Capsule.CreateTextCapsule(Bounds, Bounds, owner.ButtonDown ? GH_Palette.Black : GH_Palette.White, owner.NickName);
            capsule.Render(graphics, false, owner.Locked, false);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            owner.ButtonDown = true;
            owner.ExpireSolution(true);
            return GH_ObjectResponse.Capture;
        }

        public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            owner.ButtonDown = false;
            owner.ExpireSolution(true);
            return GH_ObjectResponse.Release;
        }
    }
}

/// <summary>Keeps every value that comes in, solution after solution.</summary>
public class GH_DataRecorder : GH_Param<IGH_Goo>
{
    private readonly List<IGH_Goo> _recorded = new();

    public GH_DataRecorder() : base("Data Recorder", "Rec", "Keeps what comes in, solve after solve", "Params", "Util", GH_ParamAccess.list) { }

    public override Guid ComponentGuid => new("3acc7b24-99b3-41e5-956b-71681c9174f1");
    public int DataLimit { get; set; } = 100;

    /// <summary>
    /// Records on every collection with no way to pause, whereas Grasshopper's data recorder can be
    /// switched off from its menu so that incoming data is not kept.
    /// </summary>
    public override void CollectData()
    {
        base.CollectData();
        _recorded.AddRange(m_data.FlattenData().Where(g => g != null));
        if (_recorded.Count > DataLimit) _recorded.RemoveRange(0, _recorded.Count - DataLimit);
        m_data.Clear();
        foreach (var goo in _recorded) m_data.Append(goo);
    }
}

public class GH_PanelProperties
{
    public Color Colour { get; set; } = Color.FromArgb(255, 255, 250, 90);
}

/// <summary>A panel: shows what comes in and passes it on; with nothing wired, its own text.</summary>
public class GH_Panel : GH_Param<IGH_Goo>
{
    public GH_Panel() : base("Panel", "Panel", "Shows what comes in, or its own text", "Params", "Input", GH_ParamAccess.tree) { }

    public override Guid ComponentGuid => new("16f7fdbb-5f75-4823-aa52-fb52cb1dd7b9");
    public string UserText { get; set; } = "";
    public GH_PanelProperties Properties { get; } = new();

    protected override void CollectVolatileData_Custom()
    {
        if (UserText.Length > 0) m_data.Append(new GH_String(UserText));
    }

    public override void CreateAttributes() => m_attributes = new PanelAttributes(this);

    public override bool Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetString("UserText", UserText);
        writer.SetInt32("Colour", Properties.Colour.ToArgb());
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        base.Read(reader);
        UserText = reader.GetString("UserText");
        Properties.Colour = Color.FromArgb(reader.GetInt32("Colour"));
        return true;
    }

    private sealed class PanelAttributes(GH_Panel owner) : GH_FloatingParamAttributes(owner)
    {
        private SizeF _size = new(160f, 60f);

        public override RectangleF Bounds
        {
            get => base.Bounds;
            set
            {
                base.Bounds = value;
                _size = value.Size;
            }
        }

        protected override void Layout() => base.Bounds = new RectangleF(Pivot, _size);

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires) DrawWires(graphics, owner);
            if (channel != GH_CanvasChannel.Objects) return;
            using (var brush = new SolidBrush(owner.Properties.Colour)) graphics.FillRectangle(brush, Bounds);
            graphics.DrawRectangle(Pens.DimGray, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
            var text = owner.SourceCount > 0 ? string.Join("\n", owner.VolatileData.AllData(false).Select(g => g?.ToString() ?? "<null>")) : owner.UserText;
            graphics.DrawString(text, GH_Canvas.Font, Brushes.Black, RectangleF.Inflate(Bounds, -3, -3));
        }
    }
}

/// <summary>A coloured box around objects, found by their ids.</summary>
public class GH_Group : GH_DocumentObject
{
    public GH_Group() : base("Group", "Group", "A box drawn around objects", "Params", "Util") { }

    public override Guid ComponentGuid => new("e563533c-d60e-4d71-9972-540accf4a4aa");
    public Color Colour { get; set; } = Color.FromArgb(150, 170, 135, 255);
    public List<Guid> ObjectIDs { get; } = new();

    public void AddObject(Guid id)
    {
        if (!ObjectIDs.Contains(id)) ObjectIDs.Add(id);
    }

    public override void CreateAttributes() => m_attributes = new GroupAttributes(this);

    public override bool Write(GH_IWriter writer)
    {
        base.Write(writer);
        writer.SetInt32("Colour", Colour.ToArgb());
        writer.SetInt32("ID_Count", ObjectIDs.Count);
        for (var i = 0; i < ObjectIDs.Count; i++) writer.SetGuid("ID", i, ObjectIDs[i]);
        return true;
    }

    public override bool Read(GH_IReader reader)
    {
        base.Read(reader);
        Colour = Color.FromArgb(reader.GetInt32("Colour"));
        ObjectIDs.Clear();
        for (var i = 0; i < reader.GetInt32("ID_Count"); i++) ObjectIDs.Add(reader.GetGuid("ID", i));
        return true;
    }

    private sealed class GroupAttributes(GH_Group group) : GH_Attributes<GH_Group>(group)
    {
        private IEnumerable<RectangleF> Members() =>
            Owner.ObjectIDs.Select(id => Owner.OnPingDocument()?.FindObject(id, true)?.Attributes?.Bounds).OfType<RectangleF>();

        protected override void Layout()
        {
            var members = Members().ToList();
            if (members.Count == 0) return;
            var box = members.Aggregate(RectangleF.Union);
            box.Inflate(10, 10);
            Bounds = new RectangleF(box.X, box.Y - 16, box.Width, box.Height + 16);
        }

        /// <summary>
        /// Never pickable here, so clicking inside a group never selects it, whereas in Grasshopper
        /// a group can be selected by clicking on it.
        /// </summary>
        public override bool IsPickRegion(PointF point) => false;

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel != GH_CanvasChannel.Groups) return;
            using (var brush = new SolidBrush(Owner.Colour)) graphics.FillRectangle(brush, Bounds);
            graphics.DrawString(Owner.NickName, GH_Canvas.Font, Brushes.Black, Bounds.X + 4, Bounds.Y + 2);
        }
    }
}
