using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Prilalor.Model;

/// <summary>
/// Brings a CAD drawing into a model.
///
/// <para>The linework is moved onto the origin and its long side brought to the model's width, so the result does
/// not depend on the units the file was drawn in.</para>
/// </summary>
internal static class DxfImport
{
    /// <summary>Where its lines go.</summary>
    public const string LayerName = "prilalor linework";

    /// <summary>How wide the lot comes when nothing says otherwise.</summary>
    public static double DefaultWidth(RhinoDoc doc) => PictureBake.DefaultWidth(doc);

    /// <summary>
    /// Reads the drawing into a scratch document that is never shown, so this works on a screen with no Rhino window.
    /// <para>If the scratch document reads nothing, the file is imported into the model's own document instead, and the
    /// same fit applies.</para>
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<System.Guid> Import(
        RhinoDoc doc, string path, double width)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("The DXF is not on this computer.", path);

        // Reset before any layer work, so the flag speaks only for this import and not for an
        // earlier one.
        LayerTurnedOn = false;

        var headless = ReadHeadless(path);
        // An empty list counts like a failed read: a scratch document that read the file but held
        // nothing still falls back to importing in place.
        return headless is { Count: > 0 }
            ? Place(doc, headless, width, Path.GetFileNameWithoutExtension(path))
            : ImportInPlace(doc, path, width);
    }

    /// <summary>
    /// The geometry the file holds, separate from the Rhino document that read it - which is what lets the file be
    /// read on a screen with no Rhino window.
    /// </summary>
    private static System.Collections.Generic.List<GeometryBase>? ReadHeadless(string path)
    {
        RhinoDoc? scratch = null;
        try
        {
            scratch = RhinoDoc.CreateHeadless(null);
            if (scratch is null || !scratch.Import(path))
                return null;

            var pieces = new System.Collections.Generic.List<GeometryBase>();
            foreach (var o in scratch.Objects.GetObjectList(Everything()))
                // A drawing that has been arrayed or blocked comes as one instance, and its geometry lives
                // inside the definition; exploding it pulls that out.
                if (o is InstanceObject instance)
                {
                    // Only the exploded pieces are kept; the instance itself is never added, so a
                    // block appears once and not twice.
                    instance.Explode(true, out var exploded, out _, out var transforms);
                    // Geometry is duplicated because it belongs to the scratch document, which is
                    // disposed before the pieces are placed.
                    pieces.AddRange(exploded.Select((p, i) => { var g = p.Geometry?.Duplicate(); g?.Transform(transforms[i]); return g; }).OfType<GeometryBase>());
                }
                else if (o.Geometry?.Duplicate() is { } geometry)
                    pieces.Add(geometry);

            return pieces;
        }
        // What the scratch document cannot read comes back as null, so the caller can import in place instead;
        // running out of memory is let through.
        catch (System.Exception error) when (error is not System.OutOfMemoryException)
        { return null; }
        finally { scratch?.Dispose(); }
    }

    /// <summary>The import into the model's own document.</summary>
    private static System.Collections.Generic.IReadOnlyList<System.Guid> ImportInPlace(
        RhinoDoc doc, string path, double width)
    {
        // The serial a new object will have; any object with it or higher came in with the import.
        var mark = RhinoObject.NextRuntimeSerialNumber;

        // A failed import returns an empty list rather than throwing, as a scratch read that found
        // nothing does.
        if (!doc.Import(path))
            return System.Array.Empty<System.Guid>();

        // Only objects whose serial is at or past the mark are taken, so linework already in the
        // model is never moved.
        var fresh = doc.Objects.GetObjectList(Everything())
            .Where(o => o.RuntimeSerialNumber >= mark)
            .ToList();

        if (fresh.Count == 0)
            return System.Array.Empty<System.Guid>();

        // One transform is worked out from all the new objects together, so the drawing keeps its
        // internal layout.
        var scale = Fit(fresh.Select(o => o.Geometry).OfType<GeometryBase>(), width);
        var layer = Layer(doc);
        var ids = new System.Collections.Generic.List<System.Guid>();

        foreach (var o in fresh)
        {
            // Transforming with the original deleted gives the object a new id; that id, not the
            // old one, is the one to return.
            var moved = doc.Objects.Transform(o.Id, scale, deleteOriginal: true);
            // An object that would not transform is dropped from the result and left where the
            // import put it.
            if (moved == System.Guid.Empty)
                continue;

            var added = doc.Objects.FindId(moved);
            // A negative layer index means the layer could not be made; the objects then stay on
            // whatever layer the import gave them.
            if (added is not null && layer >= 0)
            {
                var attributes = added.Attributes.Duplicate();
                attributes.LayerIndex = layer;
                // Colour follows the layer, so linework drawn in the file's own colours shows in
                // the layer's black.
                attributes.ColorSource = ObjectColorSource.ColorFromLayer;
                doc.Objects.ModifyAttributes(added, attributes, quiet: true);
            }

            ids.Add(moved);
        }

        return ids;
    }

    private static System.Collections.Generic.IReadOnlyList<System.Guid> Place(
        RhinoDoc doc, System.Collections.Generic.IReadOnlyList<GeometryBase> pieces, double width, string name)
    {
        // The fit is measured over every piece before any is moved, because moving a piece changes
        // its box.
        var scale = Fit(pieces, width);
        var layer = Layer(doc);
        var ids = new System.Collections.Generic.List<System.Guid>();

        foreach (var piece in pieces)
        {
            // Every piece that moves gets the same move, or they un-join from each other.
            if (!piece.Transform(scale))
                continue;

            // Each piece is named after the file, so the lot can be found by name.
            var attributes = new ObjectAttributes { Name = name };
            if (layer >= 0)
                attributes.LayerIndex = layer;

            var id = doc.Objects.Add(piece, attributes);
            if (id != System.Guid.Empty)
                ids.Add(id);
        }

        return ids;
    }

    /// <summary>
    /// The move that puts the linework square on the origin and brings its long side to the model's width.
    /// <para>Only moved, not scaled, when there is no span to measure or no width to bring it to.</para>
    /// </summary>
    internal static Transform Fit(System.Collections.Generic.IEnumerable<GeometryBase> geometry, double width)
    {
        var box = BoundingBox.Empty;
        foreach (var piece in geometry)
            box.Union(piece.GetBoundingBox(true));

        // An empty box, from no geometry or none with extent, gives the identity rather than a
        // move to a meaningless origin.
        if (!box.IsValid)
            return Transform.Identity;

        var stand = Transform.Translation(new Vector3d(-box.Min.X, -box.Min.Y, -box.Min.Z));

        var along = box.Max.X - box.Min.X;
        var across = box.Max.Y - box.Min.Y;
        // The width is taken from X; only a drawing with no X extent, such as a vertical line,
        // falls back to Y. For X 0..50 and width 10000, the scale is 200.
        var span = along > RhinoMath.ZeroTolerance ? along : across;

        // Written as negations so a NaN span or width also lands here and the linework is only
        // moved.
        if (!(span > RhinoMath.ZeroTolerance) || !(width > 0))
            return stand;

        // The translation runs first, so scaling about the origin leaves the corner at the origin.
        // A box from (20,30) to (70,40) with width 10 becomes (0,0) to (10,2).
        return Transform.Scale(Point3d.Origin, width / span) * stand;
    }

    private static ObjectEnumeratorSettings Everything() => new()
    {
        NormalObjects = true,
        LockedObjects = true,
        HiddenObjects = true,
        IncludeLights = false,
        IncludeGrips = false,
        ReferenceObjects = true,
    };

    /// <summary>
    /// Whether <see cref="Import"/> switched its layer on.
    /// </summary>
    public static bool LayerTurnedOn { get; private set; }

    private static int Layer(RhinoDoc doc)
    {
        bool turnedOn;
        var index = ModelLayer.Ready(doc, LayerName, System.Drawing.Color.Black, out turnedOn);
        // Or-ed so that a second layer lookup in the same import cannot clear a switch-on reported
        // by the first.
        LayerTurnedOn |= turnedOn;
        return index;
    }
}
