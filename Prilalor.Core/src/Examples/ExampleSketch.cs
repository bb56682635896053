/*
 * Describes example sketches as data: the records hold a finished example, and ExamplePorts lists
 * each component's declared input and output ports, keyed by display name. ExampleSketch is a
 * fluent builder that collects nodes, wires and presets into private lists and turns them into an
 * ExampleDefinition. Title must be called before Build, because Build finds the title note by its
 * band and reads the explanation back out of that note's text. Nothing here checks wires against
 * ExamplePorts; the builder only records what it is given.
 */
using System.Linq;

namespace Prilalor.Core.Examples;

/// <summary>A committed input value; <see cref="Metres"/> marks a distance given in metres.</summary>
public sealed record ExamplePreset(string Node, string Input, object? Value)
{
    /// <summary>
    /// Init-only and false unless set, which ExampleSketch.Preset does through its metres argument.
    /// </summary>
    public bool Metres { get; init; }
}

/// <summary>An example, fully described: title, explanation, nodes, wires and presets.</summary>
public sealed record ExampleDefinition(
    int Number,
    string Name,
    string Explanation,
    IReadOnlyList<ExampleNode> Nodes,
    IReadOnlyList<ExampleWire> Wires,
    IReadOnlyList<ExamplePreset> Presets)
{
    /// <summary>
    /// For Number 3 and Name "Upscale" this gives "Example 3 · Upscale", the same heading
    /// ExampleSketch.Title writes into the title note.
    /// </summary>
    public string Title => $"Example {Number} · {Name}";

    /// <summary>
    /// The match is ordinal and case-sensitive, and the result is null when no node has the id. If
    /// ids repeat, the earliest node in Nodes wins.
    /// </summary>
    public ExampleNode? Find(string id) => Nodes.FirstOrDefault(n => string.Equals(n.Id, id, StringComparison.Ordinal));
}

/// <summary>A component's port surface — the compatibility contract.</summary>
public sealed record ExampleComponent(string Name, Guid Id, string? ClassName, IReadOnlyList<string> Inputs, IReadOnlyList<string> Outputs)
{
    /// <summary>Whether the descriptor declares an input port of this name.</summary>
    public bool HasInput(string name) => Inputs.Contains(name, StringComparer.Ordinal);

    /// <summary>Whether the descriptor declares an output port of this name.</summary>
    public bool HasOutput(string name) => Outputs.Contains(name, StringComparer.Ordinal);
}

/// <summary>
/// The port surface of every component an example uses. A wire naming a port
/// that is not declared here does not match the component.
/// </summary>
internal static class ExamplePorts
{
    /// <summary>
    /// Render, Staging, Upscale and Edit all share this one array, so they declare the same
    /// outputs. It is declared above them because static initialisers run in text order.
    /// </summary>
    private static readonly string[] PressOutputs = ["Results", "Images", "Links", "Price", "Status"];

    /// <summary>
    /// Name is the key in All and the value nodes store in Component. Each Guid is parsed once,
    /// when the type initialises.
    /// </summary>
    public static readonly ExampleComponent SignIn = new("prilalor Sign In", Guid.Parse("a3f1e0b2-7c44-4d1e-9b8f-1e2d3c4b5a61"),
        "SignInComponent", Inputs: ["Sign In", "Sign Out"], Outputs: ["Signed In", "Account", "Credits"]);

    public static readonly ExampleComponent Project = new("prilalor Project", Guid.Parse("70c980da-4791-42c2-85cc-23537f7d740b"),
        "ProjectComponent", Inputs: ["Name", "Create", "Project id"], Outputs: ["Project id", "Name", "Link", "Renders", "Count", "Status"]);

    public static readonly ExampleComponent Capture = new("prilalor Capture", Guid.Parse("97bc3d9f-c246-489b-8629-2496d278dec9"),
        "CaptureComponent", Inputs: ["View", "Display mode", "Width", "Transparent", "Grid", "Auto", "Capture"], Outputs: ["Image", "Width", "Height"]);

    public static readonly ExampleComponent LineDrawing = new("prilalor Line Drawing", Guid.Parse("f921e664-aa15-416d-8fe7-a35a789d14f5"),
        "LineDrawingComponent", Inputs: ["Geometry", "View", "Width", "Line weight", "Background", "Hidden", "Capture"], Outputs: ["Image", "Width", "Height"]);

    public static readonly ExampleComponent Render = new("prilalor Render", Guid.Parse("4b2a2ca5-d25b-4d6c-ac41-1eb0f6f78ffb"),
        "PrilalorRenderComponent", Inputs: ["Source", "View", "Width", "Prompt", "Mode", "Engine", "Settings", "References", "Seed", "Variations", "Run"], Outputs: PressOutputs);

    public static readonly ExampleComponent Staging = new("prilalor Staging", Guid.Parse("6b0b9a68-758f-4959-9e8b-0dfd4776d738"),
        "StagingComponent", Inputs: ["Source", "View", "Width", "Prompt", "Settings", "Seed", "Run"], Outputs: PressOutputs);

    public static readonly ExampleComponent Settings = new("prilalor Settings", Guid.Parse("4419af51-eef7-4df3-9cc7-fd03982d2d20"),
        "SettingsComponent", Inputs: ["Mode", "Engine"], Outputs: ["Settings", "Summary"]);

    public static readonly ExampleComponent Reference = new("prilalor Reference", Guid.Parse("a1678d31-b849-4510-b17d-fd508b4fcbe3"),
        "ReferenceComponent", Inputs: ["Image", "Role"], Outputs: ["References"]);

    public static readonly ExampleComponent Upscale = new("prilalor Upscale", Guid.Parse("7330fc1d-915e-4cc5-95a3-a17c2a1d1fb7"),
        "UpscaleComponent", Inputs: ["Source", "Run"], Outputs: PressOutputs);

    public static readonly ExampleComponent Edit = new("prilalor Edit", Guid.Parse("9664dd29-0059-47c1-bba2-f13359254838"),
        "EditComponent", Inputs: ["Source", "Prompt", "Region", "Engine", "Run"], Outputs: PressOutputs);

    public static readonly ExampleComponent Mask = new("prilalor Mask", Guid.Parse("9f797819-69fe-4fa4-9225-5b719c2502b2"),
        "MaskComponent", Inputs: ["Curves", "View", "Image"], Outputs: ["Region", "Area"]);

    public static readonly ExampleComponent Viewer = new("prilalor Viewer", Guid.Parse("8a861ed8-ba63-4c5e-8acf-5ab0eb39f26d"),
        "ViewerComponent", Inputs: ["Image", "Before", "Size"], Outputs: ["Image"]);

    public static readonly ExampleComponent BakePicture = new("prilalor Bake Picture", Guid.Parse("4aefd773-8639-45e7-82e3-99372ec94985"),
        "BakePictureComponent", Inputs: ["Image", "Plane", "Width", "Bake"], Outputs: ["Id"]);

    /// <summary>
    /// ClassName is null only for the three components that are not prefixed with prilalor, which
    /// end the list.
    /// </summary>
    public static readonly ExampleComponent Box2Pt = new("Box 2Pt", Guid.Parse("2a43ef96-8f87-4892-8b94-237a47e8d3cf"),
        null, Inputs: ["Point A", "Point B", "Plane"], Outputs: ["Box"]);

    public static readonly ExampleComponent ConstructPoint = new("Construct Point", Guid.Parse("3581f42a-9592-4549-bd6b-1c0fc39d067b"),
        null, Inputs: ["X coordinate", "Y coordinate", "Z coordinate"], Outputs: ["Point"]);

    public static readonly ExampleComponent CreateSet = new("Create Set", Guid.Parse("98c3c63a-e78a-43ea-a111-514fcf312c95"),
        null, Inputs: ["List"], Outputs: ["Set", "Map"]);

    /// <summary>
    /// This must stay below every descriptor it lists: an earlier field initialiser would see
    /// nulls, and c.Name would throw. ToDictionary throws on a duplicate Name, so every Name must
    /// be unique.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, ExampleComponent> All = new[]
        {
            SignIn, Project, Capture, LineDrawing, Render, Staging, Settings, Reference,
            Upscale, Edit, Mask, Viewer, BakePicture, Box2Pt, ConstructPoint, CreateSet,
        }
        .ToDictionary(c => c.Name, StringComparer.Ordinal);
}

/// <summary>Fluent authoring of an example sketch — one band per concern.</summary>
internal sealed class ExampleSketch
{
    /// <summary>
    /// The fluent methods append to these three lists, and Build copies them.
    /// </summary>
    private readonly List<ExampleNode> _nodes = [];
    private readonly List<ExampleWire> _wires = [];
    private readonly List<ExamplePreset> _presets = [];

    /// <summary>The title note's fixed width.</summary>
    public const int TitleWidth = 620;

    public ExampleSketch Title(int number, string name, string explanation)
    {
        // Estimates the number of text rows. Each explanation line counts 1 plus one for every
        // full 88 characters, and 2 more covers the heading and the blank line. A single
        // 3-character line gives 1 + 2 = 3 rows and a height of 64. One 200-character line gives 3
        // + 2 = 5 rows and a height of 96.
        var lines = explanation.Split('\n').Sum(l => 1 + l.Length / 88) + 2;
        // The id is always "title". Calling Title twice adds two title notes, and Build reads only
        // the first.
        _nodes.Add(new ExampleNode("title", ExampleNodeKind.Note, 0)
        {
            Band = ExampleBand.Title,
            Text = $"Example {number} · {name}\n\n{explanation}",
            Width = TitleWidth,
            Height = 16 * lines + 16,
        });
        return this;
    }

    /// <summary>
    /// Adds the shared sign-in and project nodes, all in the Account band and spread over columns 0
    /// to 2, plus the three wires that connect them.
    /// </summary>
    public ExampleSketch Account()
    {
        Add(new ExampleNode("signin", ExampleNodeKind.Component, 0)
        { Component = ExamplePorts.SignIn.Name, Band = ExampleBand.Account, Shared = ExampleShared.SignIn });
        Add(new ExampleNode("signin.account", ExampleNodeKind.Panel, 1)
        { Width = 240, Height = 44, Band = ExampleBand.Account, Shared = ExampleShared.SignIn });
        Add(new ExampleNode("project.name", ExampleNodeKind.Panel, 0)
        { Text = "prilalor examples", Width = 160, Height = 24, Band = ExampleBand.Account, Shared = ExampleShared.Project });
        Add(new ExampleNode("project", ExampleNodeKind.Component, 1)
        { Component = ExamplePorts.Project.Name, Band = ExampleBand.Account, Shared = ExampleShared.Project });
        Add(new ExampleNode("project.status", ExampleNodeKind.Panel, 2)
        { Width = 240, Height = 44, Band = ExampleBand.Account, Shared = ExampleShared.Project });
        // Panel ends use an empty port name. Component ends must name ports that ExamplePorts
        // declares, such as SignIn's "Account" output and Project's "Name" input and "Status"
        // output.
        Wire("signin", "Account", "signin.account", "");
        Wire("project.name", "", "project", "Name");
        Wire("project", "Status", "project.status", "");
        return this;
    }

    /// <summary>
    /// Duplicate ids are not rejected here, so a later Find returns the first one added.
    /// </summary>
    public ExampleSketch Add(ExampleNode node)
    {
        _nodes.Add(node);
        return this;
    }

    /// <param name="reserve">Extra vertical space below, for a thumbnail that loads later.</param>
    public ExampleSketch Component(string id, ExampleComponent component, int column,
        string? nickName = null, int width = 0, int height = 0, int reserve = 0,
        int leftMargin = 0) =>
        Add(new ExampleNode(id, ExampleNodeKind.Component, column)
        { Component = component.Name, NickName = nickName, Width = width, Height = height,
            Reserve = reserve, LeftMargin = leftMargin });

    /// <summary>
    /// Unlike Component, Panel and Note have nonzero default sizes.
    /// </summary>
    public ExampleSketch Panel(string id, int column, string text, int width = 200, int height = 24) =>
        Add(new ExampleNode(id, ExampleNodeKind.Panel, column) { Text = text, Width = width, Height = height });

    public ExampleSketch Note(string id, int column, string text, int width = 240, int height = 64) =>
        Add(new ExampleNode(id, ExampleNodeKind.Note, column) { Text = text, Width = width, Height = height });

    /// <summary>
    /// Nodes and ports are stored as given. Nothing checks that they exist or are declared in
    /// ExamplePorts.
    /// </summary>
    public ExampleSketch Wire(string from, string output, string to, string input)
    {
        _wires.Add(new ExampleWire(from, output, to, input));
        return this;
    }

    /// <summary>
    /// The value is stored as an object of any type, or null.
    /// </summary>
    public ExampleSketch Preset(string node, string input, object? value, bool metres = false)
    {
        _presets.Add(new ExamplePreset(node, input, value) { Metres = metres });
        return this;
    }

    /// <summary>
    /// The number and name come from the arguments, not from the title note. They should match what
    /// was passed to Title so that Title and Explanation agree.
    /// </summary>
    public ExampleDefinition Build(int number, string name)
    {
        // First throws InvalidOperationException if Title was never called.
        var title = _nodes.First(n => n.Band == ExampleBand.Title).Text!;
        // Takes the text after the first blank-line separator. For "Example 2 · X\n\nHello" the
        // separator sits at index 13, so slicing from 15 returns "Hello", the original
        // explanation. This breaks if the name itself contains "\n\n".
        var explanation = title[(title.IndexOf("\n\n", StringComparison.Ordinal) + 2)..];
        // The copies mean later calls on this sketch do not change the lists held by a definition
        // that was already built.
        return new ExampleDefinition(number, name, explanation, _nodes.ToList(), _wires.ToList(), _presets.ToList());
    }
}
