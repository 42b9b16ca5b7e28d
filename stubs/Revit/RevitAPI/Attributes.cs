// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual = 0, ReadOnly = 1 }

[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
    public TransactionAttribute(TransactionMode mode) { }
}
