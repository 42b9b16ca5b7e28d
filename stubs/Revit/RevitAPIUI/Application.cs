// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.UI;

public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

/// <summary>What the host hands each application add-in at start and at shutdown.</summary>
public class UIControlledApplication
{
    public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }

    public ControlledApplication ControlledApplication { get; }
}
