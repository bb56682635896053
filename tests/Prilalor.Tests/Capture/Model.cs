using System.Drawing;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Capture;

/// <summary>The capture tests share Rhino's static state (active document, capture gate), so they run one at a time.</summary>
[CollectionDefinition("Rhino")]
public sealed class RhinoCollection;

/// <summary>A model in the Rhino stand-in, and the pictures read back.</summary>
internal static class Model
{
    /// <summary>A new model, active, with a 10-unit box at the origin, the Perspective view zoomed to it.</summary>
    public static RhinoDoc WithBox()
    {
        var doc = RhinoDoc.Create(null);
        RhinoDoc.ActiveDoc = doc;
        doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(Point3d.Origin, new Point3d(10, 10, 10)))!, null);
        doc.Views.ActiveView!.ActiveViewport.ZoomExtents();
        return doc;
    }

    public static Bitmap Png(byte[] png) => new(new MemoryStream(png));

    /// <summary>How many pixels are not the colour of the top-left corner.</summary>
    public static int Inked(Bitmap bitmap)
    {
        var ground = bitmap.GetPixel(0, 0);
        var count = 0;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y) != ground) count++;
        return count;
    }
}
