// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI;

public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public class ExternalCommandData
{
    public ExternalCommandData(UIApplication application) { Application = application; }

    public UIApplication Application { get; }
}

/// <summary>What the host hands each application add-in at start and at shutdown.</summary>
public class UIControlledApplication
{
    // Panels by tab name; the host's own tabs are keyed by their enum name.
    internal readonly Dictionary<string, List<RibbonPanel>> Ribbon = new();

    public UIControlledApplication(ControlledApplication application) { ControlledApplication = application; }

    public ControlledApplication ControlledApplication { get; }

    public void CreateRibbonTab(string tabName)
    {
        if (Ribbon.ContainsKey(tabName)) throw new ArgumentException("The tab " + tabName + " already exists.");
        Ribbon[tabName] = new List<RibbonPanel>();
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        if (!Ribbon.TryGetValue(tabName, out var panels)) throw new ArgumentException("There is no tab " + tabName + ".");
        if (panels.Any(p => p.Name == panelName)) throw new ArgumentException("The panel " + panelName + " already exists.");
        var panel = new RibbonPanel(panelName);
        panels.Add(panel);
        return panel;
    }
}

/// <summary>The running session as a command sees it.</summary>
public class UIApplication
{
    private readonly UIControlledApplication _controlled;

    public UIApplication(UIControlledApplication controlled, Application application)
    {
        _controlled = controlled;
        Application = application;
        Session = this;
    }

    /// <summary>The session the host created last; its dialogs raise DialogBoxShowing.</summary>
    internal static UIApplication Session { get; private set; }

    public Application Application { get; }

    public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing;

    internal void RaiseDialogBoxShowing(DialogBoxShowingEventArgs args) => DialogBoxShowing?.Invoke(this, args);

    /// <summary>The document in the active window; null when none is open.</summary>
    public UIDocument ActiveUIDocument { get; set; }

    public List<RibbonPanel> GetRibbonPanels(Tab tab) =>
        _controlled.Ribbon.TryGetValue(tab.ToString(), out var panels) ? panels.ToList() : new List<RibbonPanel>();
}

public class UIDocument
{
    public UIDocument(Document document) { Document = document; }

    public Document Document { get; }

    public Selection.Selection Selection { get; } = new();

    public View ActiveView
    {
        get => Document.ActiveView;
        set => Document.ActiveView = value;
    }
}
