/*
 * Paints a rounded card that holds a bitmap scaled to fit, or a line of grey text when there is no
 * image, with a dark "stale" badge over the image when Stale is set. Show replaces the bitmap and
 * text, clears Stale, refits the height and repaints. FitHeight runs from Show and from
 * SizeChanged, so the card's height follows the image's proportions within 96–240 pixels. The view
 * disposes the bitmaps it is given, either when they are replaced or when the view itself is
 * disposed.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Prilalor.RhinoPlugin;

// The rendered image, scaled into a rounded card whose height follows its
// proportions, or a line of text while there is no image.
internal sealed class PreviewView : Drawable {
  public PreviewView() {
    Height = 112;
    Cursor = Cursors.Pointer;
    Paint += SafePaint.Wrap(OnPaint);
    SizeChanged += (_, _) => FitHeight();
    MouseEnter += (_, _) => Hover(true);
    MouseLeave += (_, _) => Hover(false);
  }

  public const string StaleText = "View changed · click to update";

  private readonly Font _font = PanelStyle.OwnFont();
  private Bitmap? _image;
  private string _text = "";
  private bool _stale;
  private bool _hover;

  public bool HasImage => _image is not null;

  public bool Stale {
    set {
      if (_stale == value) {
        return;
      }

      _stale = value;
      Invalidate();
    }
    get => _stale;
  }

  public void Show(Bitmap? image, string text) {
    var old = _image;
    _image = image;
    _text = text;
    _stale = false;
    // The old bitmap is disposed only if it is a different object, so passing the same bitmap
    // again keeps it alive.
    if (!ReferenceEquals(old, image)) {
      old?.Dispose();
    }

    FitHeight();
    Invalidate();
  }

  private void FitHeight() {
    // Before layout the width is zero or less, and no height can be derived from it.
    if (Width <= 0) {
      return;
    }

    var image = _image;
    // Example: Width 202 with a 400×300 image gives round(200·300/400)+2 = 152. Without an image
    // the height is 112.
    var h = image is { Width: > 0, Height: > 0 }
      ? (int)Math.Round((Width - 2) * (double)image.Height / image.Width) + 2
      : 112;
    h = Math.Max(96, Math.Min(240, h));
    // Small rounding differences are left alone, so setting Height here, which can raise
    // SizeChanged, does not keep resizing the view.
    if (Math.Abs(h - Height) > 2) {
      Height = h;
    }
  }

  protected override void Dispose(bool disposing) {
    if (disposing) {
      _image?.Dispose();
      _image = null;
      _font.Dispose();
    }

    base.Dispose(disposing);
  }

  private void OnPaint(object? sender, PaintEventArgs e) {
    var g = e.Graphics;
    g.AntiAlias = true;

    using var card = GraphicsPath.GetRoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 6);
    g.FillPath(PanelStyle.Faint(0.06f), card);

    var image = _image;
    if (image is { Width: > 0, Height: > 0 }) {
      // The smaller ratio fits the whole image inside a 1-pixel inset, centred. Example: a 202×152
      // card and a 400×300 image give scale 0.5, drawing 200×150 at (1,1).
      var scale = Math.Min((Width - 2f) / image.Width, (Height - 2f) / image.Height);
      var w = image.Width * scale;
      var h = image.Height * scale;
      var x = (Width - w) / 2f;
      var y = (Height - h) / 2f;
      g.ImageInterpolation = ImageInterpolation.High;
      g.SaveTransform();
      // Clipping to the card path rounds off the image's corners.
      g.SetClip(card);
      g.DrawImage(image, new RectangleF(x, y, w, h));
      g.ResetClip();
      g.RestoreTransform();
    }
    else if (_text.Length > 0) {
      using var brush = new SolidBrush(PanelStyle.Quiet);
      var area = new RectangleF(8, 8, Width - 16, Height - 16);
      // Text that fits on one line is centred vertically; longer text wraps from the top.
      var lineSize = g.MeasureString(_font, _text);
      if (lineSize.Width <= area.Width) {
        area = new RectangleF(area.X, (Height - lineSize.Height) / 2f, area.Width, lineSize.Height + 2);
      }

      g.DrawText(_font, brush, area, _text, FormattedTextWrapMode.Word, FormattedTextAlignment.Center, FormattedTextTrimming.WordEllipsis);
    }

    // The badge is drawn only over an image, so a text-only view ignores Stale.
    if (_stale && _image is not null) {
      var text = PanelStyle.Fit(g, _font, StaleText, Width - 32);
      var size = g.MeasureString(_font, text);
      var box = new RectangleF((Width - size.Width) / 2f - 8, Height - size.Height - 16, size.Width + 16, size.Height + 4);
      using var path = GraphicsPath.GetRoundRect(box, box.Height / 2);
      g.FillPath(Color.FromArgb(0, 0, 0, 150), path);
      g.DrawText(_font, Colors.White, new PointF(box.X + 8, box.Y + 2), text);
    }

    // The border is drawn last so it stays on top of the image, and it is stronger while the
    // pointer hovers.
    g.DrawPath(PanelStyle.Faint(_hover ? 0.4f : 0.15f), card);
  }

  private void Hover(bool hover) {
    if (_hover == hover) {
      return;
    }

    _hover = hover;
    Invalidate();
  }
}
