// Stand-in for the Revit API, written from this repository's callers; not the host's code.
using System.Text;

namespace Autodesk.Revit.DB;

public enum IFCVersion { Default = 0, IFC2x3 = 1, IFC4 = 2 }

public class IFCExportOptions
{
    internal readonly Dictionary<string, string> Options = new();

    public ElementId FilterViewId { get; set; } = ElementId.InvalidElementId;
    public IFCVersion FileVersion { get; set; }
    public bool ExportBaseQuantities { get; set; }

    public void AddOption(string name, string value) => Options[name] = value;
}

public partial class Document
{
    /// <summary>
    /// Writes &lt;folder&gt;/&lt;name&gt;.ifc as a plain STEP text: a header naming the options, then
    /// one line per model element with its IFC class, unique id and name.
    /// </summary>
    public bool Export(string folder, string name, IFCExportOptions options)
    {
        var text = new StringBuilder("ISO-10303-21;\nHEADER;\n");
        text.Append("FILE_DESCRIPTION(('").Append(options.FileVersion).Append("'),'view ").Append(options.FilterViewId).Append("');\n");
        foreach (var option in options.Options) text.Append("/* ").Append(option.Key).Append('=').Append(option.Value).Append(" */\n");
        text.Append("FILE_NAME('").Append(name).Append(".ifc','").Append(Title).Append("');\nENDSEC;\nDATA;\n");
        foreach (var element in Elements.Where(e => e is not ElementType && e.Category != null))
        {
            string ifcClass = element.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS)?.AsString();
            text.Append('#').Append(element.Id).Append('=').Append(string.IsNullOrEmpty(ifcClass) ? "IFCBUILDINGELEMENTPROXY" : ifcClass.ToUpperInvariant())
                .Append("('").Append(element.UniqueId).Append("','").Append(element.Name).Append("');\n");
        }
        text.Append("ENDSEC;\nEND-ISO-10303-21;\n");
        File.WriteAllText(Path.Combine(folder, name + ".ifc"), text.ToString());
        return true;
    }
}
