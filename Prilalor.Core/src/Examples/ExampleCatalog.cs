/*
 * Holds the five example definitions as one read-only list, built the first time the class is
 * used, and finds one from a word a person types. Each entry is one fluent ExampleSketch chain:
 * Title sets the number and the instructions, nodes are added under string ids, Wire joins a named
 * output of one id to a named input of another, Preset fixes an input's value, and Build yields
 * the ExampleDefinition. Find matches the typed word against the numbers and names given to Build,
 * so those two arguments are what a person types.
 */
namespace Prilalor.Core.Examples;

/// <summary>
/// The ready-made definitions Get Started and the Rhino panel offer, numbered from 1 in the order
/// they are listed.
/// </summary>
internal static class ExampleCatalog
{
    /// <summary>
    /// Each Build number matches its place in this list (1 to 5), and Find's message relies on
    /// that. The ids given to Component, Add and Panel are the names Wire and Preset use, so
    /// renaming a node means renaming it in every Wire and Preset of its chain. Every Wire end with
    /// an empty port name here is a slider, panel or recorder rather than a component. One output
    /// may feed several inputs, as capture's Image feeds both render's Source and viewer's Before.
    /// </summary>
    public static readonly IReadOnlyList<ExampleDefinition> All =
    [
        new ExampleSketch()
            .Title(1, "Massing options sweep", "With the box in Rhino's active view, drag Height to a few values: Line Drawing draws each box, the Recorder keeps every drawing and Create Set drops repeats.\nThen click Render: one render per height, all with one seed, so the options differ by design, not by luck.")
            .Account()
            .Add(new ExampleNode("height", ExampleNodeKind.Slider, 0) { NickName = "Height", Minimum = 3, Maximum = 30, Value = 9, Metres = true })
            .Component("point", ExamplePorts.ConstructPoint, 1)
            .Component("box", ExamplePorts.Box2Pt, 2)
            .Component("lines", ExamplePorts.LineDrawing, 3, reserve: 120)
            .Add(new ExampleNode("drawings", ExampleNodeKind.Recorder, 4) { NickName = "Drawings" })
            .Component("options", ExamplePorts.CreateSet, 5)
            .Component("render", ExamplePorts.Render, 6, reserve: 120)
            .Wire("height", "", "point", "Z coordinate")
            .Wire("point", "Point", "box", "Point B")
            .Wire("box", "Box", "lines", "Geometry")
            .Wire("lines", "Image", "drawings", "")
            .Wire("drawings", "", "options", "List")
            .Wire("options", "Set", "render", "Source")
            .Preset("point", "X coordinate", 24, metres: true)
            .Preset("point", "Y coordinate", 16, metres: true)
            .Preset("render", "Prompt", "an office block of timber and glass on a city street, overcast")
            .Preset("render", "Seed", 7)
            .Build(1, "Massing options sweep"),
        new ExampleSketch()
            .Title(2, "Façade study", "Show the façade in the Front view and type the path of a façade photo you like into the Photo panel: its materials lead the render.\nClick Capture if the view changed, then Render.")
            .Account()
            .Component("capture", ExamplePorts.Capture, 0, reserve: 120)
            .Add(new ExampleNode("photo", ExampleNodeKind.Panel, 0) { NickName = "Photo", Text = "", Width = 240, Height = 24 })
            .Component("reference", ExamplePorts.Reference, 1)
            .Component("settings", ExamplePorts.Settings, 1)
            .Panel("prompt", 1, "a street façade of brick and timber, tall windows, soft daylight", 240, 44)
            .Component("render", ExamplePorts.Render, 2, reserve: 120)
            .Component("viewer", ExamplePorts.Viewer, 3)
            .Wire("photo", "", "reference", "Image")
            .Wire("capture", "Image", "render", "Source")
            .Wire("reference", "References", "render", "References")
            .Wire("settings", "Settings", "render", "Settings")
            .Wire("prompt", "", "render", "Prompt")
            .Wire("render", "Images", "viewer", "Image")
            .Wire("capture", "Image", "viewer", "Before")
            .Preset("capture", "View", "Front")
            .Preset("reference", "Role", "material")
            .Preset("settings", "Mode", "exterior")
            .Build(2, "Façade study"),
        new ExampleSketch()
            .Title(3, "Interior staging", "Look into an empty room in the Perspective view: Staging furnishes it as the prompt says.\nClick Capture if the view changed, then Render on Staging.")
            .Account()
            .Component("capture", ExamplePorts.Capture, 0, reserve: 120)
            .Component("settings", ExamplePorts.Settings, 1)
            .Component("staging", ExamplePorts.Staging, 2, reserve: 120)
            .Component("viewer", ExamplePorts.Viewer, 3)
            .Wire("capture", "Image", "staging", "Source")
            .Wire("settings", "Settings", "staging", "Settings")
            .Wire("staging", "Images", "viewer", "Image")
            .Wire("capture", "Image", "viewer", "Before")
            .Preset("capture", "View", "Perspective")
            .Preset("settings", "Mode", "interior")
            .Preset("staging", "Prompt", "Scandinavian living room, oak and linen")
            .Build(3, "Interior staging"),
        new ExampleSketch()
            .Title(4, "Masterplan aerial", "Render the site from the Top view as a masterplan aerial.\nClick Capture if the view changed, then Render.")
            .Account()
            .Component("capture", ExamplePorts.Capture, 0, reserve: 120)
            .Panel("prompt", 0, "an aerial of a new neighbourhood, tree-lined streets and courtyards, late afternoon", 240, 44)
            .Component("render", ExamplePorts.Render, 1, reserve: 120)
            .Component("viewer", ExamplePorts.Viewer, 2)
            .Wire("capture", "Image", "render", "Source")
            .Wire("prompt", "", "render", "Prompt")
            .Wire("render", "Images", "viewer", "Image")
            .Wire("capture", "Image", "viewer", "Before")
            .Preset("capture", "View", "Top")
            .Preset("render", "Mode", "masterplan")
            .Build(4, "Masterplan aerial"),
        new ExampleSketch()
            .Title(5, "Sketch to render", "Line Drawing draws the model in the active view as clean lines; Render turns the drawing into a picture.\nClick Draw lines after moving the camera, then Render.")
            .Account()
            .Component("lines", ExamplePorts.LineDrawing, 0, reserve: 120)
            .Panel("prompt", 0, "a concrete house with large windows in a pine forest", 240, 44)
            .Component("render", ExamplePorts.Render, 1, reserve: 120)
            .Component("viewer", ExamplePorts.Viewer, 2)
            .Wire("lines", "Image", "render", "Source")
            .Wire("prompt", "", "render", "Prompt")
            .Wire("render", "Images", "viewer", "Image")
            .Wire("lines", "Image", "viewer", "Before")
            .Build(5, "Sketch to render"),
    ];

    /// <summary>The example a person named by its number or its name (case ignored); null with the reason otherwise.</summary>
    public static ExampleDefinition? Find(string text, out string? problem)
    {
        // A null text becomes empty, and surrounding spaces are dropped, so " 3 " finds example 3.
        var word = (text ?? "").Trim();
        // A word that parses as an integer is matched only against numbers, never against names:
        // "03" finds example 3, "9" finds nothing, and a name made only of digits could never be
        // reached. Any other word is compared with the names using ordinal rules that ignore case,
        // so "sketch to render" finds example 5, but "Facade study" does not find "Façade study".
        var found = int.TryParse(word, out var number)
            ? All.FirstOrDefault(e => e.Number == number)
            : All.FirstOrDefault(e => string.Equals(e.Name, word, StringComparison.OrdinalIgnoreCase));
        // The range in the message comes from All.Count, so it is correct only while the numbers
        // run from 1 to Count without gaps. The message lists every name in catalog order, for
        // example: There is no example "9". Use 1–5 or a name: Massing options sweep, Façade
        // study, and so on.
        problem = found is null
            ? $"There is no example \"{word}\". Use 1–{All.Count} or a name: {string.Join(", ", All.Select(e => e.Name))}."
            : null;
        // problem is null exactly when an example is returned, so a caller can test either one.
        return found;
    }
}
