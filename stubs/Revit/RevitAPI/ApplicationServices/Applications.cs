// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>The host application as an add-in sees it at start.</summary>
public class ControlledApplication
{
    public ControlledApplication(string versionNumber) { VersionNumber = versionNumber; }

    public string VersionNumber { get; }
}

/// <summary>The running session: its version, its shared-parameter file and its document events.</summary>
public class Application
{
    public Application(string versionNumber) { VersionNumber = versionNumber; }

    public string VersionNumber { get; }

    public string SharedParametersFilename { get; set; } = "";

    /// <summary>Raised when a transaction with failures ends, before it commits or rolls back.</summary>
    public event EventHandler<FailuresProcessingEventArgs> FailuresProcessing;

    /// <summary>Raised after a transaction committed changes.</summary>
    public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

    /// <summary>Null when the file named by SharedParametersFilename does not exist.</summary>
    public DefinitionFile OpenSharedParameterFile() =>
        File.Exists(SharedParametersFilename) ? new DefinitionFile(SharedParametersFilename) : null;

    internal void RaiseFailuresProcessing(FailuresProcessingEventArgs args) => FailuresProcessing?.Invoke(this, args);

    internal void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
}
