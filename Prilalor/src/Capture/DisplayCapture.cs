using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rhino;
using Rhino.Display;
using Prilalor.Capture;
using Prilalor.Core;
using Prilalor.Core.Capture;

namespace Prilalor.Capture;

/// <summary>
/// Drawing the model from a display mode and reading the picture back.
/// </summary>
internal static class DisplayCapture
{
    /// <summary>What this Rhino can draw the model as.</summary>
    public static DisplayModeDescription[] Modes() => DisplayModeDescription.GetDisplayModes() ?? System.Array.Empty<DisplayModeDescription>();

    /// <summary>
    /// The display mode with this name, English or local.
    /// <para>
    /// Null when no name is given; when no mode matches, the error lists the modes this Rhino has.
    /// </para>
    /// </summary>
    public static DisplayModeDescription? FindMode(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var modes = Modes();
        var all = new List<(string, string)>();
        foreach (var mode in modes)
            all.Add((mode.EnglishName ?? "", mode.LocalName ?? ""));

        // Matching is left to the name list, so English and local names both find the same mode by
        // index.
        var at = DisplayModeNames.Match(name, all);
        if (at >= 0)
            return modes[at];

        // Thrown rather than returning null, so a misspelled mode is not silently replaced by the
        // view's current one.
        throw new InvalidOperationException($"No display mode is called \"{name.Trim()}\". This Rhino has: {DisplayModeNames.List(all)}.");
    }

    /// <summary>
    /// The view drawn in <paramref name="mode"/> (or whatever it already was) into a PNG.
    /// <para>
    /// Rhino's own capture draws the viewport off-screen, at the size asked for, cropped to the frame's shape.
    /// </para>
    /// </summary>
    public static CapturedImage Capture(RhinoDoc doc, string? view, int width, DisplayModeDescription? mode, bool transparent, bool grid, string? aspect = null)
    {
        using var target = ViewTarget.Open(doc, view);

        // Other tools keep out of the viewport while it is drawn, and the selection is hidden from the picture.
        using var __ = CaptureGate.Enter();
        using var hidden = new SelectionHidden(doc);

        var viewport = target.Viewport;
        var screen = viewport.Size;

        // Sized from the real screen rectangle and the frame's shape.
        var size = CaptureSize.For(FrameAspect.CaptureWidth(width, screen.Width, screen.Height, aspect), screen.Width, screen.Height);
        var w = size.Width;
        var h = size.Height;

        // A transparent background goes through a ViewCapture, which draws the mode with the background left clear.
        if (transparent)
            return WithViewCapture(target, w, h, mode, grid, aspect);

        // The grid and the axes belong to the viewport, so they are set for the capture and put back after it.
        var source = mode ?? viewport.DisplayMode ?? throw new InvalidOperationException("The view has no display mode to capture.");
        // Read before the try, so the finally puts back the values the user had and not the ones
        // set for the capture.
        var grid0      = viewport.ConstructionGridVisible;
        var axes0      = viewport.ConstructionAxesVisible;
        var world0 = viewport.WorldAxesVisible;

        try
        {
            // Held down and put back, as the display mode is around the capture: the grid is only ever shown deliberately,
            // and only while this is doing it.
            viewport.ConstructionGridVisible = grid;
            viewport.ConstructionAxesVisible = grid;
            viewport.WorldAxesVisible = grid;

            // The mode is passed to the call rather than set on the viewport, so the view's own
            // mode is never changed on this path.
            using var bitmap = target.View.CaptureToBitmap(new Size(w, h), source)
                ?? throw new InvalidOperationException("Rhino could not capture the view.");

            return Image(bitmap, target.Name, aspect, source.EnglishName);
        }
        finally
        {
            viewport.ConstructionGridVisible = grid0;
            viewport.ConstructionAxesVisible = axes0;
            viewport.WorldAxesVisible = world0;
        }
    }

    private static CapturedImage WithViewCapture(ViewTarget target, int w, int h, DisplayModeDescription? mode, bool grid, string? aspect)
    {
        var viewport = target.Viewport;
        var shown    = viewport.DisplayMode;
        // The mode is switched only when it differs from the one shown, so no redraw is spent on a
        // mode already in use.
        var apply    = mode is not null && (shown is null || shown.Id != mode.Id);

        try
        {
            // Unlike the opaque path, this one sets the mode on the viewport itself, so the
            // finally must restore it.
            if (apply)
                viewport.DisplayMode = mode!;

            using var bitmap = new ViewCapture
            {
                Width = w,
                Height = h,
                ScaleScreenItems = false,
                DrawAxes = grid,
                DrawGrid = grid,
                DrawGridAxes = grid,
                TransparentBackground = true,
            }.CaptureToBitmap(target.View) ?? throw new InvalidOperationException("Rhino could not capture the view.");
            // The mode is read back from the viewport after any switch, so the label names what
            // was actually drawn.
            return Image(bitmap, target.Name, aspect, viewport.DisplayMode?.EnglishName);
        }
        finally
        {
            // A viewport that had no mode before is left in the one applied.
            if (apply && shown is not null)
                viewport.DisplayMode = shown;
        }
    }

    private static CapturedImage Image(Bitmap bitmap, string name, string? aspect, string? mode)
    {
        // A picture of another shape than the frame's is cropped to it.
        var crop = FrameAspect.Box(bitmap.Width, bitmap.Height, aspect);
        // A capture already the frame's shape is encoded as it is, without a copy.
        if (crop.Width == bitmap.Width && crop.Height == bitmap.Height)
            return new CapturedImage(Png(bitmap), name, bitmap.Width, bitmap.Height) { DisplayMode = mode };

        // The pixel format is kept, so a transparent capture keeps its alpha through the crop.
        using var cropped = bitmap.Clone(new Rectangle(crop.X, crop.Y, crop.Width, crop.Height), bitmap.PixelFormat);
        return new CapturedImage(Png(cropped), name, cropped.Width, cropped.Height) { DisplayMode = mode };
    }

    /// <summary>A bitmap as PNG bytes.</summary>
    public static byte[] Png(Bitmap bitmap)
    {
        using var memory = new MemoryStream();
        bitmap.Save(memory, ImageFormat.Png);
        return memory.ToArray();
    }
}
