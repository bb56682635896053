using Eto.Drawing;
using Prilalor.Core;

namespace Prilalor.RhinoPlugin;

/// <summary>A schematic of one style: flat sky, ground plane, and a known cube — what the look
/// does to a form.</summary>
internal sealed class StyleTileView : PickTile
{
    /// <summary>
    /// The tile owns this font and disposes it with itself, so it must not be handed out to other
    /// controls.
    /// </summary>
    private readonly Font _font = PanelStyle.OwnFont(0f, false);

    public StyleTileView(StyleTile tile)
    {
        Tile = tile;
        Height = 64;
        ToolTip = tile.Hint;
    }

    public StyleTile Tile { get; }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _font.Dispose();
        base.Dispose(disposing);
    }

    protected override void Draw(Graphics g, bool hover)
    {
        g.AntiAlias = true;
        // The one-pixel inset on every side keeps the rounded card and its outline inside the
        // control's bounds.
        var card = new RectangleF(1, 1, Width - 2, Height - 2);

        // The card.
        using (var path = GraphicsPath.GetRoundRect(card, 6))
            g.FillPath(Pressed ? PanelStyle.Faint(0.12f) : hover ? PanelStyle.Faint(0.07f) : PanelStyle.Raised, path);

        // The scene: sky above the horizon, ground below, the cube standing on it.
        const float inset = 4;
        // The scene ends 26 px above the card's bottom, leaving the label band. At Height 64 the
        // card is 62 tall, the view 36, and 22 px remain under it.
        var view = new RectangleF(card.X + inset, card.Y + inset,
            card.Width - inset * 2, card.Height - 26);
        using (var sky = GraphicsPath.GetRoundRect(view, 4))
            g.FillPath(PanelStyle.Rgb(Tile.Sky), sky);

        // The horizon sits at 68% of the view, so the ground takes the lower third.
        float horizon = view.Y + view.Height * 0.68f;
        g.FillRectangle(PanelStyle.Rgb(Tile.Ground),
            new RectangleF(view.X, horizon, view.Width, view.Bottom - horizon - 1));

        // Perspective: toward the horizon the cube narrows and climbs.
        float scale = Math.Min(view.Width * 0.34f, view.Height * 0.9f);
        float depth = view.Height * 0.46f;
        float originX = view.X + view.Width * 0.3f;
        // Both faces stand on the horizon. The side face is 0.6 as wide and 0.55 as tall as the
        // front, which reads as receding.
        var front = new RectangleF(originX, horizon - depth, scale, depth);
        var side = new RectangleF(originX + scale, horizon - depth * 0.55f, scale * 0.6f, depth * 0.55f);

        var mass = PanelStyle.Rgb(Tile.Mass);
        g.FillRectangle(mass, front);
        g.FillRectangle(mass, side);
        // This is translucent black, so the edge darkens whatever mass colour the style uses.
        var edge = Color.FromArgb(0, 0, 0, 70);
        g.DrawRectangle(edge, front);
        g.DrawRectangle(edge, side);

        // The name, under the scene, fitted and centred.
        string label = PanelStyle.Fit(g, _font, Tile.Name, card.Width - 8);
        var size = g.MeasureString(_font, label);
        g.DrawText(_font, PanelStyle.Ink,
            new PointF(card.X + (card.Width - size.Width) / 2,
                      view.Bottom + (card.Bottom - view.Bottom - size.Height) / 2), label);

        // The outline is drawn last so it sits over the fills.
        Outline(g, card);
    }
}
