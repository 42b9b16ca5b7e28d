// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.DB.Events;

/// <summary>What changed in one document by one committed transaction.</summary>
public class DocumentChangedEventArgs : EventArgs
{
    private readonly Document _document;
    private readonly ICollection<ElementId> _added, _modified, _deleted;

    public DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted)
    {
        _document = document;
        _added = added;
        _modified = modified;
        _deleted = deleted;
    }

    public Document GetDocument() => _document;
    public ICollection<ElementId> GetAddedElementIds() => _added;
    public ICollection<ElementId> GetModifiedElementIds() => _modified;
    public ICollection<ElementId> GetDeletedElementIds() => _deleted;
}
