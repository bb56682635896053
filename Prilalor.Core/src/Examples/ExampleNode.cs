namespace Prilalor.Core.Examples;

/// <summary>
/// One thing an example places on the canvas: a component, a slider, a button, a panel or a
/// note, in a column of its band. A size of 0 lets the canvas measure it.
/// </summary>
public sealed record ExampleNode(string Id, ExampleNodeKind Kind, int Column)
{
    public ExampleBand Band { get; init; } = ExampleBand.Body;
    public string? Text { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }

    /// <summary>The key of the component in <see cref="ExamplePorts.All"/>.</summary>
    public string Component { get; init; } = "";
    public ExampleShared Shared { get; init; }
    public string? NickName { get; init; }

    /// <summary>Extra room below, for a thumbnail that loads later.</summary>
    public int Reserve { get; init; }
    public int LeftMargin { get; init; }

    /// <summary>A slider's range and value; <see cref="Metres"/> marks a distance in metres.</summary>
    public double Minimum { get; init; }
    public double Maximum { get; init; }
    public double Value { get; init; }
    public int Decimals { get; init; }
    public bool Metres { get; init; }
}

/// <summary>A wire from an output of one node to an input of another; an empty port is a panel's one port.</summary>
public sealed record ExampleWire(string From, string Output, string To, string Input);
