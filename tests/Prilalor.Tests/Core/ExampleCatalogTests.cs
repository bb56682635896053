using Prilalor.Core.Examples;
using Xunit;

namespace Prilalor.Tests.Core;

public class ExampleCatalogTests
{
    [Fact]
    public void EveryExampleWiresOnlyPortsItsComponentsDeclare()
    {
        foreach (var example in ExampleCatalog.All)
            foreach (var wire in example.Wires)
            {
                var from = example.Find(wire.From)!;
                var to = example.Find(wire.To)!;
                if (from.Kind == ExampleNodeKind.Component) Assert.True(ExamplePorts.All[from.Component].HasOutput(wire.Output), $"{example.Title}: {wire}");
                if (to.Kind == ExampleNodeKind.Component) Assert.True(ExamplePorts.All[to.Component].HasInput(wire.Input), $"{example.Title}: {wire}");
            }
    }
}
