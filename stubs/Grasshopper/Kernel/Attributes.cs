// Stands in for Grasshopper: attributes, an object's place and shape on the canvas, how it is drawn
// and how it answers the mouse; for components (params down both sides, the message below), for
// params on a component and for params on their own.
using System.Drawing;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.Kernel
{
    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        private PointF _pivot;

        protected GH_Attributes(T owner) => Owner = owner;

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes? Parent { get; set; }
        public IGH_Attributes GetTopLevel => Parent?.GetTopLevel ?? this;
        public bool IsTopLevel => Parent == null;
        public bool Selected { get; set; }
        public Guid InstanceGuid => Owner.InstanceGuid;
        public virtual RectangleF Bounds { get; set; }

        public virtual PointF Pivot
        {
            get => _pivot;
            set => _pivot = value;
        }

        public void ExpireLayout() { }

        public void PerformLayout() => Layout();

        /// <summary>Works out Bounds from Pivot; a plain box unless overridden.</summary>
        protected virtual void Layout() => Bounds = new RectangleF(Pivot, new SizeF(50, 20));

        public virtual bool IsPickRegion(PointF point) => Bounds.Contains(point);

        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel) => Render(canvas, canvas.Graphics!, channel);

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }

        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;

        /// <summary>A box drawn the way objects are: filled by their state, outlined, and named.</summary>
        internal static void DrawBox(Graphics g, RectangleF box, GH_Palette palette, string? text)
        {
            GH_Capsule.CreateTextCapsule(box, box, palette, text ?? "", 3, 0).Draw(g, palette);
        }

        internal static GH_Palette PaletteOf(IGH_DocumentObject obj) => obj switch
        {
            IGH_ActiveObject { Locked: true } => GH_Palette.Locked,
            IGH_ActiveObject { RuntimeMessageLevel: GH_RuntimeMessageLevel.Error } => GH_Palette.Error,
            IGH_ActiveObject { RuntimeMessageLevel: GH_RuntimeMessageLevel.Warning } => GH_Palette.Warning,
            _ => GH_Palette.Normal,
        };

        /// <summary>Draws a wire from each source into <paramref name="input"/>.</summary>
        internal static void DrawWires(Graphics g, IGH_Param input)
        {
            if (input.Attributes is not { } to) return;
            using var pen = new Pen(Color.FromArgb(150, 0, 0, 0), 2f);
            foreach (var source in input.Sources)
            {
                if (source.Attributes is not { } from) continue;
                g.DrawBezier(pen, new PointF(from.Bounds.Right, Mid(from.Bounds)), new PointF(from.Bounds.Right + 40, Mid(from.Bounds)),
                    new PointF(to.Bounds.Left - 40, Mid(to.Bounds)), new PointF(to.Bounds.Left, Mid(to.Bounds)));
            }
        }

        private static float Mid(RectangleF box) => box.Y + box.Height / 2;
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        private const float Row = 20f;
        private const float MessageHeight = 16f;

        /// <summary>The component's own box, without the message below it.</summary>
        protected RectangleF m_innerBounds;

        public GH_ComponentAttributes(IGH_Component component) : base(component)
        {
            foreach (var p in component.Params.Input.Concat(component.Params.Output)) p.Attributes = new GH_LinkedParamAttributes(p, this);
        }

        private static float TextWidth(string text) => 6f * text.Length + 10f;

        /// <summary>Inputs down the left, the name in the middle, outputs down the right, the message below.</summary>
        protected override void Layout()
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            var rows = Math.Max(1, Math.Max(inputs.Count, outputs.Count));
            var left = inputs.Select(p => TextWidth(p.NickName)).DefaultIfEmpty(8f).Max();
            var right = outputs.Select(p => TextWidth(p.NickName)).DefaultIfEmpty(8f).Max();
            var middle = Math.Max(24f, TextWidth(Owner.NickName));
            m_innerBounds = new RectangleF(Pivot.X, Pivot.Y, left + middle + right, rows * Row);
            Stack(inputs, m_innerBounds.X, left);
            Stack(outputs, m_innerBounds.Right - right, right);
            Bounds = string.IsNullOrEmpty(Owner.Message) ? m_innerBounds
                : new RectangleF(m_innerBounds.X, m_innerBounds.Y, m_innerBounds.Width, m_innerBounds.Height + MessageHeight);
        }

        private void Stack(List<IGH_Param> side, float x, float width)
        {
            for (var i = 0; i < side.Count; i++)
            {
                if (side[i].Attributes == null) side[i].CreateAttributes();
                var height = m_innerBounds.Height / side.Count;
                side[i].Attributes.Bounds = new RectangleF(x, m_innerBounds.Y + i * height, width, height);
                side[i].Attributes.Pivot = new PointF(x + width / 2, m_innerBounds.Y + (i + 0.5f) * height);
            }
        }

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires)
            {
                foreach (var input in Owner.Params.Input) DrawWires(graphics, input);
                return;
            }
            if (channel != GH_CanvasChannel.Objects) return;
            var (fill, edge, ink) = GH_Capsule.Colours(PaletteOf(Owner));
            using (var brush = new SolidBrush(fill)) graphics.FillRectangle(brush, m_innerBounds);
            using (var pen = new Pen(edge)) graphics.DrawRectangle(pen, m_innerBounds.X, m_innerBounds.Y, m_innerBounds.Width, m_innerBounds.Height);
            using var text = new SolidBrush(ink);
            using var near = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center };
            using var far = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
            using var centre = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            foreach (var p in Owner.Params.Input) graphics.DrawString(p.NickName, GH_Canvas.Font, text, p.Attributes.Bounds, near);
            foreach (var p in Owner.Params.Output) graphics.DrawString(p.NickName, GH_Canvas.Font, text, p.Attributes.Bounds, far);
            graphics.DrawString(Owner.NickName, GH_Canvas.Font, text, m_innerBounds, centre);
            if (!string.IsNullOrEmpty(Owner.Message))
                graphics.DrawString(Owner.Message, GH_Canvas.Font, Brushes.Black,
                    new RectangleF(m_innerBounds.X, m_innerBounds.Bottom, m_innerBounds.Width, MessageHeight), centre);
        }
    }

    /// <summary>A param on a component: its component lays it out and draws it.</summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_LinkedParamAttributes(IGH_Param param, IGH_Attributes? parent) : base(param) => Parent = parent;

        protected override void Layout() { }
    }

    /// <summary>A param on its own: a box with its name, and the wires into it.</summary>
    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param param) : base(param) { }

        protected override void Layout() =>
            Bounds = new RectangleF(Pivot, new SizeF(Math.Max(50f, 6f * Owner.NickName.Length + 16f), 20f));

        protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            if (channel == GH_CanvasChannel.Wires) DrawWires(graphics, Owner);
            else if (channel == GH_CanvasChannel.Objects) DrawBox(graphics, Bounds, PaletteOf(Owner), Owner.NickName);
        }
    }
}
