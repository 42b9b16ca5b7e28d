// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

/// <summary>The elements the user has selected in the active window.</summary>
public class Selection
{
    private List<ElementId> _ids = new();

    public ICollection<ElementId> GetElementIds() => _ids.ToList();

    public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds.ToList();
}
