// Stand-in for the Revit API, written from this repository's callers; not the host's code.
namespace Autodesk.Revit.UI;

/// <summary>The host's own ribbon tabs; add-in tabs are named by string instead.</summary>
public enum Tab { AddIns = 0, Analyze = 1 }

public enum RibbonItemType { PushButton = 0, Separator = 1 }

public abstract class RibbonItemData
{
    protected RibbonItemData(string name) { Name = name; }

    public string Name { get; }
    public string ToolTip { get; set; }
    public string LongDescription { get; set; }
}

public class PushButtonData : RibbonItemData
{
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
    {
        Text = text;
        AssemblyName = assemblyName;
        ClassName = className;
    }

    public string Text { get; }
    public string AssemblyName { get; }
    public string ClassName { get; }

    /// <summary>No image library here: the host keeps whatever image object it is given.</summary>
    public object LargeImage { get; set; }
    public object Image { get; set; }
}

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
    private readonly List<RibbonItem> _items = new();

    internal RibbonPanel(string name) { Name = name; }

    public string Name { get; }

    public IList<RibbonItem> GetItems() => _items.ToList();

    /// <summary>
    /// Only a PushButtonData is accepted, and any other kind fails the cast, whereas Revit's
    /// AddItem also takes pulldown, split and other item data. Images set on the data are not
    /// carried over to the button.
    /// </summary>
    public RibbonItem AddItem(RibbonItemData itemData)
    {
        var data = (PushButtonData)itemData;
        var button = new PushButton
        {
            Name = data.Name, ItemText = data.Text, ItemType = RibbonItemType.PushButton, ToolTip = data.ToolTip,
            LongDescription = data.LongDescription, AssemblyName = data.AssemblyName, ClassName = data.ClassName,
        };
        _items.Add(button);
        return button;
    }

    public void AddSeparator() => _items.Add(new RibbonItem { Name = "", ItemType = RibbonItemType.Separator });
}
