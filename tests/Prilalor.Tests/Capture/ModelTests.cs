/*
 * Tests the three ways content enters the Rhino model. DxfImport brings linework onto its own
 * layer, scaled to a width. ModelLayer.Ready makes a named layer usable and reports whether it had
 * to change it. PictureBake adds an embedded picture on its layer. Each test starts from a fresh
 * model holding a box and deletes its temporary file after the checks.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Prilalor.Model;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Prilalor.Tests.Capture;

[Collection("Rhino")]
public class ModelTests
{
    [Fact]
    public void DxfLineworkComesInOnTheOriginAtTheWidthAskedOnItsLayer()
    {
        using var doc = Model.WithBox();
        var dxf = Path.Combine(Path.GetTempPath(), $"plan-{Guid.NewGuid():N}.dxf");
        // The DXF holds an ENTITIES section with a LINE from (20, 30) to (70, 30) and a closed
        // LWPOLYLINE through (20, 30), (70, 40) and (20, 40), both on layer walls.
        File.WriteAllLines(dxf,
        [
            "0", "SECTION", "2", "ENTITIES",
            "0", "LINE", "8", "walls", "10", "20", "20", "30", "30", "0", "11", "70", "21", "30", "31", "0",
            "0", "LWPOLYLINE", "8", "walls", "90", "3", "70", "1", "10", "20", "20", "30", "10", "70", "20", "40", "10", "20", "20", "40",
            "0", "ENDSEC", "0", "EOF",
        ]);

        // Worked through: the drawing spans 50 by 10 units, so a width of 10 scales it by 0.2. Its
        // lower corner moves to the origin and its height becomes 2.
        var ids = DxfImport.Import(doc, dxf, 10);

        Assert.Equal(2, ids.Count);
        var box = BoundingBox.Empty;
        foreach (var id in ids)
        {
            var o = doc.Objects.FindId(id)!;
            // Every object goes on DxfImport.LayerName rather than the DXF's own walls layer, and
            // each name starts with the file's plan prefix.
            Assert.Equal((DxfImport.LayerName, "plan"), (doc.Layers.FindIndex(o.Attributes.LayerIndex)!.Name, o.Attributes.Name![..4]));
            box.Union(o.Geometry.GetBoundingBox(true));
        }
        Assert.Equal(new Point3d(0, 0, 0), box.Min);
        Assert.Equal(10, box.Max.X, 9);
        Assert.Equal(2, box.Max.Y, 9);
        // Nothing in this model hid or locked the import layer, so the import reports that it did
        // not have to turn it on.
        Assert.False(DxfImport.LayerTurnedOn);
        File.Delete(dxf);
    }

    [Fact]
    public void ALayerHiddenHereOrThroughItsParentIsTurnedBackOn()
    {
        using var doc = Model.WithBox();
        // The parent is hidden, and the child is locked and hidden in the active viewport only, so
        // each way a layer can be out of reach is set up at once.
        var parent = doc.Layers[doc.Layers.Add("site", Color.Gray)];
        parent.IsVisible = false;
        doc.Layers.Modify(parent, parent.Index, quiet: true);
        var child = doc.Layers[doc.Layers.Add(DxfImport.LayerName, Color.Black)];
        child.ParentLayerId = parent.Id;
        child.IsLocked = true;
        child.SetPerViewportVisible(doc.Views.ActiveView!.ActiveViewport.Id, false);
        doc.Layers.Modify(child, child.Index, quiet: true);

        // Ready finds the existing layer by name rather than adding a second one, and turnedOn
        // reports that it had to change something.
        var index = ModelLayer.Ready(doc, DxfImport.LayerName, Color.Black, out var turnedOn);

        Assert.Equal((child.Index, true), (index, turnedOn));
        var now = doc.Layers.FindIndex(index)!;
        Assert.True(now.IsVisible && !now.IsLocked && now.PerViewportIsVisible(doc.Views.ActiveView.ActiveViewport.Id));
        // Showing the layer also means showing its hidden parent.
        Assert.True(doc.Layers.FindId(parent.Id)!.IsVisible);
        // Once everything is visible and unlocked, a second call changes nothing and reports
        // false.
        ModelLayer.Ready(doc, DxfImport.LayerName, Color.Black, out turnedOn);
        Assert.False(turnedOn);
    }

    [Fact]
    public void APictureIsBakedEmbeddedOnItsLayerAtItsOwnShape()
    {
        using var doc = Model.WithBox();
        var path = Path.Combine(Path.GetTempPath(), $"render-{Guid.NewGuid():N}.png");
        // A 200 by 100 picture, so its shape is 2 to 1.
        using (var image = new Bitmap(200, 100)) image.Save(path, ImageFormat.Png);

        var id = PictureBake.Add(doc, path, Plane.WorldXY, 10, out var layerTurnedOn);

        var picture = Assert.IsType<PictureObject>(doc.Objects.FindId(id));
        Assert.False(layerTurnedOn);
        Assert.Equal(PictureBake.LayerName, doc.Layers.FindIndex(picture.Attributes.LayerIndex)!.Name);
        Assert.Equal(Path.GetFileNameWithoutExtension(path), picture.Attributes.Name);
        Assert.NotNull(picture.EmbeddedBitmap);
        // Worked through: a width of 10 on WorldXY keeps the 2 to 1 shape, so the picture runs
        // from the origin to (10, 5, 0).
        Assert.Equal(new Point3d(10, 5, 0), picture.Geometry.GetBoundingBox(true).Max);
        Assert.Equal(10000, PictureBake.DefaultWidth(doc));
        File.Delete(path);
    }
}
