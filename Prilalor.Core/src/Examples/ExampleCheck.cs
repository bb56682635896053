namespace Prilalor.Core.Examples;

/// <summary>What makes an example impossible to insert as written, before anything is put on a canvas.</summary>
internal static class ExampleCheck
{
    /// <summary>Every problem, in words; none for an example that can be inserted.</summary>
    public static IReadOnlyList<string> Problems(ExampleDefinition example)
    {
        var problems = new List<string>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in example.Nodes)
        {
            if (!ids.Add(node.Id)) problems.Add($"two nodes are called \"{node.Id}\".");
            if (node.Kind == ExampleNodeKind.Component && !ExamplePorts.All.ContainsKey(node.Component))
                problems.Add($"\"{node.Id}\" names no known component (\"{node.Component}\").");
        }
        if (!example.Nodes.Any(n => n.Band == ExampleBand.Title)) problems.Add("it has no title.");

        // A component's ports must be ones it declares; anything else has the one unnamed port.
        string? Port(string id, string port, bool input)
        {
            var node = example.Find(id);
            if (node is null) return $"\"{id}\" is no node of the example.";
            if (node.Kind != ExampleNodeKind.Component || !ExamplePorts.All.TryGetValue(node.Component, out var c))
                return node.Kind != ExampleNodeKind.Component && port.Length > 0 ? $"\"{id}\" has no port \"{port}\"." : null;
            return (input ? c.HasInput(port) : c.HasOutput(port)) ? null : $"{c.Name} has no {(input ? "input" : "output")} \"{port}\".";
        }
        foreach (var wire in example.Wires)
        {
            if (Port(wire.From, wire.Output, false) is { } from) problems.Add(from);
            if (Port(wire.To, wire.Input, true) is { } to) problems.Add(to);
        }
        foreach (var preset in example.Presets)
            if (Port(preset.Node, preset.Input, true) is { } at) problems.Add(at);
        return problems;
    }
}
