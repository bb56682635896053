using Xunit;

namespace Prilalor.Tests.RhinoPlugin;

public class PlugInLoadTests
{
    [Fact]
    public void RhinoLoadsThePlugInAndPrilalorOpensItsPanel()
    {
        using var rhino = new RhinoSession();
        rhino.Type("prilalor");
        var said = rhino.Type("Inspect");

        Assert.Contains("Loaded Prilalor.RhinoPlugin (AtStartup).", rhino.Said);
        Assert.Contains("the prilalor panel is open", rhino.Said);
        // Signed out, the panel holds its welcome page.
        Assert.Contains("PanelButton:Drawable \"Sign in to prilalor\"", said);
    }
}
