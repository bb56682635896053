namespace Prilalor.Core.Examples;

/// <summary>
/// The ready-made definitions Get Started and the Rhino panel offer, numbered from 1 in the order
/// they are listed.
/// </summary>
internal static class ExampleCatalog
{
    public static readonly IReadOnlyList<ExampleDefinition> All =
    [
        new ExampleSketch()
            .Title(1, "Render a view", "Capture the Perspective view and render it from a prompt.\nPress Capture, then Run.")
            .Account()
            .Component("capture", ExamplePorts.Capture, 0, reserve: 120)
            .Panel("prompt", 0, "a timber pavilion in a meadow, soft morning light", 240, 44)
            .Component("render", ExamplePorts.Render, 1, reserve: 120)
            .Component("viewer", ExamplePorts.Viewer, 2)
            .Wire("capture", "Image", "render", "Source")
            .Wire("prompt", "", "render", "Prompt")
            .Wire("render", "Images", "viewer", "Image")
            .Wire("capture", "Image", "viewer", "Before")
            .Preset("capture", "View", "Perspective")
            .Build(1, "Render a view"),
        new ExampleSketch()
            .Title(2, "Render a line drawing", "Draw a box as lines and render the drawing as a building.\nPress Capture, then Run.")
            .Account()
            .Component("point", ExamplePorts.ConstructPoint, 0)
            .Component("box", ExamplePorts.Box2Pt, 1)
            .Component("lines", ExamplePorts.LineDrawing, 2, reserve: 120)
            .Component("render", ExamplePorts.Render, 3, reserve: 120)
            .Wire("point", "Point", "box", "Point B")
            .Wire("box", "Box", "lines", "Geometry")
            .Wire("lines", "Image", "render", "Source")
            .Preset("point", "X coordinate", 12, metres: true)
            .Preset("point", "Y coordinate", 8, metres: true)
            .Preset("point", "Z coordinate", 6, metres: true)
            .Preset("render", "Prompt", "a concrete house with large windows")
            .Build(2, "Render a line drawing"),
        new ExampleSketch()
            .Title(3, "Edit an area", "Render a view, then change only the area inside a curve.\nPress Capture, Run on Render, then Run on Edit.")
            .Account()
            .Component("capture", ExamplePorts.Capture, 0, reserve: 120)
            .Component("render", ExamplePorts.Render, 1, reserve: 120)
            .Component("mask", ExamplePorts.Mask, 2)
            .Component("edit", ExamplePorts.Edit, 3, reserve: 120)
            .Wire("capture", "Image", "render", "Source")
            .Wire("render", "Images", "mask", "Image")
            .Wire("render", "Images", "edit", "Source")
            .Wire("mask", "Region", "edit", "Region")
            .Preset("render", "Prompt", "a brick house with a green door")
            .Preset("edit", "Prompt", "replace the cladding with weathered copper")
            .Build(3, "Edit an area"),
        new ExampleSketch()
            .Title(4, "Upscale and place", "Render a view, upscale it and place it in the model as a picture.\nPress Capture, Run, Run on Upscale, then Bake.")
            .Account()
            .Component("capture", ExamplePorts.Capture, 0, reserve: 120)
            .Component("render", ExamplePorts.Render, 1, reserve: 120)
            .Component("upscale", ExamplePorts.Upscale, 2, reserve: 120)
            .Component("bake", ExamplePorts.BakePicture, 3)
            .Wire("capture", "Image", "render", "Source")
            .Wire("render", "Images", "upscale", "Source")
            .Wire("upscale", "Images", "bake", "Image")
            .Preset("render", "Prompt", "a glass museum at dusk")
            .Preset("bake", "Width", 10, metres: true)
            .Build(4, "Upscale and place"),
    ];

    /// <summary>The example a person named by its number or its name (case ignored); null with the reason otherwise.</summary>
    public static ExampleDefinition? Find(string text, out string? problem)
    {
        var word = (text ?? "").Trim();
        var found = int.TryParse(word, out var number)
            ? All.FirstOrDefault(e => e.Number == number)
            : All.FirstOrDefault(e => string.Equals(e.Name, word, StringComparison.OrdinalIgnoreCase));
        problem = found is null
            ? $"There is no example \"{word}\". Use 1–{All.Count} or a name: {string.Join(", ", All.Select(e => e.Name))}."
            : null;
        return found;
    }
}
