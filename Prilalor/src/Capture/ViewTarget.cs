using Rhino;
using Rhino.Display;

#nullable enable

namespace Prilalor.Capture;

/// <summary>
/// The view a capture or a saved pose is read from: the active view, or a view or named view by name.
/// </summary>
/// <remarks>
/// Named views are in the document, not on the active view, so choosing one by name moves the
/// camera that is drawn from and puts it back afterwards - a capture does not change the camera
/// as a side effect. A view addressed by its own name is used directly, and nothing is moved.
/// </remarks>
internal sealed class ViewTarget : IDisposable
{
    private readonly Rhino.DocObjects.ViewportInfo? _savedCamera;
    private readonly string? _savedName;
    private bool _disposed;

    private ViewTarget(RhinoView view, string name, Rhino.DocObjects.ViewportInfo? savedCamera = null, string? savedName = null)
    {
        View = view;
        Name = name;
        _savedCamera = savedCamera;
        _savedName = savedName;
    }

    /// <summary>The view that is drawn.</summary>
    public RhinoView View { get; }

    /// <summary>The viewport that is drawn.</summary>
    public RhinoViewport Viewport => View.ActiveViewport;

    /// <summary>The name of the view: the viewport's own name, or a named view's.</summary>
    /// <remarks>
    /// This is what the rest of the system keys off, so it is the view's own name and never a
    /// description of how it was chosen.
    /// </remarks>
    public string Name { get; }

    /// <summary>
    /// Opens a view or named view for drawing.
    /// </summary>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="name">The view, or named view; empty for the active view.</param>
    /// <returns>The target; it must be disposed, to put the active view's camera back.</returns>
    /// <exception cref="InvalidOperationException">No view exists to draw, or the named view is not there.</exception>
    public static ViewTarget Open(RhinoDoc doc, string? name)
    {
        var active = doc.Views.ActiveView ?? throw new InvalidOperationException("Rhino has no open view to capture.");

        if (string.IsNullOrWhiteSpace(name))
        {
            // The active view is used as it is; with no saved camera, Dispose restores nothing.
            return new ViewTarget(active, active.ActiveViewport.Name);
        }

        var trimmed = name.Trim();

        // A view with this name needs no camera bookkeeping at all.
        var found = doc.Views.Find(trimmed, false);
        if (found is not null)
        {
            return new ViewTarget(found, found.ActiveViewport.Name);
        }

        var index = doc.NamedViews.FindByName(trimmed);
        if (index < 0)
        {
            throw new InvalidOperationException($"No view or named view is called \"{trimmed}\".");
        }

        var saved = doc.NamedViews[index]?.Viewport;
        if (saved is null)
        {
            throw new InvalidOperationException($"Rhino could not read the named view \"{trimmed}\".");
        }

        // The active viewport's camera and its own name are kept, to be put back when the target
        // is disposed.
        var viewport = active.ActiveViewport;
        var camera = new Rhino.DocObjects.ViewportInfo(viewport);
        var cameraName = viewport.Name;
        // On failure the camera may be partly changed, so it is put back before throwing.
        if (!viewport.SetViewProjection(saved, false))
        {
            Restore(viewport, camera, cameraName);
            throw new InvalidOperationException($"Rhino could not apply the named view \"{trimmed}\".");
        }

        // The name reported is the named view's, while the view drawn is still the active one.
        return new ViewTarget(active, trimmed, camera, cameraName);
    }

    /// <summary>
    /// A text description of a view, for telling whether anything about it has changed.
    /// </summary>
    /// <remarks>
    /// The viewport's name, the camera itself - location, direction, up, lens length, projection,
    /// the frustum sides - the displayed size, which is what the image is drawn at, so a resize is
    /// a change too, and the display mode. A named view that is not open is described by its name,
    /// its index and the active view's size.
    /// </remarks>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="name">The view, or named view; empty for the active view.</param>
    /// <returns>The fingerprint.</returns>
    public static string Fingerprint(RhinoDoc doc, string? name)
    {
        // No open view at all is not a crash.
        var active = doc.Views.ActiveView;
        if (active is null)
        {
            return "no view";
        }

        var trimmed = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        var found = trimmed is null ? active : doc.Views.Find(trimmed, false);

        if (found is null)
        {
            // A named view is drawn at the active view's size.
            var index = doc.NamedViews.FindByName(trimmed!);
            var size = active.ActiveViewport.Size;
            // A missing named view still gives a stable string, so a later change to it is
            // noticed.
            return index >= 0 ? $"named {trimmed} {index} {size.Width}x{size.Height}" : $"missing {trimmed}";
        }

        var viewport = found.ActiveViewport;
        var viewportSize = viewport.Size;
        viewport.GetFrustum(out var left, out var right, out var bottom, out var top, out var near, out var far);

        // The display mode id is included, so switching the shading mode counts as a change even
        // when the camera stays put.
        return string.Join('|',
            viewport.Name, viewport.CameraLocation, viewport.CameraDirection, viewport.CameraUp, viewport.Camera35mmLensLength,
            viewport.IsPerspectiveProjection, left, right, bottom, top, viewportSize.Width, viewportSize.Height, viewport.DisplayMode?.Id);
    }

    /// <summary>Puts the active view's camera back, for a target opened over a named view.</summary>
    public void Dispose()
    {
        // The guard makes a second Dispose do nothing, so the camera is never restored twice.
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        if (_savedCamera is null)
        {
            return;
        }

        // Position first, then the name the viewport had: both are real state, on different setters.
        Restore(Viewport, _savedCamera, _savedName);
        // The redraw shows the restored camera on screen; otherwise the named view's pose could
        // stay visible.
        View.Redraw();
    }

    private static void Restore(RhinoViewport viewport, Rhino.DocObjects.ViewportInfo camera, string? name)
    {
        viewport.SetViewProjection(camera, false);
        // The name is set only when it differs, so an unchanged viewport is not touched.
        if (name is not null && viewport.Name != name)
        {
            viewport.Name = name;
        }
    }
}
