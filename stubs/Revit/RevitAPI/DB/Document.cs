// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.DB;

public class Document
{
}
