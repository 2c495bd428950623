// The short example doing Revit's part (not Revit): reads the AlnoRex.addin manifest copied beside
// the built add-in, loads the add-in, calls OnStartup with the Revit stand-in's
// UIControlledApplication, prints the ribbon, presses each button over a small in-memory document
// and prints what each command returned, then calls OnShutdown.
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var folder = AppContext.BaseDirectory;
var manifestPath = Path.Combine(folder, "AlnoRex.addin");
// Takes the single AddIn of Type Application and throws if there is none or more than one, whereas
// Revit loads every AddIn entry a manifest holds, including commands.
var addIn = XDocument.Load(manifestPath).Root!.Elements("AddIn").Single(e => (string?)e.Attribute("Type") == "Application");
var assemblyPath = Path.Combine(folder, (string)addIn.Element("Assembly")!);
var className = (string)addIn.Element("FullClassName")!;
Console.WriteLine($"Manifest {manifestPath}: {(string?)addIn.Element("Name")} = {className} in {assemblyPath}");

var application = (IExternalApplication)Activator.CreateInstance(Assembly.LoadFrom(assemblyPath).GetType(className, true)!)!;
var controlledApplication = new UIControlledApplication();
Console.WriteLine("OnStartup: " + application.OnStartup(controlledApplication));

var buttons = new List<PushButton>();
foreach (var tab in controlledApplication.RibbonTabNames)
{
    Console.WriteLine($"Tab '{tab}'");
    foreach (var panel in controlledApplication.GetRibbonPanels(tab))
    {
        Console.WriteLine($"  Panel '{panel.Name}'");
        foreach (var button in panel.GetItems().OfType<PushButton>())
        {
            Console.WriteLine($"    Button '{button.ItemText}' ({button.Name}) -> {button.ClassName}, enabled: {button.Enabled}, tooltip: {button.ToolTip}");
            buttons.Add(button);
        }
    }
}

var document = new Document("AlnoRex host example");
new Level(document, "Level 1", 0.0);
var commandData = new ExternalCommandData(new UIApplication(document));
// Presses every button, even one whose Enabled is false, which Revit would not run.
foreach (var button in buttons)
{
    Console.WriteLine($"Press '{button.ItemText}':");
    var dialogsBefore = TaskDialog.Shown.Count;
    try
    {
        var command = (IExternalCommand)Activator.CreateInstance(Assembly.LoadFrom(button.AssemblyName).GetType(button.ClassName, true)!)!;
        var message = string.Empty;
        var result = command.Execute(commandData, ref message, new ElementSet());
        Console.WriteLine($"  Result: {result}, message: '{message}'");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"  {ex.GetType().FullName}: {ex.Message}");
    }

    foreach (var dialog in TaskDialog.Shown.Skip(dialogsBefore))
        Console.WriteLine("  Task dialog: " + dialog.Replace("\n", " "));
}

Console.WriteLine("OnShutdown: " + application.OnShutdown(controlledApplication));
