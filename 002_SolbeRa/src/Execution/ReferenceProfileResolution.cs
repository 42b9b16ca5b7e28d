namespace SolbeRa.Execution;

/// <summary>
/// The reference set a compile resolved to. This version only hands it from the compile step to
/// the Revit queue; nothing reads its contents yet.
/// </summary>
public sealed class ReferenceProfileResolution
{
}
