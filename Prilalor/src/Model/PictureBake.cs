using System.IO;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Prilalor.Model;

/// <summary>
/// How a finished picture gets into the model.
///
/// <para>Placed by address with <c>AddPictureFrame</c> the pixels live in the file on disk, and a model whose
/// references have moved - another machine, a copied folder, a renamed drive - opens with the picture blank and
/// nothing in the document to say why. Embedding stores the bytes in the document instead, so the plane, the
/// frame and the image travel as one.</para>
/// </summary>
internal static class PictureBake
{
    /// <summary>Where the pictures go, separate from the linework the model came with.</summary>
    public const string LayerName = "prilalor renders";

    /// <summary>The width used when nothing says otherwise: ten metres, in the model's own units.</summary>
    public static double DefaultWidth(RhinoDoc doc) => 10.0 * RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

    /// <summary>A picture with its height taken from its shape, so the frame is the image and not a crop of it.</summary>
    public static System.Guid Add(RhinoDoc doc, string path, Plane plane, double width) =>
        Add(doc, path, plane, width, out _);

    /// <param name="layerTurnedOn">True when the picture had to switch its layer on - see <see cref="ModelLayer.Ready"/>.</param>
    public static System.Guid Add(RhinoDoc doc, string path, Plane plane, double width, out bool layerTurnedOn)
    {
        layerTurnedOn = false;

        // The height comes from the picture's own proportions; an image whose size cannot be read keeps zero.
        var height = Prilalor.Core.Display.ImageHeader.TryReadSize(path, out var pw, out var ph)
            ? Prilalor.Core.Display.DisplayLayout.PictureHeight(pw, ph, width)
            : 0.0;

        // Self-lit and embedded rather than placed by path: a model moved without its folder would otherwise come
        // up with the picture blank and nothing saying why.
        var id = doc.Objects.AddPictureFrame(plane, path, false, width, height, true, true);
        // Nothing was added, so no layer is made or switched on for it.
        if (id == System.Guid.Empty)
            return id;

        // The layer is only readied once a frame exists, so a failed add leaves the layer table
        // alone.
        var layer = ModelLayer.Ready(doc, LayerName, System.Drawing.Color.FromArgb(0x1d, 0x4e, 0xd8), out layerTurnedOn);
        // The frame is kept and returned even if it stays on the current layer because the layer
        // could not be made or the object not found.
        if (doc.Objects.FindId(id) is not { } rhinoObject || layer < 0)
            return id;

        var attributes = rhinoObject.Attributes.Duplicate();
        attributes.LayerIndex = layer;
        // The picture is named after its file.
        attributes.Name = Path.GetFileNameWithoutExtension(path);
        doc.Objects.ModifyAttributes(rhinoObject, attributes, quiet: true);

        return id;
    }

}
