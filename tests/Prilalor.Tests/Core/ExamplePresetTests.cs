using Prilalor.Core.Examples;
using Xunit;

namespace Prilalor.Tests.Core;

public class ExamplePresetTests
{
    [Fact]
    public void EveryPresetSetsADeclaredInputAndExamplesAreFoundByNumberOrName()
    {
        // The inserter refuses a whole example when a preset names an input its component lacks.
        foreach (var example in ExampleCatalog.All)
            foreach (var preset in example.Presets)
                Assert.True(ExamplePorts.All[example.Find(preset.Node)!.Component].HasInput(preset.Input), $"{example.Title}: {preset}");

        Assert.Equal(2, ExampleCatalog.Find(" 2 ", out _)!.Number);
        Assert.Equal(3, ExampleCatalog.Find("edit AN area", out _)!.Number);
        Assert.Null(ExampleCatalog.Find("9", out var problem));
        Assert.StartsWith("There is no example \"9\". Use 1–4 or a name: Render a view,", problem);
    }
}
