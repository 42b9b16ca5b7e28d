// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

/// <summary>The elements the user has selected in the active window.</summary>
public class Selection
{
    private readonly List<ElementId> _ids = new();

    public ICollection<ElementId> GetElementIds() => _ids.ToList();
}
