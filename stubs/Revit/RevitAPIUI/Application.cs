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
    // Panels by tab name; the host's own tabs are keyed by their enum name.
    internal readonly Dictionary<string, List<RibbonPanel>> Ribbon = new();

    public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }

    public ControlledApplication ControlledApplication { get; }
}

/// <summary>The running session as a command sees it.</summary>
public class UIApplication
{
    private readonly UIControlledApplication _controlled;

    public UIApplication(UIControlledApplication controlled) { _controlled = controlled; }

    public List<RibbonPanel> GetRibbonPanels(Tab tab) =>
        _controlled.Ribbon.TryGetValue(tab.ToString(), out var panels) ? panels.ToList() : new List<RibbonPanel>();
}

public class UIDocument
{
}
