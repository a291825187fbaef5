using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using PluginRevit;
using PluginRevit.test.utils;
using Xunit;

// Static state (Main.buttons, the ExternalEvent queue, the log file) is shared: no parallel runs.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Mono) at a fresh folder before any plug-in code runs,
/// so its log, families and extracted documents stay out of the user's folders.
/// </summary>
public sealed class PluginEnv : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "PluginRevit.Tests-" + Guid.NewGuid().ToString("N"));

    public PluginEnv()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        if (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) != Root)
            throw new InvalidOperationException("ApplicationData does not follow XDG_CONFIG_HOME.");
    }

    public void Dispose() => Directory.Delete(Root, true);
}

[CollectionDefinition("plugin")]
public class PluginCollection : ICollectionFixture<PluginEnv> { }

static class Revit
{
    /// <summary>A new application with a fresh copy of the add-in's test document open and active.</summary>
    public static UIApplication Open()
    {
        string path = Path.Combine(PluginEnv.Root, Guid.NewGuid().ToString("N") + ".rvt");
        EmbeddedResourceLoader.ExtractFile("TestDocument-Revit2024.rvt", path);
        var ui = new UIApplication(new Application());
        ui.OpenAndActivateDocument(path);
        return ui;
    }

    public static UserCommandRunner Runner(UIApplication ui)
    {
        var runner = new UserCommandRunner(ui);
        runner.PrepareRunner();
        return runner;
    }

    public static List<T> All<T>(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

    public static Element Get(Document doc, long id) => doc.GetElement(new ElementId(id));

    /// <summary>(function, width in mm) of each layer.</summary>
    public static (string, double)[] Layers(Element type) =>
        ((HostObjAttributes)type).GetCompoundStructure().GetLayers().Select(l => (l.Function.ToString(), Math.Round(l.Width * 304.8, 6))).ToArray();

    /// <summary>A catalogue composition of one data_bim.type, a material per layer.</summary>
    public static JObject Composition(string type, string revit, params (string function, double mm)[] layers)
    {
        var data = JObject.Parse("{id: 900, nazev: 'Skladba', data_bim: {type: '" + type + "'}, plugin_data: {revit: " + revit + "}}");
        data["bim_materials"] = new JArray(layers.Select((l, i) => JObject.FromObject(new
        {
            data = new { id = 800 + i, nazev = "Vrstva " + i },
            vazba = new { plugin_data = new { revit = new { MaterialFunction = l.function } } },
        })));
        data["MaterialsThicknesses"] = new JArray(layers.Select(l => l.mm));
        return data;
    }
}
