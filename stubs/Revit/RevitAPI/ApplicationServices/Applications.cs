// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>The host application as an add-in sees it at start.</summary>
public class ControlledApplication
{
    public ControlledApplication(string versionNumber) { VersionNumber = versionNumber; }

    public string VersionNumber { get; }
}

/// <summary>The running session: its version and its shared-parameter file.</summary>
public class Application
{
    public Application(string versionNumber) { VersionNumber = versionNumber; }

    public string VersionNumber { get; }

    public string SharedParametersFilename { get; set; } = "";

    /// <summary>Null when the file named by SharedParametersFilename does not exist.</summary>
    public DefinitionFile OpenSharedParameterFile() =>
        File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;
}
