/*
 * Checks library, project and workflow calls against the shared render service. Each test makes
 * its own renders so that its results do not depend on other tests. LibraryFetch lists renders
 * together with thumbnails kept in Services.Cache. ProjectLookup resolves projects by name, and
 * renders are tied to a project by making them inside ProjectScope.RunAsync.
 */
using Prilalor.Core;
using Prilalor.Core.Mcp;
using Xunit;

namespace Prilalor.Tests.Service;

[Collection(RenderServiceCollection.Name)]
public class LibraryTests
{
    static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task TheLibraryListsRendersAndKeepsFavourites()
    {
        var (id, _) = await StandIn.RenderedAsync("a library by the harbour");

        // The words "harbour library" match the prompt in any order. Single requires that this is
        // the only render found.
        var entry = Assert.Single(await LibraryFetch.ListAsync(Services.Api, Services.Cache, new LibraryQuery(Words: "harbour library"), None));
        Assert.Equal(id, entry.Item.RenderId);
        Assert.True(File.Exists(entry.Thumb));

        // Changes lists only the field that was updated, here just favorite.
        Assert.Equal(["favorite"], (await Services.Api.UpdateRenderAsync(id, new RenderUpdate(Favorite: true), None)).Changes);
        Assert.Contains(await LibraryFetch.ListAsync(Services.Api, Services.Cache, new LibraryQuery(FavouritesOnly: true), None),
            e => e.Item.RenderId == id);
    }

    [Fact]
    public async Task AProjectIsMadeOnceAndHoldsTheRendersMadeInIt()
    {
        var name = "Harbour " + Guid.NewGuid().ToString("N")[..6];
        // The true argument lets the lookup create the project when no project of that name
        // exists.
        var made = await ProjectLookup.ResolveAsync(Services.Api, name, null, true, None);
        Assert.True(made!.Created);

        // Renders made inside ProjectScope.RunAsync belong to the given project.
        var (id, _) = await ProjectScope.RunAsync(made.Project.ProjectId, () => StandIn.RenderedAsync());
        // Looking the name up in upper case finds the same project: the match ignores case, and
        // because a project matches, nothing new is created.
        var found = await ProjectLookup.ResolveAsync(Services.Api, name.ToUpperInvariant(), null, true, None);

        // The found project has the same id, was not just created, and counts the one render made
        // in it.
        Assert.Equal((made.Project.ProjectId, false, 1), (found!.Project.ProjectId, found.Created, found.Count));
        Assert.Equal(id, Assert.Single(found.Renders).RenderId);
    }

    [Fact]
    public async Task AWorkflowIsUsedAndAProjectSavedAsOne()
    {
        await StandIn.SignedInAsync();
        // This fetches the first page of up to 24 featured workflows.
        var featured = await Services.Api.ListWorkflowsAsync("featured", null, 24, None);

        // Using a workflow returns a new project id together with the workflow's settings and
        // prompt.
        var used = await Services.Api.UseWorkflowAsync(featured[0].Id, None);
        Assert.True(Guid.TryParse(used.ProjectId, out _));
        Assert.NotEmpty(used.Settings.Values);

        var (id, _) = await ProjectScope.RunAsync(used.ProjectId, () => StandIn.RenderedAsync(used.Prompt));
        // With false as the fourth argument, the saved workflow comes back private. It is then
        // listed under "mine".
        var saved = await Services.Api.SaveWorkflowAsync(used.ProjectId, [id], "My harbour look", false, None);
        Assert.Equal("private", saved.Visibility);
        Assert.Contains(await Services.Api.ListWorkflowsAsync("mine", null, 24, None), w => w.Id == saved.WorkflowId);
    }
}
