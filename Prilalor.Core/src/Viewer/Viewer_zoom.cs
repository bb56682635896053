namespace Prilalor.Core.Viewer;

/// <summary>The image area's rectangle, in whatever space the adapter draws in.</summary>
internal readonly record struct ViewBox(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    /// <summary>
    /// Edges count as inside, so a pointer on the border still maps to the image.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
}

/// <summary>Pure zoom-and-pan for the image viewer: no UI, no pixels, so it is
/// tested directly. The viewer asks where to draw and what the cursor points at;
/// the adapter supplies the rectangles and converts its own pointer positions.</summary>
internal sealed class ViewerCamera
{
    /// <summary>Stepped wheel zoom multiplies by this.</summary>
    public const double WheelStep = 1.2;

    /// <summary>How far the viewer will magnify, in screen pixels per image
    /// pixel, unless the fit itself is larger.</summary>
    public const double MaxPixelZoom = 8;

    /// <summary>The committed zoom, in screen pixels per image pixel. Null means
    /// fit-to-area: the image tracks the window on resize until the user zooms.</summary>
    public double? Zoom { get; private set; }

    /// <summary>Where the area's centre sits on the image, in image pixels.
    /// Meaningful only while zoomed: centring is fit's job.</summary>
    public double CenterX { get; private set; }
    public double CenterY { get; private set; }

    /// <summary>True while the image is fitted and follows the window.</summary>
    public bool Fitted => Zoom == null;

    /// <summary>The scale that fits the whole image in the area; the no-magnify
    /// floor. Degenerate sizes fall to 1, so drawing never divides by zero.</summary>
    public static double FitScale(double imageW, double imageH, double areaW, double areaH)
    {
        if (imageW <= 0 || imageH <= 0 || areaW <= 0 || areaH <= 0)
        {
            // Any zero or negative size gives 1, so the later divisions by scale stay finite.
            return 1;
        }

        return Math.Min(areaW / imageW, areaH / imageH);
    }

    public void Fit() => Zoom = null;

    public double Scale(double imageW, double imageH, ViewBox area) =>
        Zoom ?? FitScale(imageW, imageH, area.Width, area.Height);

    /// <summary>Set the zoom outright, keeping the image pixel at the area's centre.</summary>
    public void Actual(double imageW, double imageH, ViewBox area, double pixelSize)
    {
        //clamped to 0.5: a pixel size not yet known (0) must not turn 1:1 into
        //a runaway magnification.
        var target = 1 / Math.Max(0.5, pixelSize);
        SetZoom(target, imageW, imageH, area, area.X + area.Width / 2, area.Y + area.Height / 2);
    }

    /// <summary>Zoom by a factor, holding a point still: the cursor while the
    /// wheel turns, the area's centre when a key does. From fit, the first step
    /// is measured against the fit scale.</summary>
    public void ZoomBy(double factor, double imageW, double imageH, ViewBox area, double atX, double atY)
    {
        // A zero, negative or NaN factor is ignored, so the zoom never turns negative or NaN.
        if (factor <= 0 || double.IsNaN(factor))
        {
            return;
        }

        SetZoom(Scale(imageW, imageH, area) * factor, imageW, imageH, area, atX, atY);
    }

    /// <summary>Set the scale, keeping the image pixel under (atX, atY) still.
    /// At or under the fit scale the image is fitted again: fit cannot enlarge,
    /// so zooming out to it or past it lands on the same picture, here.</summary>
    private void SetZoom(double scale, double imageW, double imageH, ViewBox area, double atX, double atY)
    {
        var fit = FitScale(imageW, imageH, area.Width, area.Height);
        var origin = Place(imageW, imageH, area);
        var old = Scale(imageW, imageH, area);
        // The image point under the cursor is found with the old scale, before the zoom changes.
        var imageX = (atX - origin.X) / old;
        var imageY = (atY - origin.Y) / old;
        // The maximum is never below fit, so a tiny image that fits above 8x can still be shown
        // fitted.
        var max = Math.Max(fit, MaxPixelZoom);
        //the floor is a tolerance about the fit scale, not an exact comparison:
        //a scale that can equal fit only in exact arithmetic must still land on fit.
        if (scale <= fit * 1.0001)
        {
            Zoom = null;
            return;
        }

        scale = Math.Min(scale, max);
        Zoom = scale;
        // The centre is moved so the same image point stays under (atX, atY) at the new scale.
        CenterX = imageX + (area.X + area.Width / 2 - atX) / scale;
        CenterY = imageY + (area.Y + area.Height / 2 - atY) / scale;
        // Clamping can move the centre again near an edge, so the held point may drift there.
        Clamp(imageW, imageH, area);
    }

    /// <summary>Pan by a drag's screen motion. No-op while fitted: a fitted
    /// image has no slack to pan into.</summary>
    public void Pan(double dx, double dy, double imageW, double imageH, ViewBox area)
    {
        if (Zoom is not { } scale)
        {
            return;
        }

        // Dragging right moves the view left over the image, so the change is subtracted and
        // divided into image pixels.
        CenterX -= dx / scale;
        CenterY -= dy / scale;
        Clamp(imageW, imageH, area);
    }

    /// <summary>Where the image's top-left corner is, in the same space as the
    /// area. A dimension the image fills pins to the area's edges; one it does
    /// not (pillarbox, letterbox) centres, as fit always does.</summary>
    public ViewBox Place(double imageW, double imageH, ViewBox area)
    {
        var scale = Scale(imageW, imageH, area);
        var w = imageW * scale;
        var h = imageH * scale;
        if (Zoom == null)
        {
            return new ViewBox(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
        }

        var x = Axis(area.X, area.Width, w, CenterX * scale);
        var y = Axis(area.Y, area.Height, h, CenterY * scale);
        return new ViewBox(x, y, w, h);
    }

    /// <summary>A point in the area, in image pixels.</summary>
    public (double, double) ToImage(double x, double y, double imageW, double imageH, ViewBox area)
    {
        var box = Place(imageW, imageH, area);
        var scale = Scale(imageW, imageH, area);
        return ((x - box.X) / scale, (y - box.Y) / scale);
    }

    private static double Axis(double start, double length, double size, double center)
    {
        if (size <= length)
        {
            // An axis smaller than the area is centred and ignores the centre value.
            return start + (length - size) / 2;
        }

        var tracked = start + length / 2 - center;
        // Otherwise the image edge never comes inside the area: the offset stays between
        // start+length-size and start.
        return Math.Max(start + length - size, Math.Min(start, tracked));
    }

    private void Clamp(double imageW, double imageH, ViewBox area)
    {
        if (Zoom is not { } scale)
        {
            return;
        }

        CenterX = ClampAxis(CenterX, imageW, area.Width / scale);
        CenterY = ClampAxis(CenterY, imageH, area.Height / scale);
    }

    //a dimension the area cannot show whole keeps the view inside the image; one it
    //can show keeps its centre at the image's centre instead.
    private static double ClampAxis(double center, double size, double visible) =>
        visible >= size ? size / 2 : Math.Max(visible / 2, Math.Min(size - visible / 2, center));
}
