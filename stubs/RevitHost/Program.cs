// Stand-in for Revit itself (its process name is Revit): it does only Revit's part for add-ins. It
// reads the .addin manifests in the user's Revit Addins\<version> folder, loads each application
// add-in and calls OnStartup, runs the UI loop that executes raised external events until it is
// closed (Ctrl+C or SIGTERM), then calls OnShutdown. Usage: Revit [version], version 2025 by default.
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Autodesk.Revit.UI;

var version = args.Length > 0 ? args[0] : "2025";
var addinsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", version);
var application = new UIControlledApplication(version);
var loaded = new List<IExternalApplication>();

foreach (var manifest in Directory.Exists(addinsDir) ? Directory.GetFiles(addinsDir, "*.addin") : [])
{
    foreach (var addin in XDocument.Load(manifest).Descendants("AddIn").Where(a => (string?)a.Attribute("Type") == "Application"))
    {
        var assemblyPath = (string?)addin.Element("Assembly");
        var className = (string?)addin.Element("FullClassName");
        try
        {
            var type = Assembly.LoadFrom(assemblyPath!).GetType(className!, throwOnError: true)!;
            var app = (IExternalApplication)Activator.CreateInstance(type)!;
            Console.WriteLine($"{Path.GetFileName(manifest)}: {className} OnStartup → {app.OnStartup(application)}");
            loaded.Add(app);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"{Path.GetFileName(manifest)}: {className} could not be loaded: {ex.Message}");
        }
    }
}

using var closing = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; closing.Cancel(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, s => { s.Cancel = true; closing.Cancel(); });

var document = RevitSession.Application.ActiveUIDocument!.Document;
Console.WriteLine($"Revit {version} stand-in: {loaded.Count} add-in(s) from {addinsDir}; project '{document.Title}' open. Ctrl+C closes.");
RevitSession.RunUiLoop(closing.Token);

foreach (var app in loaded) app.OnShutdown(application);
Console.WriteLine("Revit closed.");
