using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Prilalor.Core.Display;

namespace Prilalor.Grasshopper.Display;

/// <summary>
/// A component drawn with a picture area under its body and, when it has canvas actions, its
/// buttons under that. Subclasses size and draw the area; the buttons are laid out, drawn and hit
/// here, so a click on any of them reaches <see cref="ICanvasActions.ClickAction"/> the same way.
/// </summary>
internal abstract class ImageAreaAttributes : GH_ComponentAttributes
{
    /// <summary>Space between the body, the area and the buttons, in canvas units.</summary>
    private const float Margin = 4f;

    private IReadOnlyList<Box> _buttons = [];
    /// <summary>The button the mouse went down on, until it comes up; -1 for none.</summary>
    private int _pressed = -1;

    protected ImageAreaAttributes(IGH_Component owner) : base(owner) { }

    /// <summary>Where the picture is drawn, under the component's body.</summary>
    protected RectangleF Area { get; private set; }

    /// <summary>The picture's size; an empty size leaves no area.</summary>
    protected abstract SizeF AreaSize();

    protected abstract void RenderArea(GH_Canvas canvas, Graphics graphics);

    /// <summary>The buttons: the component's canvas actions, or none.</summary>
    protected virtual IReadOnlyList<CanvasAction> Actions => (Owner as ICanvasActions)?.CanvasActions ?? [];

    /// <summary>Buttons one under another rather than side by side in one strip.</summary>
    protected virtual bool Rows => false;

    /// <summary>What a click on button <paramref name="index"/> does.</summary>
    protected virtual void Click(int index) => (Owner as ICanvasActions)?.ClickAction(index);

    protected override void Layout()
    {
        base.Layout();
        RectangleF body = Bounds;
        SizeF size = AreaSize();
        float top = body.Bottom;
        Area = size.Width > 0 && size.Height > 0
            ? new RectangleF(body.X + (body.Width - size.Width) / 2, top + Margin, size.Width, size.Height)
            : new RectangleF(body.X, top, 0, 0);
        RectangleF all = Area.Height > 0 ? RectangleF.Union(body, Area) : body;
        IReadOnlyList<CanvasAction> actions = Actions;
        if (actions.Count == 0)
        {
            _buttons = [];
            Bounds = all;
            return;
        }

        // The buttons span the widest of the body, the area and their own labels.
        float width = Math.Max(Math.Max(body.Width, Area.Width), (float)ActionLayout.MinStripWidth);
        width = Math.Max(width, actions.Max(a => 6f * a.Label.Length + 16f) * (Rows ? 1 : actions.Count));
        float x = body.X + (body.Width - width) / 2;
        top = all.Bottom + Margin;
        float height;
        if (Rows)
        {
            height = (float)ActionLayout.RowsHeight(actions.Count);
            _buttons = ActionLayout.Rows(new Box(x, top, width, height), actions.Count);
        }
        else
        {
            height = (float)ActionLayout.StripHeight;
            var strip = new Box(x, top + (ActionLayout.StripHeight - ActionLayout.ButtonHeight) / 2, width, ActionLayout.ButtonHeight);
            _buttons = ActionLayout.Buttons(strip, actions.Count);
        }
        Bounds = RectangleF.Union(all, new RectangleF(x, top, width, height + Margin));
    }

    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);
        if (channel != GH_CanvasChannel.Objects) return;
        if (Area.Width > 0 && Area.Height > 0) RenderArea(canvas, graphics);

        IReadOnlyList<CanvasAction> actions = Actions;
        // Below the text zoom a button is drawn without its label, which would spill past it.
        bool label = canvas.Viewport.Zoom >= ActionLayout.MinTextZoom;
        for (int i = 0; i < _buttons.Count && i < actions.Count; i++)
        {
            RectangleF box = CanvasDraw.ToRect(_buttons[i]);
            GH_Palette palette = actions[i].Style switch
            {
                ActionStyle.Primary => GH_Palette.Black,
                ActionStyle.Secondary => GH_Palette.White,
                _ => GH_Palette.Grey,
            };
            using GH_Capsule capsule = label
                ? GH_Capsule.CreateTextCapsule(box, box, palette, actions[i].Label, (int)ActionLayout.Radius, 0)
                : GH_Capsule.CreateCapsule(box, palette);
            capsule.Render(graphics, false, Owner.Locked, false);
        }
    }

    /// <summary>The enabled button under the mouse, or -1.</summary>
    private int ButtonAt(GH_CanvasMouseEvent e)
    {
        int hit = ActionLayout.Hit(_buttons, e.CanvasX, e.CanvasY);
        IReadOnlyList<CanvasAction> actions = Actions;
        return hit >= 0 && hit < actions.Count && actions[hit].Enabled && !Owner.Locked ? hit : -1;
    }

    /// <summary>A left press on an enabled button holds the mouse until it comes up.</summary>
    public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        int hit = e.Button == MouseButtons.Left ? ButtonAt(e) : -1;
        if (hit < 0) return base.RespondToMouseDown(sender, e);
        _pressed = hit;
        return GH_ObjectResponse.Capture;
    }

    /// <summary>Releasing on the button the press began on clicks it; anywhere else, nothing.</summary>
    public override GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e)
    {
        if (_pressed < 0) return base.RespondToMouseUp(sender, e);
        int pressed = _pressed;
        _pressed = -1;
        if (ButtonAt(e) == pressed) Click(pressed);
        return GH_ObjectResponse.Release;
    }
}
