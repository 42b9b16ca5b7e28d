// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.UI;

/// <summary>The host's own ribbon tabs; add-in tabs are named by string instead.</summary>
public enum Tab { AddIns = 0, Analyze = 1 }

public enum RibbonItemType { PushButton = 0, Separator = 1 }

public class RibbonItem
{
    public string Name { get; internal set; }
    public string ItemText { get; set; }
    public RibbonItemType ItemType { get; internal set; }
    public string ToolTip { get; set; }
    public string LongDescription { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
}

public class PushButton : RibbonItem
{
    public string AssemblyName { get; internal set; }
    public string ClassName { get; internal set; }
}

public class RibbonPanel
{
    internal readonly List<RibbonItem> Items = new();

    internal RibbonPanel(string name) { Name = name; }

    public string Name { get; }

    public IList<RibbonItem> GetItems() => Items.ToList();
}
