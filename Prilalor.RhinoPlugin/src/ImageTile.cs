using Eto.Drawing;

namespace Prilalor.RhinoPlugin;

/// <summary>A tile that is a picture.</summary>
internal sealed class ImageTile : PickTile
{
    private Image? _image;

    public ImageTile(string id)
    {
        Id = id;
        Height = 64;
    }

    public string Id { get; }

    /// <summary>The picture itself. Setting it repaints.</summary>
    public Image? Image
    {
        get => _image;
        // Assigning the same instance again skips the repaint.
        set { if (ReferenceEquals(_image, value)) return; _image = value; Invalidate(); }
    }

    protected override void Draw(Graphics g, bool hover)
    {
        g.AntiAlias = true;
        var card = new RectangleF(1, 1, Width - 2, Height - 2);
        using var path = GraphicsPath.GetRoundRect(card, 6);

        // Held while its picture loads and after it fails, so a tile is never a hole in the grid.
        g.FillPath(PanelStyle.Faint(0.08f), path);

        // A zero-sized picture is skipped, which also keeps the divisions below off zero.
        if (_image is { Width: > 0, Height: > 0 } image)
        {
            // Cover and centre: it crops, it never stretches.
            float scale = Math.Max(card.Width / image.Width, card.Height / image.Height);
            // This is the source window that fills the card. For a 100×62 card and a 400×200
            // image, scale is max(0.25, 0.31) = 0.31, giving 322×200, so the sides are cropped.
            float w = card.Width / scale, h = card.Height / scale;
            var source = new RectangleF((image.Width - w) / 2, (image.Height - h) / 2, w, h);

            // The clip is undone before the overlays and outline, which must cover the whole card.
            g.SaveTransform();
            g.SetClip(path);
            g.ImageInterpolation = ImageInterpolation.High;
            g.DrawImage(image, source, card);
            g.ResetClip();
            g.RestoreTransform();
        }

        // What is under the pointer, and what is committing to the click.
        if (Pressed) g.FillPath(Color.FromArgb(0, 0, 0, 50), path);
        else if (hover) g.FillPath(Color.FromArgb(255, 255, 255, 30), path);
        Outline(g, card);
    }
}
