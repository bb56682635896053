using Rhino;
using Rhino.Commands;

#nullable enable

namespace Prilalor.Capture;

/// <summary>
/// Keeps a render that has nothing chosen from drawing what happens to be selected.
/// </summary>
/// <remarks>
/// <para>
/// A render request names a view or a style, not geometry, so it captures whatever is selected
/// at the moment it runs, and a selection highlight across a result is what that looks like.
/// </para>
/// <para>
/// Whole objects only: an object with a component-level selection - a subset of it - is left
/// alone; an objects-only selection is what contaminates a capture. What is taken away is put
/// back when the capture is done.
/// </para>
/// </remarks>
internal sealed class SelectionHidden : IDisposable
{
    private readonly RhinoDoc _doc;
    private readonly List<Guid> _ids = [];

    /// <summary>Hides the objects-only selection.</summary>
    /// <param name="doc">The document.</param>
    public SelectionHidden(RhinoDoc doc)
    {
        _doc = doc;

        try
        {
            foreach (var rhinoObject in doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false))
            {
                // An object with sub-objects selected is left selected and is not recorded, so
                // Dispose does not touch it.
                if (rhinoObject.GetSelectedSubObjects() is { Length: > 0 })
                {
                    continue; // a subset, chosen on purpose
                }

                // The id is recorded before the deselect, so if it throws, Dispose still reselects
                // that object.
                _ids.Add(rhinoObject.Id);
                rhinoObject.Select(false);
            }
        }
        catch
        {
            // What was already changed is put back before the failure is passed on.
            Dispose();
            throw;
        }
    }

    /// <summary>Puts the selection back as it was.</summary>
    public void Dispose()
    {
        foreach (var id in _ids)
        {
            // Objects are selected again by id; every recorded id gets reselected.
            _doc.Objects.Select(id);
        }

        // Clearing the list makes a second Dispose do nothing.
        _ids.Clear();
    }
}
