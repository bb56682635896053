using Grasshopper.Kernel;
using Prilalor.Core;

namespace Prilalor.Grasshopper.Components;

// The definition's project, resolved in one place for every component
// that publishes one, through the shared board (ProjectBoard.Shared).
internal static class DefinitionProjects
{
    // The root document: follow the Owner chain up (at most 16 steps) until a
    // document has no owner document or owns itself.
    public static GH_Document Root(GH_Document doc)
    {
        // The 16-step cap stops a cycle of owners longer than one from looping forever.
        for (var i = 0; i < 16; i++)
        {
            var o = doc?.Owner?.OwnerDocument();
            if (o is null || ReferenceEquals(o, doc))
                break;
            doc = o;
        }
        return doc;
    }

    // The definition's project, or null.
    public static DefinitionProject? For(GH_Document doc) => Winner(doc)?.Item2;

    // The first claim on the root document whose claiming object is not locked,
    // with the claiming id.
    public static (Guid, DefinitionProject)? Winner(GH_Document doc)
    {
        var root = Root(doc);
        // Claims on a locked object are passed over, so the next unlocked claim wins; an object
        // not found counts as unlocked.
        foreach (var (id, project) in ProjectBoard.Shared.Claims(root))
            if (root.FindObject(id, false) is not GH_ActiveObject { Locked: true })
                return (id, project);
        return null;
    }
}
