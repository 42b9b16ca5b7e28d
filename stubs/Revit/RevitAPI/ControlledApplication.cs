// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.ApplicationServices;

/// <summary>The host application as an add-in sees it at start.</summary>
public class ControlledApplication
{
    public ControlledApplication(string versionNumber) { VersionNumber = versionNumber; }

    public string VersionNumber { get; }
}
