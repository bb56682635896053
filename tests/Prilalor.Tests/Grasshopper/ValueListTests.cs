using Grasshopper.Kernel.Special;
using Prilalor.Tests.Service;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

/// <summary>Value lists for the components' choice inputs, on placing and from their menus.</summary>
[Collection(RenderServiceCollection.Name)]
public class ValueListTests
{
    /// <summary>
    /// With the setting on, a component placed from the canvas gets value lists in its empty choice inputs; turned off
    /// from the menu, none come until the menu makes them. Engines' menu makes the engine list, Get Started's the
    /// example list.
    /// </summary>
    [Fact]
    public void ValueListsComeOnPlacingAndFromTheMenus()
    {
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas(valueListsOnAdd: true);
        var capture = canvas.Place("Capture");
        canvas.Until(() => Canvas.In(capture, "View").SourceCount == 1);
        var views = Assert.IsType<GH_ValueList>(Canvas.In(capture, "View").Sources[0]);
        Assert.Contains(views.ListItems, item => item.Name == "Perspective");

        Canvas.Menu(capture, "Add value lists to new prilalor components");
        var depth = canvas.Place("Depth");
        canvas.Idle(500);
        Assert.Equal(0, Canvas.In(depth, "View").SourceCount);
        Canvas.Menu(depth, "Create a value list for View");
        canvas.Until(() => Canvas.In(depth, "View").SourceCount == 1);

        var engines = canvas.Place("Engines");
        canvas.Until(() => Canvas.Out(engines, "Names").Count > 0);
        Canvas.Menu(engines, "Create engine list");
        canvas.Until(() => canvas.Doc.Objects.OfType<GH_ValueList>().Any(l => l.NickName == "Engine"));
        Assert.Equal(Canvas.Out(engines, "Available").Count(a => a == "True"),
            canvas.Doc.Objects.OfType<GH_ValueList>().Single(l => l.NickName == "Engine").ListItems.Count);

        var start = canvas.Place("Get Started");
        Canvas.Menu(start, "Create example list");
        canvas.Until(() => Canvas.In(start, "Example").SourceCount == 1);
    }
}
