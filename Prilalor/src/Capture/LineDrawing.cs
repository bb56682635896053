using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Prilalor.Core.Capture;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

#nullable enable

namespace Prilalor.Capture;

/// <summary>
/// Rhino's hidden-line drawing, in the view that will be drawn.
/// </summary>
/// <remarks>
/// <para>
/// Rhino owns the hard part of a true line drawing: it works out which curves are visible and
/// which are hidden, it breaks the model's curves at the points where one surface passes
/// behind another, and it removes the lines that both faces of a surface share.
/// </para>
/// <para>
/// It is in world space, so it is not stored in pixels. The screen placement is carried here as
/// the parameters and the view's own transform, and the line values are fetched and mapped when,
/// and at the size, the drawing is rendered.
/// </para>
/// </remarks>
internal sealed class LineDrawing
{
    // The parameters Rhino draws the lines from, and the view they were set up for.
    private readonly HiddenLineDrawingParameters _parameters;
    private readonly ViewportInfo _viewport;

    private LineDrawing(HiddenLineDrawingParameters parameters, ViewportInfo viewport, int width, int height, string viewName, int objects)
    {
        _parameters = parameters;
        _viewport = viewport;
        Width = width;
        Height = height;
        ViewName = viewName;
        Objects = objects;
    }

    /// <summary>The width of the drawing, in pixels.</summary>
    public int Width { get; }

    /// <summary>The height of the drawing, in pixels.</summary>
    public int Height { get; }

    /// <summary>The view the drawing is made from.</summary>
    public string ViewName { get; }

    /// <summary>How many pieces of geometry were added to the drawing.</summary>
    public int Objects { get; }

    /// <summary>
    /// Works out the parameters for a drawing of <paramref name="doc"/> from <paramref name="view"/>,
    /// so that its curves can be drawn in that view at any size.
    /// </summary>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="view">The view, or named view.</param>
    /// <param name="geometry">The base geometry to draw on its own, each copy in the world; or empty.</param>
    /// <param name="width">How wide the drawing is, in pixels.</param>
    /// <param name="hidden">Whether to include the curves of the model that are hidden.</param>
    /// <returns>The prepared drawing.</returns>
    /// <exception cref="InvalidOperationException">No view qualifies, or there is nothing visible in the model to draw.</exception>
    /// <remarks>
    /// When <paramref name="geometry"/> is empty, the work is the Rhino model: every visible object's
    /// own geometry. Where the client names no geometry, the tool works on the model.
    /// </remarks>
    public static LineDrawing Prepare(RhinoDoc doc, string view, IReadOnlyList<GeometryBase> geometry, int width, bool hidden)
    {
        // The target is disposed when Prepare returns, so a named view's camera is read here and
        // put back before any rendering; the drawing keeps its own copy of that camera.
        using var target = ViewTarget.Open(doc, view);

        // Derived with the same rule the renderer derives its size from.
        var screen = target.Viewport.Size;
        // The pixel size follows the requested width and the viewport's aspect, so a later render
        // lands on the same grid the renderer would use.
        var (w, h) = CaptureSize.For(width, screen.Width, screen.Height);

        // A copy of the camera, taken before the target puts the active view's camera back; Render
        // maps lines through this copy, not the live view.
        var camera = new ViewportInfo(target.Viewport);
        // Flatten gives 2D curves; tangent edges are kept while tangent seams are not, so a closed
        // surface's seam draws no line.
        var parameters = new HiddenLineDrawingParameters { AbsoluteTolerance = doc.ModelAbsoluteTolerance, Flatten = true, IncludeHiddenCurves = hidden, IncludeTangentEdges = true, IncludeTangentSeams = false };
        parameters.SetViewport(camera);

        var objects = 0;
        if (geometry.Count > 0)
        {
            foreach (var item in geometry)
            {
                // A copy, not the supplied object: AddGeometry reads it, but copying means no object
                // the client sent is ever handed to Rhino to hold.
                var copy = item?.Duplicate();
                if (copy is not null && parameters.AddGeometry(copy, objects))
                {
                    // The running count doubles as the tag passed to AddGeometry, so tags run 0,
                    // 1, 2... over only the pieces Rhino accepted.
                    objects++;
                }
            }
        }
        else
        {
            // The model is used only when the client names no geometry; the two sources are never
            // mixed.
            objects = AddModel(doc, parameters);
        }

        // Say which of the two it was, because "nothing" with geometry named by the client is not
        // the model being empty.
        if (objects == 0)
        {
            throw new InvalidOperationException(geometry.Count > 0
                ? "None of the geometry can be drawn as lines."
                : "There is nothing visible in the Rhino model to draw.");
        }

        return new LineDrawing(parameters, camera, w, h, target.Name, objects);
    }

    /// <summary>
    /// Every visible object's own geometry.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Only normal and locked objects that are visible are taken: curves, surfaces, polysurfaces,
    /// meshes, SubDs, extrusions and block instances. Lights and grips are not model.
    /// </para>
    /// <para>
    /// A block instance is exploded into its parts, and each part's geometry is added with the
    /// transform that places it where it is drawn.
    /// </para>
    /// </remarks>
    /// <param name="doc">The Rhino document.</param>
    /// <param name="parameters">The parameters to add geometry to.</param>
    /// <returns>How many pieces of geometry were added.</returns>
    private static int AddModel(RhinoDoc doc, HiddenLineDrawingParameters parameters)
    {
        var settings = new ObjectEnumeratorSettings
        {
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = false,
            VisibleFilter = true,
            IncludeLights = false,
            IncludeGrips = false,
            ObjectTypeFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.SubD | ObjectType.Extrusion
        };

        var drawn = 0;
        foreach (var found in doc.Objects.GetObjectList(settings))
        {
            // A block is handled only through its exploded parts, so the instance itself is never
            // added as well.
            if (found is InstanceObject block)
            {
                // Surfaces are what hide other surfaces, and a tool that only took the top-level
                // geometry of a block would see none of them, so the nesting is flattened out.
                block.Explode(true, out var parts, out _, out var transforms);
                for (var i = 0; i < parts.Length; i++)
                {
                    // Parts or geometry that are null are skipped without counting, so drawn can
                    // stay below the number of parts.
                    var geometry = parts[i]?.Geometry?.Duplicate();
                    if (geometry is not null && parameters.AddGeometry(geometry, transforms[i], drawn))
                    {
                        drawn++;
                    }
                }
                continue;
            }

            var own = found.Geometry?.Duplicate();
            if (own is not null && parameters.AddGeometry(own, drawn))
            {
                drawn++;
            }
        }
        return drawn;
    }

    /// <summary>
    /// Draws this drawing, in Rhino's lines, at the size it was given.
    /// </summary>
    /// <param name="look">The values to draw with.</param>
    /// <param name="progress">What to tell of progress; or none.</param>
    /// <param name="ct">Cancels the drawing.</param>
    /// <returns>The drawing, as PNG bytes.</returns>
    /// <exception cref="InvalidOperationException">The view could not be used, or the drawing could not be made.</exception>
    /// <exception cref="OperationCanceledException">The request was cancelled.</exception>
    public byte[] Render(LineLook look, IProgress<double>? progress, CancellationToken ct)
    {
        // The one step that takes time, and most of that is in Rhino itself, so it is where
        // progress and cancellation are honoured; the rest afterwards is the image, which is fast.
        using var drawing = HiddenLineDrawing.Compute(_parameters, true, progress, ct);

        // Compute may return after a cancel, so the token is checked again before its result is
        // used.
        ct.ThrowIfCancellationRequested();

        if (drawing is null)
        {
            throw new InvalidOperationException("Rhino could not make the line drawing (Make2D failed).");
        }

        // Where the drawing's 2D coordinates sit in the view: back to the world, and from there
        // onto the view's screen.
        if (!drawing.WorldToHiddenLine.TryGetInverse(out var backToWorld))
        {
            throw new InvalidOperationException("Rhino's line drawing could not be placed in the view.");
        }

        // Applied right to left: the hidden-line plane back to world, then world to screen pixels
        // of the saved camera.
        var worldToScreen = _viewport.GetXform(CoordinateSystem.World, CoordinateSystem.Screen) * backToWorld;
        // The screen port gives the pixel rectangle the camera maps into; RasterMap scales that
        // onto Width by Height.
        _viewport.GetScreenPortLocation(out var left, out var right, out var bottom, out var top);

        // The screen port is what the image is laid out in.
        var map = new RasterMap(Matrix(worldToScreen), left, right, bottom, top, Width, Height);

        using var image = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.Clear(look.Background);

            // The ink is picked from the background so it stays visible; a dark background gets
            // white lines.
            var ink = LineStyle.InkIsWhite(look.Background.R, look.Background.G, look.Background.B, look.Background.A)
                ? Color.White
                : Color.Black;
            using var visible = new Pen(ink, (float)LineStyle.Visible(look.Weight))
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };
            // Hidden lines are the same ink, with only the pen's alpha lowered.
            using var hidden = new Pen(Color.FromArgb(150, ink), (float)LineStyle.Hidden(look.Weight))
            {
                DashStyle = System.Drawing.Drawing2D.DashStyle.Dash
            };

            var drawn = 0;
            foreach (var segment in drawing.Segments)
            {
                ct.ThrowIfCancellationRequested();

                var curve = segment?.CurveGeometry;
                var parent = segment?.ParentCurve;
                // Segments with no silhouette type are skipped, along with any whose curve or
                // parent is missing.
                if (curve is null || parent is null || parent.SilhouetteType == SilhouetteType.None)
                {
                    continue;
                }

                // Hidden segments are drawn only when the look asks for them; other visibility
                // values are never drawn.
                var pen = segment!.SegmentVisibility switch
                {
                    HiddenLineDrawingSegment.Visibility.Visible => visible,
                    HiddenLineDrawingSegment.Visibility.Hidden when look.Hidden => hidden,
                    _ => null
                };
                if (pen is null)
                {
                    continue;
                }

                var points = Sample(curve, map);
                // DrawLines needs at least two points, and points the map drops can leave fewer.
                if (points.Length >= 2)
                {
                    graphics.DrawLines(pen, points);
                    drawn++;
                }
            }

            // A drawing with nothing in it is refused rather than returned as if it were a result.
            // Rhino reaching here with no segments means nothing in the view is in front of the
            // camera (or the model is empty).
            if (drawn == 0)
            {
                throw new InvalidOperationException("The line drawing came out empty: nothing is in front of the camera.");
            }
        }

        // The PNG is taken after the Graphics is disposed, so every line drawn is already in the
        // bitmap.
        return DisplayCapture.Png(image);
    }

    /// <summary>A curve, as drawable points.</summary>
    /// <remarks>
    /// A straight curve is its two ends, and a curve that is a polyline is its vertices; any other
    /// curve is sampled across its whole domain, as finely as its length on screen asks for.
    /// Points the view cannot map are dropped.
    /// </remarks>
    private static PointF[] Sample(Curve curve, RasterMap map)
    {
        if (curve.IsLinear())
        {
            return Points(map, curve.PointAtStart, curve.PointAtEnd);
        }

        if (curve.TryGetPolyline(out var whole))
        {
            return Points(map, [.. whole]);
        }

        var domain = curve.Domain;

        // A coarse pass first, to size the fine one by the curve's length on screen.
        var coarse = new Point3d[17];
        for (var i = 0; i < coarse.Length; i++)
        {
            coarse[i] = curve.PointAt(domain.ParameterAt(i / 16.0));
        }

        var screen = Points(map, coarse);
        var length = 0.0;
        for (var i = 1; i < screen.Length; i++)
        {
            // A chord sum on screen: a curve crossing 300 px comes out near 300, whatever its
            // length in the world.
            length += Math.Sqrt(Math.Pow(screen[i].X - screen[i - 1].X, 2) + Math.Pow(screen[i].Y - screen[i - 1].Y, 2));
        }
        var samples = RasterMap.Samples(length);

        var points = new Point3d[samples];
        for (var i = 0; i < samples; i++)
        {
            // This divides by samples - 1, so it relies on RasterMap.Samples giving at least 2.
            points[i] = curve.PointAt(domain.ParameterAt(i / (double)(samples - 1)));
        }

        return Points(map, points);
    }

    /// <summary>The points that can be drawn, in the view's pixels.</summary>
    private static PointF[] Points(RasterMap map, params Point3d[] points)
    {
        var drawn = new List<PointF>(points.Length);
        foreach (var point in points)
        {
            if (map.TryMap(point.X, point.Y, point.Z, out var x, out var y))
            {
                drawn.Add(new PointF((float)x, (float)y));
            }
        }
        return [.. drawn];
    }

    /// <summary>A transform, as row-major rows.</summary>
    private static double[] Matrix(Transform t)
    {
        return [t.M00, t.M01, t.M02, t.M03, t.M10, t.M11, t.M12, t.M13, t.M20, t.M21, t.M22, t.M23, t.M30, t.M31, t.M32, t.M33];
    }
}
