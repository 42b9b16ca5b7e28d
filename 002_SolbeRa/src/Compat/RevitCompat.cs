using Autodesk.Revit.DB;

namespace SolbeRa.Compat;

/// <summary>
/// ElementId as a 64-bit value, the form Revit 2024 and later use.
/// </summary>
internal static class RevitCompat
{
    internal static long GetElementIdValue(this ElementId id) => id.Value;

    internal static ElementId CreateElementId(long value) => new ElementId(value);
}
