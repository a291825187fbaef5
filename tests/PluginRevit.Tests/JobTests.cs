/*
 * Runs each add-in job from start to finish on a freshly extracted test document and checks the
 * Revit elements it leaves behind. Every test opens its own document through Revit.Open, so no
 * test sees another's elements. The material and composition jobs go through UserCommandRunner.
 * The pipe round trip goes through EventStarter with a browser message and a semaphore. The family
 * loader and the self-test run as IExternalCommand. Because the tests belong to the "plugin"
 * collection, ApplicationData already points at the temporary root, and parallel runs are disabled
 * for the whole assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using PluginRevit;
using PluginRevit.test.utils;
using Xunit;
using static PluginRevit.UserCommandResult.ECommandResult;

// One test per job, driven as the add-in's own code drives it, on the Revit stand-in.
[Collection("plugin")]
public class JobTests
{
    /// <summary>
    /// Turns a colour into a byte tuple, so that a whole colour can be compared in one
    /// Assert.Equal.
    /// </summary>
    static (byte, byte, byte) Rgb(Color c) => (c.Red, c.Green, c.Blue);

    [Fact]
    public void MaterialInsertCreatesTheMaterialWithItsParameters()
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;

        // The empty options carry no "action". That only matters when a material of the same name
        // already exists, as the rule tests show.
        var result = Revit.Runner(ui).runMaterialInsertTransaction(JObject.Parse(EmbeddedResourceLoader.LoadFile("material-heluz-m5.json")), new JObject());

        Assert.Equal(SUCCESS, result.status);
        // result.id is a plain number, so Revit.Get turns it back into an ElementId to fetch the
        // material.
        var m = (Material)Revit.Get(doc, result.id);
        Assert.Equal(("Zdivo HELUZ M5", 1201, "Cihelné zdivo na maltu M5"),
            (m.Name, m.ParametersMap["VALRITRA_ID"].AsInteger(), m.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString()));
        // The material colour and the appearance asset's generic_diffuse value are both expected
        // to hold the same RGB.
        Assert.Equal((0xB5, 0x65, 0x1D), Rgb(m.Color));
        var diffuse = (AssetPropertyDoubleArray4d)new AppearanceAssetEditScope(doc).Start(m.AppearanceAssetId).FindByName("generic_diffuse");
        Assert.Equal((0xB5, 0x65, 0x1D), Rgb(diffuse.GetValueAsColor()));
        // The surface pattern is expected to be a model pattern, oriented to the host and built
        // from two grids, with a black foreground colour.
        var surface = ((FillPatternElement)doc.GetElement(m.SurfaceForegroundPatternId)).GetFillPattern();
        Assert.Equal(("Zdivo - povrch", FillPatternTarget.Model, FillPatternHostOrientation.ToHost, 2),
            (surface.Name, surface.Target, surface.HostOrientation, surface.GetFillGrids().Count));
        Assert.Equal((0, 0, 0), Rgb(m.SurfaceForegroundPatternColor));
        var cut = ((FillPatternElement)doc.GetElement(m.CutForegroundPatternId)).GetFillPattern();
        Assert.Equal(("Zdivo - řez", FillPatternTarget.Drafting), (cut.Name, cut.Target));
        // Single makes the test fail if the cut pattern has more or fewer than one grid.
        var grid = cut.GetFillGrids().Single();
        // A leading gap gets a zero dash before it; lengths are kept as positive feet.
        Assert.Equal(new[] { 0, 2, 2, 1.0 }, grid.GetSegments().Select(s => Math.Round(s * 304.8, 6)));
        // The angle is in radians. The offset is stored in feet, and multiplying by 304.8 gives
        // the expected 3 mm.
        Assert.Equal((Math.PI / 4, 3.0), (grid.Angle, Math.Round(grid.Offset * 304.8, 6)));
        Assert.Equal((0x40, 0x40, 0x40), Rgb(m.CutForegroundPatternColor));
        var thermal = ((PropertySetElement)doc.GetElement(m.ThermalAssetId)).GetThermalAsset();
        // The conductivity is expected as 0.21 divided by 0.3048, that is, converted to the
        // per-foot internal unit, and is checked to 9 decimal places.
        Assert.Equal(0.21 / 0.3048, thermal.ThermalConductivity, 9);
        // IsModifiable being false shows that the runner closed its transaction before it
        // returned.
        Assert.False(doc.IsModifiable);
    }

    [Fact]
    public void CompositionInsertCopiesTheTemplateTypeWithTheLayers()
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;
        // The composition comes from a recorded pipe message, and its envi block is swapped for
        // the roof sample's, whose indicator values the rule tests list.
        JObject data = new PipeMessage(EmbeddedResourceLoader.LoadFile("wall-apply-1.txt")).data;
        data["envi"] = JObject.Parse(EmbeddedResourceLoader.LoadFile("roof-data-1.json"))["envi"];

        var result = Revit.Runner(ui).runCompositionInsertTransaction(data, new JObject());

        Assert.Equal(SUCCESS, result.status);
        var type = (WallType)Revit.Get(doc, result.id);
        // The template type is copied, not renamed, so the document ends with two wall types: the
        // one it started with and the new one.
        Assert.Equal(("Stěna obvodová S1", WallFunction.Exterior, 2), (type.Name, type.Function, Revit.All<WallType>(doc).Count));
        Assert.Equal(new[] { ("Finish1", 15), ("Structure", 300), ("Finish2", 10.0) }, Revit.Layers(type));
        var materials = type.GetCompoundStructure().GetLayers().Select(l => doc.GetElement(l.MaterialId));
        // Each layer's material is checked by name together with its VALRITRA_ID, in layer order.
        Assert.Equal(new[] { "Omítka vnější 2201", "Zdivo HELUZ M5 1201", "Omítka vnitřní 2202" },
            materials.Select(m => m.Name + " " + m.ParametersMap["VALRITRA_ID"].AsInteger()));
        // AsValueString returns every parameter as display text, so numbers are compared as
        // strings such as "1.5".
        var names = new[] { "VALRITRA_ID", "Description", "Type Comments", "URL", "Manufacturer", "Model", "Fire Rating",
            "CCI 3 Funkční systémy - kód", "CCI 5 Komponenty - kód", "FunctionalUnitReference", "ClimateChangePerUnit", "TotalPrimaryEnergyConsumptionPerUnit" };
        // The last two values, 1.5 and 8.5, are the climate change and total primary energy
        // indicators from the envi block set above.
        Assert.Equal(new[] { "3201", "Obvodová stěna s omítkami", "Obvodová stěna", "https://catalogue.example/s1", "Výrobce", "S1", "REI 90",
            "B12", "C3", "1 m2 konstrukce", "1.5", "8.5" }, names.Select(n => type.ParametersMap[n].AsValueString()));
    }

    [Fact]
    public void CompositionApplyGivesTheSelectedWallsTheNewType()
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;
        var message = new PipeMessage(EmbeddedResourceLoader.LoadFile("wall-apply-1.txt"));
        var runner = Revit.Runner(ui);

        // With nothing selected, the apply job fails with exactly one message and creates no wall
        // type.
        UserCommandResult none = runner.runCompositionApplyTransaction(message.data, message.options);
        Assert.Equal((FAIL, "Please select at least one wall/floor/roof."), (none.status, (string)none.messages.Single()));
        Assert.Single(Revit.All<WallType>(doc));

        // Only wall 20 is selected, so wall 21 must keep its original type.
        ui.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(20) });
        UserCommandResult result = runner.runCompositionApplyTransaction(message.data, message.options);

        Assert.Equal(SUCCESS, result.status);
        Assert.Equal("Stěna obvodová S1", ((Wall)Revit.Get(doc, 20)).WallType.Name);
        // result.id is expected to be the integer id of the type that the wall now uses.
        Assert.Equal(result.id, ((Wall)Revit.Get(doc, 20)).WallType.Id.IntegerValue);
        Assert.Equal("Basic Wall", ((Wall)Revit.Get(doc, 21)).WallType.Name);
    }

    [Fact]
    public void PipeMessageIsAnsweredThroughEventStarter()
    {
        var ui = Revit.Open();
        // The semaphore starts at zero with a maximum of one, so WaitOne(0) below succeeds only if
        // Execute released it.
        var semaphore = new Semaphore(0, 1);
        var starter = new EventStarter(semaphore);
        starter.setCommandData(new ExternalCommandData(ui));
        // EventStarter reads its request from the browser's lastPipeMessage.
        starter.setBrowserReference(new Browser { lastPipeMessage = EmbeddedResourceLoader.LoadFile("floor-inset-overwrite.txt") });
        // An older, longer sample is replaced whole when the runner extracts the current one.
        File.WriteAllText(PluginAppData.GetSampleDocumentLocation("2024"), new string('x', 1 << 16));

        starter.Execute(ui);

        // Execute leaves the reply text in starter.response, which is parsed back into a
        // PipeMessage.
        var reply = new PipeMessage(starter.response);
        // The reply is expected to be OK, to carry responseId msg3301 and to have an empty
        // messages array.
        Assert.Equal((PipeMessage.ECommand.OK, "msg3301", 0), (reply.command, reply.responseId, ((JArray)reply.data.messages).Count));
        // WaitOne(0) succeeding shows that Execute signalled the semaphore once it had answered.
        Assert.True(semaphore.WaitOne(0));
        // The floor type named in the sample shows that the request was carried out in the active
        // document.
        Assert.Contains(Revit.All<FloorType>(ui.ActiveUIDocument.Document), t => t.Name == "Podlaha P1");
    }

    [Fact]
    public void LoadFamilySetsTheHeightAndAsksForPlacement()
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;
        string rfa = Path.Combine(PluginAppData.GetFamilyPath(), "WIN_TEST.rfa");
        // The family file describes WIN_TEST with one symbol, W, whose Height and Width are
        // doubles set to 1.
        File.WriteAllText(rfa, @"{name: 'WIN_TEST', symbols: [{name: 'W', params: [
            {id: -1001300, name: 'Height', storage: 'Double', value: 1}, {id: -1001301, name: 'Width', storage: 'Double', value: 1}]}]}");
        IExternalCommand command = new LoadFamily();
        string message = "";

        Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
        // The command is expected to ask for placement of exactly one symbol and to leave the
        // document unmodifiable afterwards.
        var symbol = (FamilySymbol)ui.ActiveUIDocument.PlacementRequests.Single();
        // Height is expected to become 333 mm, stored in feet and hence multiplied by 304.8 here,
        // while Width keeps its value of 1.
        Assert.Equal((333.0, 1.0), (Math.Round(symbol.ParametersMap["Height"].AsDouble() * 304.8, 6), symbol.ParametersMap["Width"].AsDouble()));
        Assert.False(doc.IsModifiable);
        // Run again, the family is already in the project.
        Assert.Equal(Result.Succeeded, command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()));

        File.Delete(rfa);
        // After the file is deleted, the command is expected to return Failed, even though the
        // family was loaded into the project earlier.
        Assert.Equal(Result.Failed, command.Execute(new ExternalCommandData(ui), ref message, new ElementSet()));
    }

    [Fact]
    public void SelfTestPassesEveryCheck()
    {
        // Unlike the other tests, no document is opened first: the Tester command gets a bare
        // application.
        var ui = new UIApplication(new Application());
        string message = "";

        var result = ((IExternalCommand)new PluginRevit.test.Tester()).Execute(new ExternalCommandData(ui), ref message, new ElementSet());

        Assert.Equal(Result.Succeeded, result);
        var log = JObject.Parse(File.ReadAllText(Path.Combine(PluginAppData.GetDataPath(), "test-log.json")));
        // The self-test writes a JSON log of 14 checks, each of which must report SUCCESS, and
        // saves a passed copy of the test document in the same data folder.
        Assert.Equal(14, log["tests"].Count());
        Assert.All(log["tests"], t => Assert.Equal("SUCCESS", (string)t["status"]));
        Assert.True(File.Exists(Path.Combine(PluginAppData.GetDataPath(), "TestDocument-Revit2024.passed.rvt")));
    }
}
