// Plays Revit's part for PluginRevit on the Revit stand-in (stubs/RevitAPI): loads the add-in, opens a
// document, runs one command as its ribbon button would, runs the external events it raised, and saves.
// Usage: RevitHost <document.rvt> <command class, e.g. PluginRevit.LoadFamily> [save-as.rvt]
using System;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: RevitHost <document.rvt> <command class> [save-as.rvt]");
            return 2;
        }
        var application = new Application();
        var controlled = new UIControlledApplication(new ControlledApplication());
        var addin = new PluginRevit.Main();
        try
        {
            // On Mono this method cannot be compiled: it creates a WPF image, and Mono has no WPF.
            Console.WriteLine("OnStartup: " + addin.OnStartup(controlled));
        }
        catch (Exception e)
        {
            Console.WriteLine("The add-in failed to start: " + e.GetType().Name + ": " + e.Message);
        }

        var uiApplication = new UIApplication(application);
        var document = uiApplication.OpenAndActivateDocument(args[0]).Document;
        var button = PluginRevit.Main.buttons.Values.FirstOrDefault(b => b["action"] == args[1]);
        if (button != null)
        {
            ComponentManager.Activate(new RibbonButton { Id = "CustomCtrl_%" + button["name"] });
        }

        var command = (IExternalCommand)Activator.CreateInstance(typeof(PluginRevit.Main).Assembly.GetType(args[1], true));
        string message = "";
        Result result;
        try
        {
            result = command.Execute(new ExternalCommandData(uiApplication), ref message, new ElementSet());
            Console.WriteLine("External events run: " + ExternalEvent.RunPending(uiApplication));
        }
        catch (Exception e)
        {
            result = Result.Failed;
            message = e.GetType().Name + ": " + e.Message;
        }
        if (uiApplication.ActiveUIDocument.Document.RollBackOpenTransaction() | document.RollBackOpenTransaction())
        {
            Console.WriteLine("A transaction was opened but not closed: its changes are discarded.");
        }
        Console.WriteLine("Result: " + result + (message != "" ? ", message: " + message : ""));
        foreach (var type in uiApplication.ActiveUIDocument.PlacementRequests)
        {
            Console.WriteLine("Placement requested: " + type.Name);
        }

        Console.WriteLine("OnShutdown: " + addin.OnShutdown(controlled));
        if (args.Length > 2)
        {
            document.SaveAs(args[2]);
            Console.WriteLine("Saved " + document.PathName);
        }
        return result == Result.Succeeded ? 0 : 1;
    }
}
