/*
 * Loads the built Grasshopper library from the test output as Grasshopper would. It places each of
 * its components on a fresh canvas with nothing wired, then solves and draws them. Each component
 * must compute with no error messages, and the canvas must paint without errors.
 */
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

public class ComponentTests
{
    /// <summary>The plug-in, loaded the way Grasshopper loads it; every component placed on a canvas with nothing wired, solved and drawn.</summary>
    [Fact]
    public void EveryComponentIsPlacedSolvedAndDrawnWithNoInput()
    {
        var gha = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Prilalor.Grasshopper.gha");
        Assert.NotNull(Instances.ComponentServer.LoadLibrary(gha));
        Assert.Empty(Instances.ComponentServer.LoadingErrors);
        var components = Instances.ComponentServer.ObjectProxies
            .Where(p => p.Type.Assembly.GetName().Name == "Prilalor.Grasshopper" && typeof(IGH_Component).IsAssignableFrom(p.Type)).ToList();
        // The number of components the library is expected to carry.
        Assert.Equal(31, components.Count);

        var canvas = new GH_Canvas { Document = Instances.DocumentServer.AddNewDocument() };
        // All go at the same point; only solving and drawing matter here.
        foreach (var component in components) canvas.InstantiateNewObject(component.Guid, new(0, 0), false);
        canvas.Document.NewSolution(false);
        canvas.Refresh();

        foreach (var component in canvas.Document.Objects.OfType<IGH_Component>())
        {
            Assert.Equal(GH_SolutionPhase.Computed, component.Phase);
            Assert.Empty(component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        }
        Assert.Empty(canvas.PaintErrors);
    }
}
