using Xunit;

namespace Prilalor.Tests.RhinoPlugin;

/// <summary>The Grasshopper examples the panel's menu opens, on a canvas of the Grasshopper stand-in.</summary>
public class PanelExamplesTests
{
    [Fact]
    public void AnExampleFromThePanelLandsOnANewGrasshopperCanvas()
    {
        using (var bare = new RhinoSession())
        {
            // Grasshopper without prilalor installed: the panel waits for it, then says so.
            var said = bare.Type("prilalor", "Press #1", "Press \"1 · Massing options sweep\"", "wait 22", "close");
            Assert.Contains("Grasshopper opened without prilalor.", said);
        }

        using var rhino = new RhinoSession();
        // Installed as Grasshopper installs a plug-in: into its libraries folder.
        var libraries = Directory.CreateDirectory(Path.Combine(rhino.Home, "Grasshopper", "Libraries")).FullName;
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Prilalor.Grasshopper.gha"), Path.Combine(libraries, "Prilalor.Grasshopper.gha"));
        var canvas = rhino.Type("prilalor", "Press #1", "Press \"5 · Sketch to render\"", "list", "close");
        Assert.Contains("prilalor: Example 5 · Sketch to render is on a new Grasshopper canvas.", canvas);
        Assert.Contains("Line Drawing (prilalor Line Drawing)", canvas);
        Assert.Contains("prilalor · Example 5 · Sketch to render (Group)", canvas);
    }
}
