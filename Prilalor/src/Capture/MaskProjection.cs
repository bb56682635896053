using System.Drawing;
using Prilalor.Core;
using Prilalor.Core.Regions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;

#nullable enable

namespace Prilalor.Capture;

/// <summary>
/// One or more regions the Rhino model can give: the curves it has.
/// </summary>
/// <param name="View">The view drawn onto.</param>
/// <param name="Width">The view's width, in pixels, and the space the curves are on.</param>
/// <param name="Height">The view's height, in pixels, and the space the curves are on.</param>
/// <param name="Outlines">Each region, as its curve's points, in fractions of the view.</param>
/// <param name="Notes">What was left out of <paramref name="Outlines"/>, and why.</param>
internal sealed record MaskOutlines(
    string View,
    int Width,
    int Height,
    IReadOnlyList<IReadOnlyList<RegionPoint>> Outlines,
    IReadOnlyList<string> Notes);

/// <summary>
/// The curves a tool is given, as the point lists the rest of this project already uses.
/// </summary>
/// <remarks>
/// <para>
/// A curve is an exact thing, so the region made from its points has edges the subject's edges
/// line up with rather than a traced approximation of them.
/// </para>
/// <para>
/// The points are mapped into the view from the camera itself, and a point that is behind a
/// perspective camera is said to be rather than being dragged to an edge of the image.
/// </para>
/// </remarks>
internal static class MaskProjection
{
    /// <summary>How many spans a curve is split into where it is not a polyline.</summary>
    /// <remarks>
    /// A curve that is a polyline is followed by its own vertices; otherwise each of its segments
    /// that is a polyline is too, and any other segment is divided into this many spans.
    /// </remarks>
    private const int SamplesPerSegment = 64;

    /// <summary>
    /// Projects <paramref name="curves"/> into <paramref name="view"/>.
    /// </summary>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="view">The view, or a named view; empty for the active view.</param>
    /// <param name="curves">The curves.</param>
    /// <returns>The outlines, in view fractions.</returns>
    /// <exception cref="InvalidOperationException">The view could not be used.</exception>
    public static MaskOutlines Project(RhinoDoc doc, string view, IReadOnlyList<Curve> curves)
    {
        var (camera, name, width, height) = Viewport(doc, view);

        // World space to the view image, and world space to camera space, where a point behind
        // a perspective camera is the one with a z that is not negative.
        var worldToScreen = camera.GetXform(CoordinateSystem.World, CoordinateSystem.Screen);
        // Rhino's camera space looks down negative z, so in front of the camera means z is below
        // zero.
        var worldToCamera = camera.GetXform(CoordinateSystem.World, CoordinateSystem.Camera);
        var perspective = camera.IsPerspectiveProjection;

        var outlines = new List<IReadOnlyList<RegionPoint>>();
        var open = 0;
        var behind = 0;

        foreach (var curve in curves)
        {
            if (curve is null || !curve.IsValid)
            {
                continue;
            }

            // A curve that is not a loop has nothing to enclose.
            if (!curve.IsClosed && !curve.IsClosable(doc.ModelAbsoluteTolerance * 10))
            {
                open++;
                continue;
            }

            var points = new List<RegionPoint>();
            var clipped = false;

            foreach (var point in Sample(curve))
            {
                // The copy is transformed, so the untouched point can still be projected to the
                // screen afterwards.
                var p = point;

                // Behind the camera has to be caught in camera space, before the projection.
                p.Transform(worldToCamera);
                // An orthographic camera has no "behind", so only a perspective camera rejects
                // such points.
                if (perspective && p.Z >= 0)
                {
                    clipped = true;
                    break;
                }

                var q = point;
                q.Transform(worldToScreen);
                // Divided by the view size, so (0,0) is the top-left and (1,1) the bottom-right; a
                // 960 px x in a 1920 px view gives 0.5.
                points.Add(new RegionPoint(q.X / width, q.Y / height));
            }

            // A region with a part of it missing would be drawn somewhere that is not the model,
            // so it is not drawn at all.
            if (clipped)
            {
                behind++;
                continue;
            }

            if (points.Count > 0)
            {
                outlines.Add(points);
            }
        }

        var notes = new List<string>();
        if (open > 0)
        {
            notes.Add(open == 1
                ? "One curve is not closed and was left out: a mask needs closed curves."
                : $"{open} curves are not closed and were left out: a mask needs closed curves.");
        }
        if (behind > 0)
        {
            notes.Add(behind == 1
                ? "One curve is partly behind the camera and was left out."
                : $"{behind} curves are partly behind the camera and were left out.");
        }

        return new MaskOutlines(name, width, height, outlines, notes);
    }

    /// <summary>The view or named view to project onto, with its view in pixels.</summary>
    private static (ViewportInfo Camera, string Name, int Width, int Height) Viewport(RhinoDoc doc, string view)
    {
        var active = doc.Views.ActiveView ?? throw new InvalidOperationException("Rhino has no open view to project onto.");

        var name = string.IsNullOrWhiteSpace(view) ? null : view.Trim();

        // The view looked up by name or, failing that, as a named view.
        var found = name is null ? active : doc.Views.Find(name, false);
        if (found is not null)
        {
            var live = found.ActiveViewport;
            // An open view keeps its own shape; only the screen port is set to its pixel size.
            return Sized(new ViewportInfo(live), live.Name, live.Size, reshape: false);
        }

        // Reached only with a name given, since a blank name always finds the active view.
        var index = doc.NamedViews.FindByName(name!);
        if (index < 0)
        {
            throw new InvalidOperationException($"No view or named view is called \"{name}\".");
        }

        var saved = doc.NamedViews[index]?.Viewport;
        if (saved is null)
        {
            throw new InvalidOperationException($"Rhino could not read the named view \"{name}\".");
        }

        // A named view has no size of its own, so it is drawn at the active view's size, and
        // its aspect follows that size.
        return Sized(new ViewportInfo(saved), name!, active.ActiveViewport.Size, reshape: true);
    }

    /// <summary>Gives a view a size, and the aspect that size has.</summary>
    private static (ViewportInfo Camera, string Name, int Width, int Height) Sized(ViewportInfo info, string name, Size size, bool reshape)
    {
        if (size.Width <= 0 || size.Height <= 0)
        {
            throw new InvalidOperationException("The view has no size to project onto.");
        }

        // Screen y runs downward: bottom is the height and top is 0, which matches image rows.
        info.SetScreenPort(0, size.Width, size.Height, 0, 0, 1);
        if (reshape)
        {
            // Without this, a named view saved at another aspect would stretch when mapped into
            // the active view's rectangle.
            info.FrustumAspect = (double)size.Width / size.Height;
        }

        return (info, name, size.Width, size.Height);
    }

    /// <summary>
    /// The points a curve is followed by.
    /// </summary>
    /// <remarks>
    /// The last point of each polyline or division is left out, since the next one starts there
    /// and a region closes itself.
    /// </remarks>
    internal static IEnumerable<Point3d> Sample(Curve curve)
    {
        if (curve.TryGetPolyline(out var whole))
        {
            // A closed polyline repeats its first point at the end; leaving the last point out
            // avoids a duplicated vertex.
            for (var i = 0; i < whole.Count - 1; i++)
            {
                yield return whole[i];
            }
            yield break;
        }

        // The curve's segments are followed one by one; what is not a polyline is divided.
        var stretches = curve.DuplicateSegments();
        if (stretches is null || stretches.Length == 0)
        {
            // A curve that gives no segments is divided as a whole.
            stretches = [curve];
        }

        foreach (var segment in stretches)
        {
            if (segment.TryGetPolyline(out var line))
            {
                for (var i = 0; i < line.Count - 1; i++)
                {
                    yield return line[i];
                }

                continue;
            }

            // 64 spans give 65 parameters including both ends; 64 points are yielded, since the
            // 65th starts the next segment.
            var ts = segment.DivideByCount(SamplesPerSegment, includeEndPoints: true);
            if (ts is null)
            {
                // A segment that cannot be divided is dropped, which leaves a straight jump in the
                // outline.
                continue;
            }

            for (var i = 0; i < ts.Length - 1; i++)
            {
                yield return segment.PointAt(ts[i]);
            }
        }
    }
}
