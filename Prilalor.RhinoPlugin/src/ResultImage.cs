using Eto.Drawing;
using Eto.Forms;
using System;

namespace Prilalor.RhinoPlugin;

/// <summary>
/// A picture that can be looked at properly: fitted in the panel, and a click asks for it full size.
/// Drawn rather than laid out as an Eto Image, because a layout control scales to its widget, not to its
/// aspect ratio, and these are landscape half the time.
/// </summary>
internal sealed class ResultImage : Drawable
{
    Image? _image;
    string _placeholder = "Loading the render…";
    bool _hover;
    bool _playable;
    /// <summary>
    /// Owned font; Dispose releases it.
    /// </summary>
    readonly Font _font = PanelStyle.OwnFont(0, bold: false);

    public int MaxHeight { get; set; } = 400;

    /// <summary>The picture asked to be opened. Raised on a primary click.</summary>
    public event EventHandler? Open;

    public ResultImage()
    {
        Height = 160;
        Cursor = Cursors.Pointer;
        ToolTip = "View full size (double-click)";
        Paint += SafePaint.Wrap(OnPaint);
        SizeChanged += (_, _) => FitHeight();
        MouseEnter += (_, _) => Hover(true);
        MouseLeave += (_, _) => Hover(false);
        MouseUp += (_, e) =>
        {
            // Only the primary button opens; other buttons fall through unhandled.
            if (e.Buttons != MouseButtons.Primary) return;
            e.Handled = true;
            SafeEvent.Raise(this, Open);
        };
    }

    /// <summary>True while this is the currently chosen video: it plays in the video player, so say that.</summary>
    public bool Playable
    {
        get => _playable;
        set
        {
            if (_playable == value) return;
            _playable = value;
            ToolTip = value ? "Plays in your video player" : "View full size (double-click)";
            Invalidate();
        }
    }

    /// <summary>Shows an image, or, before the file has landed, the words that say what is coming.</summary>
    public void Show(Image? image, string placeholder)
    {
        _image = image;
        _placeholder = placeholder;
        FitHeight();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The image reference is only dropped here, not disposed; whoever passed it into Show
            // still holds it.
            _image = null;
            _font.Dispose();
        }
        base.Dispose(disposing);
    }

    void Hover(bool on)
    {
        if (_hover == on) return;
        _hover = on;
        Invalidate();
    }

    void FitHeight()
    {
        if (Width <= 0) return;
        // Height follows the image's aspect at the current width; with no image a 144 default
        // holds the placeholder text.
        int want = _image is { Width: > 0, Height: > 0 } i
            ? (int)Math.Round(Width * (double)i.Height / i.Width)
            : 144;
        // Kept between 80 and MaxHeight; tall portrait images are capped and then letterboxed by
        // the contain fit in OnPaint.
        want = Math.Max(80, Math.Min(MaxHeight, want));
        if (Math.Abs(want - Height) > 2) Height = want;
    }

    void OnPaint(object? sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.AntiAlias = true;
        RectangleF box = new(0.5f, 0.5f, Width - 1, Height - 1);
        using var frame = GraphicsPath.GetRoundRect(box, 6f);
        g.FillPath(PanelStyle.Faint(0.06f), frame);

        if (_image is not { Width: > 0, Height: > 0 } im)
        {
            if (_playable) PanelGlyphs.Play(g, new PointF(Width / 2f, Height / 2f), 24, _hover);
            else using (var quiet = new SolidBrush(PanelStyle.Quiet))
                g.DrawText(_font, quiet, new RectangleF(16, 0, Width - 32, Height), _placeholder,
                    FormattedTextWrapMode.Word, FormattedTextAlignment.Center, FormattedTextTrimming.WordEllipsis);
            return;
        }

        // Contain scaling: the smaller factor keeps the whole picture visible, centred, with bars
        // on the spare axis.
        float scale = Math.Min((float)Width / im.Width, (float)Height / im.Height);
        SizeF show = new(im.Width * scale, im.Height * scale);
        RectangleF dest = new((Width - show.Width) / 2, (Height - show.Height) / 2, show.Width, show.Height);

        g.SaveTransform();
        g.SetClip(frame);
        g.ImageInterpolation = ImageInterpolation.High;
        g.DrawImage(im, dest);
        g.ResetClip();
        g.RestoreTransform();

        // A playable item shows only the play glyph, so the hover expand chip is never drawn over
        // it.
        if (_playable)
        {
            PanelGlyphs.Play(g, new PointF(dest.X + dest.Width / 2, dest.Y + dest.Height / 2),
                Math.Max(20, Math.Min(32, dest.Height / 5)), _hover);
            return;
        }

        if (!_hover) return;
        const float size = 24;
        // The chip sits 8 px inside the top-right corner of the drawn picture, not the control, so
        // it stays on the image when letterboxed.
        RectangleF chip = new(dest.Right - size - 8, dest.Y + 8, size, size);
        using (var plate = GraphicsPath.GetRoundRect(chip, size / 2))
            g.FillPath(Color.FromArgb(0, 0, 0, 150), plate);
        using var glyph = new Pen(Colors.White, 1.5f);
        PanelGlyphs.Expand(g, new RectangleF(chip.X + size * 0.28f, chip.Y + size * 0.28f, size * 0.44f, size * 0.44f), glyph);
    }
}
