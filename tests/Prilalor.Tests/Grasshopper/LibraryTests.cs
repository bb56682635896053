/*
 * Drives a Grasshopper canvas against one shared render service, so the results of one component
 * reach the next by wire. The first test builds a chain. A Project component creates a uniquely
 * named project. Two sources render through Remove Background into that project. Library reads
 * those renders back, Favorite and Save Workflow act on them, and Workflows applies the saved
 * workflow. The second test downloads renders typed in by id, first as plain files and then as a
 * DXF, and checks the files on disk and the objects in the model. Every step waits with Until
 * before the next action, because components update after the call returns.
 */
using Prilalor.Tests.Service;
using Xunit;

namespace Prilalor.Tests.Grasshopper;

/// <summary>The Library tab on the canvas, against the render service stand-in.</summary>
[Collection(RenderServiceCollection.Name)]
public class LibraryTests
{
    /// <summary>
    /// A project created from the canvas is the definition's: its renders go there, where Project and Library list them;
    /// Favorite marks them, Save Workflow keeps them, and Workflows lists the workflow and uses it.
    /// </summary>
    [Fact]
    public void TheDefinitionsProjectTakesItsRendersForLibraryFavoriteAndWorkflows()
    {
        // Signing in first means every placed component sees a signed-in account. Blocking on the
        // task keeps the test synchronous, matching how Canvas is driven one step at a time.
        StandIn.SignedInAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas();
        // Eight characters from a fresh GUID keep the name new on each run. That makes the "No
        // project called" status expected, and the click creates a project instead of finding an
        // old one.
        var name = "Villa " + Guid.NewGuid().ToString("N")[..8];
        var project = canvas.Place("Project");
        Canvas.Set(project, "Name", name);
        // The create button is pressed only once the lookup has reported that no project matches.
        canvas.Until(() => Canvas.Status(project).StartsWith("No project called"));
        canvas.Click(project, "Create project");
        canvas.Until(() => Canvas.Out(project, "Name").SingleOrDefault() == name);

        // Two sources, two renders in one press.
        var capture = canvas.Place("Capture");
        var depth = canvas.Place("Depth");
        var cutout = canvas.Place("Remove Background");
        foreach (var source in new[] { capture, depth })
        {
            Canvas.Set(source, "Width", 512);
            canvas.Wire(source, "Image", cutout, "Source");
        }
        // The button label mentions credits only once both wired sources have been priced.
        // Clicking earlier could press before the cost is known.
        canvas.Until(() => canvas.Buttons(cutout)[0].Contains("credits"));
        canvas.Click(cutout, "Remove background");
        // One press with two sources gives two renders. The project's Renders output reaching two
        // shows that both went to the definition's project.
        canvas.Until(() => Canvas.Out(project, "Renders").Count == 2);

        var library = canvas.Place("Library");
        canvas.Wire(project, "Project id", library, "Project");
        var favourite = canvas.Place("Favorite");
        canvas.Wire(library, "Results", favourite, "Results");
        Canvas.Set(favourite, "Favorite", true);
        // Favorite gets Library's results by wire, so Apply is pressed only after both renders are
        // listed.
        canvas.Until(() => Canvas.Out(library, "Results").Count == 2);
        canvas.Click(favourite, "Apply");
        // Each change line ends in ": favorite", and there is one line per render, so two lines
        // are expected.
        canvas.Until(() => Canvas.Out(favourite, "Changes").Count(c => c.EndsWith(": favorite")) == 2);

        Canvas.Menu(project, "Open in prilalor");
        // Canvas.Opened lists what was sent to the browser. The check proves that the project's
        // own Link output was opened.
        canvas.Until(() => Canvas.Opened().Contains(Canvas.Out(project, "Link")[0]));

        var save = canvas.Place("Save Workflow");
        canvas.Wire(project, "Project id", save, "Project id");
        canvas.Wire(library, "Results", save, "Results");
        Canvas.Set(save, "Name", name + " workflow");
        // The button reads "Save workflow" only once its name, project and results are all in
        // place.
        canvas.Until(() => canvas.Buttons(save)[0] == "Save workflow");
        canvas.Click(save, "Save workflow");
        canvas.Until(() => Canvas.Out(save, "Workflow id").Count == 1);

        var workflows = canvas.Place("Workflows");
        Canvas.Set(workflows, "Scope", "mine");
        canvas.Until(() => Canvas.Out(workflows, "Workflows").Contains(name + " workflow"));
        Canvas.Set(workflows, "Use", Canvas.Out(save, "Workflow id")[0]);
        canvas.Click(workflows, "Apply");
        canvas.Until(() => Canvas.Out(workflows, "Project id").Count == 1);
        // Using the workflow gives a project id that differs from the source project's, so a fresh
        // project was made from it.
        Assert.NotEqual(Canvas.Out(project, "Project id")[0], Canvas.Out(workflows, "Project id")[0]);
    }

    /// <summary>Renders typed in by id download as files (several come as a zip); one downloads as a DXF whose linework comes into the model.</summary>
    [Fact]
    public void DownloadsLandAsFilesAndADxfComesIntoTheModel()
    {
        // Two renders made straight on the service supply the ids that are typed into Download's
        // Results.
        var (first, _) = StandIn.RenderedAsync().GetAwaiter().GetResult();
        var (second, _) = StandIn.RenderedAsync().GetAwaiter().GetResult();
        using var canvas = new Canvas();
        var download = canvas.Place("Download");
        Canvas.Set(download, "Folder", StandIn.Folder("canvas downloads"));
        Canvas.Set(download, "Results", first, second);
        canvas.Click(download, "Download");
        // Two results give two paths on Files. Each path must exist on disk.
        canvas.Until(() => Canvas.Out(download, "Files").Count == 2);
        Assert.All(Canvas.Out(download, "Files"), file => Assert.True(File.Exists(file)));
        Canvas.Menu(download, "Show in folder");
        canvas.Until(() => Canvas.Opened().Contains(StandIn.Folder("canvas downloads")));

        Canvas.Set(download, "Format", "dxf");
        // With DXF chosen and two results still set, the component shows a message before anything
        // is downloaded.
        Assert.Contains(Canvas.Messages(download), m => m.StartsWith("A DXF is made from one render at a time"));
        Canvas.Set(download, "Results", first);
        canvas.Click(download, "Download");
        canvas.Until(() => Canvas.Out(download, "Linework").Count > 0);
        Assert.EndsWith(".dxf", Canvas.Out(download, "Files").Single());
        // Every Linework entry parses as a GUID and must name an object in the canvas's model
        // document.
        Assert.All(Canvas.Out(download, "Linework"), id => Assert.NotNull(canvas.Model.Objects.FindId(Guid.Parse(id))));
    }
}
