// Example host: what Revit does for one Addins/<version> folder at start, on the Revit stand-in.
// Reads each *.addin manifest there, loads the named assembly, creates its application class,
// calls OnStartup, keeps the session open until Enter, then calls OnShutdown.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;

if (args.Length != 1 || !Directory.Exists(args[0]))
{
    Console.Error.WriteLine("usage: RevitHost <Addins/<version> folder>");
    return 2;
}
string folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]));
var application = new UIControlledApplication(new ControlledApplication(Path.GetFileName(folder)));
var started = new List<(string Name, IExternalApplication App)>();

foreach (string manifest in Directory.GetFiles(folder, "*.addin"))
{
    foreach (XElement addIn in XDocument.Load(manifest).Descendants("AddIn"))
    {
        if ((string)addIn.Attribute("Type") != "Application") continue;
        string className = (string)addIn.Element("FullClassName");
        try
        {
            string assemblyPath = Path.Combine(folder, (string)addIn.Element("Assembly"));
            Type type = Assembly.LoadFrom(assemblyPath).GetType(className, throwOnError: true);
            var app = (IExternalApplication)Activator.CreateInstance(type);
            Console.WriteLine(className + " OnStartup -> " + app.OnStartup(application));
            started.Add((className, app));
        }
        catch (Exception ex)
        {
            Console.WriteLine(className + " could not be started: " + ex.Message);
        }
    }
}

Console.WriteLine("Revit session running; press Enter to end it.");
Console.ReadLine();
foreach (var (name, app) in started)
    Console.WriteLine(name + " OnShutdown -> " + app.OnShutdown(application));
return 0;
