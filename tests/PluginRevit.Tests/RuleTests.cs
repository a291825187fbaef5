/*
 * Checks the single rules behind the jobs: how the action option resolves a clash of name and id,
 * how layer widths and functions are normalised, which compound-structure indices and wrapping
 * each host type gets, and how an incomplete composition fails without leaving elements. It also
 * checks how a family file and its parameters are loaded, and how pipe messages, config files,
 * units, version strings and environmental indicators are read. Tests that need Revit open a fresh
 * test document and drive UserCommandRunner, EventStarter or CommunicationAutomaton as the jobs
 * do. The rest call the parsing helpers directly. As members of the "plugin" collection, they
 * share the temporary ApplicationData root and run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using PluginRevit;
using PluginRevit.test.utils;
using PluginRevit.src;
using Xunit;
using static PluginRevit.UserCommandResult.ECommandResult;

// The rules, branches and error paths that the jobs rest on.
[Collection("plugin")]
public class RuleTests
{
    /// <summary>
    /// Zero shell layers on both sides, for compositions whose wrapping is not under test.
    /// </summary>
    const string NoShells = "{layers_above_wrap: 0, layers_below_wrap: 0}";

    /// <summary>
    /// The second insert sends ' Cihla ' with spaces, and the results show it matching the existing
    /// 'Cihla'. With the same id and no action, the runner answers EXISTS with id 0 and changes
    /// nothing. createUniqueName adds 'Cihla (1)'. overwrite replaces the description in place.
    /// getexisting returns the old material untouched. A different id (8) with the same name is not
    /// asked about and gets the unique name at once.
    /// </summary>
    [Theory]
    [InlineData(7, null, EXISTS, "Cihla", "A", 1)]
    [InlineData(7, "createUniqueName", SUCCESS, "Cihla (1)", "B", 2)]
    [InlineData(7, "overwrite", SUCCESS, "Cihla", "B", 1)]
    [InlineData(7, "getexisting", SUCCESS, "Cihla", "A", 1)]
    [InlineData(8, null, SUCCESS, "Cihla (1)", "B", 2)]
    public void MaterialOfTheSameNameAndIdIsAskedAboutThenHandledByTheAnswer(int id, string action, UserCommandResult.ECommandResult status, string name, string description, int count)
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;
        var runner = Revit.Runner(ui);
        // The first insert creates 'Cihla' with description A, which the rows then check as kept
        // or replaced.
        runner.runMaterialInsertTransaction(JObject.Parse("{id: 7, nazev: 'Cihla', popis: 'A'}"), new JObject());

        var again = runner.runMaterialInsertTransaction(JObject.Parse("{id: " + id + ", nazev: ' Cihla ', popis: 'B'}"), new JObject { ["action"] = action });

        var material = Revit.All<Material>(doc).Single(m => m.Name == name);
        // When the runner asks (EXISTS), it returns id 0. Otherwise the returned id must be that
        // of the material now carrying the expected name.
        Assert.Equal((status, status == EXISTS ? 0 : material.Id.IntegerValue), (again.status, again.id));
        Assert.Equal((description, count), (material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString(), Revit.All<Material>(doc).Count));
    }

    /// <summary>
    /// The same answers apply to compositions, except that the unique name becomes 'Skladba (2)'
    /// rather than '(1)'.
    /// </summary>
    [Theory]
    [InlineData(900, null, EXISTS, "Skladba", 200, 1)]
    [InlineData(900, "createUniqueName", SUCCESS, "Skladba (2)", 300, 2)]
    [InlineData(900, "overwrite", SUCCESS, "Skladba", 300, 1)]
    [InlineData(900, "getexisting", SUCCESS, "Skladba", 200, 1)]
    [InlineData(901, null, SUCCESS, "Skladba (2)", 300, 2)]
    public void CompositionOfTheSameNameAndIdIsAskedAboutThenHandledByTheAnswer(int id, string action, UserCommandResult.ECommandResult status, string name, double mm, int count)
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;
        var runner = Revit.Runner(ui);
        // The first type gets a 200 mm layer and the second request a 300 mm one, so the layer
        // width shows which data the surviving type holds.
        runner.runCompositionInsertTransaction(Revit.Composition("Wall", NoShells, ("Structure", 200)), new JObject());
        var data = Revit.Composition("Wall", NoShells, ("Structure", 300));
        data["id"] = id;

        var again = runner.runCompositionInsertTransaction(data, new JObject { ["action"] = action });

        var type = Revit.All<WallType>(doc).Single(t => t.Name == name);
        Assert.Equal((status, status == EXISTS ? 0 : type.Id.IntegerValue), (again.status, again.id));
        // The count is 1 + count because the test document already holds one wall type before
        // either insert.
        Assert.Equal((mm, 1 + count), (Revit.Layers(type).Single().Item2, Revit.All<WallType>(doc).Count));
    }

    [Fact]
    public void LayerWidthsAndFunctionsFollowTheFinishAndMembraneRules()
    {
        var ui = Revit.Open();
        var data = Revit.Composition("Floor", NoShells, ("Finish2", 12.55), ("Finish1", 0.76), ("Finish1", 0.74), ("Structure", 250.04),
            ("Insulation", 0.5), ("Membrane", 3));

        // Traced: 12.55 is a finish of 0.8 mm or more and keeps its width. 0.76 rounds to 0.8 and
        // stays Finish1. 0.74 rounds to 0.7, falls under 0.8 and becomes a 0 mm membrane. 250.04
        // rounds to 250. The 0.5 mm insulation and the 3 mm membrane both end as 0 mm membranes.
        var result = Revit.Runner(ui).runCompositionInsertTransaction(data, new JObject());

        // Finish layers of 0.8 mm or more keep their width; others are rounded to 0.1 mm first, and a
        // thin one (under 0.8 mm after rounding, or any membrane) becomes a 0 mm membrane.
        Assert.Equal(new[] { ("Finish2", 12.55), ("Finish1", 0.8), ("Membrane", 0), ("Structure", 250), ("Membrane", 0), ("Membrane", 0) },
            Revit.Layers(Revit.Get(ui.ActiveUIDocument.Document, result.id)));
    }

    [Fact]
    public void ThickMembraneBecomesSubstrate()
    {
        var ui = Revit.Open();
        // A 5 mm membrane is expected to keep its width as Substrate, unlike the 3 mm membrane
        // above, which ends at 0 mm.
        var data = Revit.Composition("Floor", NoShells, ("Membrane", 5), ("Structure", 200));

        var result = Revit.Runner(ui).runCompositionInsertTransaction(data, new JObject());

        Assert.Equal(new[] { ("Substrate", 5), ("Structure", 200.0) }, Revit.Layers(Revit.Get(ui.ActiveUIDocument.Document, result.id)));
    }

    /// <summary>
    /// Each data_bim.type maps to its Revit type class, and "Slab" maps to FloorType like "Floor".
    /// In every row there is one exterior shell layer and no interior one. The structural index 1
    /// is expected for Wall, Floor and Slab, and -1 for Ceiling and Roof. The variable index 1 is
    /// expected for Floor, Slab and Roof, and -1 for Wall and Ceiling.
    /// </summary>
    [Theory]
    [InlineData("Wall", typeof(WallType), 1, -1)]
    [InlineData("Floor", typeof(FloorType), 1, 1)]
    [InlineData("Slab", typeof(FloorType), 1, 1)]
    [InlineData("Ceiling", typeof(CeilingType), -1, -1)]
    [InlineData("Roof", typeof(RoofType), -1, 1)]
    public void EachCompositionTypeGetsItsRevitTypeAndTheIndicesItHas(string type, Type revitType, int structural, int variable)
    {
        var ui = Revit.Open();
        // layers_above_wrap and variable_layer_order arrive as strings, so the reader must accept
        // numbers given as text.
        var data = Revit.Composition(type, "{layers_above_wrap: '1', layers_below_wrap: 0, structural_layer_order: 1, variable_layer_order: '1'}",
            ("Finish1", 10), ("Structure", 200), ("Finish2", 10));

        var result = Revit.Runner(ui).runCompositionInsertTransaction(data, new JObject());

        var element = (HostObjAttributes)Revit.Get(ui.ActiveUIDocument.Document, result.id);
        var cs = element.GetCompoundStructure();
        Assert.Equal((revitType, "Skladba", 3), (element.GetType(), element.Name, cs.LayerCount));
        Assert.Equal((1, 0, structural, variable),
            (cs.GetNumberOfShellLayers(ShellLayerType.Exterior), cs.GetNumberOfShellLayers(ShellLayerType.Interior), cs.StructuralMaterialIndex, cs.VariableLayerIndex));
    }

    /// <summary>
    /// Wrapping at inserts maps Exterior, Interior and Both to the opening wrapping, and wrapping
    /// at ends maps to the end cap. "None", or a value left null, gives no end cap and no opening
    /// wrapping. In every row, layers_below_wrap 1 puts one layer in the interior shell, and layer
    /// 0 takes part in wrapping.
    /// </summary>
    [Theory]
    [InlineData("Exterior", "Interior", OpeningWrappingCondition.Exterior, EndCapCondition.Interior)]
    [InlineData("Interior", "Exterior", OpeningWrappingCondition.Interior, EndCapCondition.Exterior)]
    [InlineData("Both", "None", OpeningWrappingCondition.ExteriorAndInterior, EndCapCondition.NoEndCap)]
    [InlineData(null, null, OpeningWrappingCondition.None, EndCapCondition.NoEndCap)]
    public void WallTakesItsWrappingAndEndCap(string inserts, string ends, OpeningWrappingCondition wrapping, EndCapCondition endCap)
    {
        var ui = Revit.Open();
        var revit = new JObject { ["layers_above_wrap"] = 0, ["layers_below_wrap"] = 1, ["wrapping_at_inserts"] = inserts, ["wrapping_at_ends"] = ends };
        var data = Revit.Composition("Wall", revit.ToString(), ("Structure", 200), ("Finish2", 10));

        var result = Revit.Runner(ui).runCompositionInsertTransaction(data, new JObject());

        var cs = ((WallType)Revit.Get(ui.ActiveUIDocument.Document, result.id)).GetCompoundStructure();
        Assert.Equal((wrapping, endCap, true, 1), (cs.OpeningWrapping, cs.EndCap, cs.ParticipatesInWrapping(0), cs.GetNumberOfShellLayers(ShellLayerType.Interior)));
    }

    /// <summary>
    /// Each row removes one part of an otherwise valid wall composition, or sets it to a value, and
    /// expects FAIL with a message matching the pattern. A "Door" type fails with no text at all.
    /// </summary>
    [Theory]
    [InlineData("data_bim", null, "^Composition - Extract type$")]
    [InlineData("data_bim.type", "Door", "^$")]
    [InlineData("plugin_data.revit.layers_above_wrap", null, "^CoreBoundary is not part of the composite\\.$")]
    [InlineData("bim_materials", null, "^bim_materials is not part of the composite\\.$")]
    [InlineData("bim_materials[0].vazba", null, "^Composite layers .+")]
    [InlineData("MaterialsThicknesses", null, "^MaterialsThicknesses is not part of the composite\\.$")]
    public void CompositionThatLacksAPartFailsAndLeavesNothing(string path, string value, string message)
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;
        var data = Revit.Composition("Wall", NoShells, ("Structure", 200));
        var token = data.SelectToken(path);
        // Removing token.Parent drops the whole JProperty, name and value, while Replace swaps
        // only the value in place.
        if (value == null) token.Parent.Remove(); else token.Replace(value);

        var result = Revit.Runner(ui).runCompositionInsertTransaction(data, new JObject());

        Assert.Equal(FAIL, result.status);
        // The messages are joined with '|' so that one anchored pattern checks them all. '^$'
        // therefore holds only when there are no messages or only empty ones.
        Assert.Matches(message, string.Join("|", result.messages));
        // Afterwards the document must still hold only its own wall type and no material.
        Assert.Equal((1, 0), (Revit.All<WallType>(doc).Count, Revit.All<Material>(doc).Count));
    }

    [Fact]
    public void RfaFamilyIsLoadedUnderTheCompositionNameWithItsParameters()
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;
        var runner = Revit.Runner(ui);
        // The rfa block names its family file through "secret", here k1.rfa in the plug-in's
        // family folder, and lists the values to set on the symbol.
        var data = JObject.Parse(@"{id: 5, nazev: 'Okno O1', data_bim: {type: 'Window'}, plugin_data: {revit: {rfa: {id: 9, secret: 'k1', params: [
            {type: 'familySymbolName', value: 'O1 1200'}, {type: 'id', label: '-1001300', value: 1200, unit: 'mm'},
            {type: 'name', label: 'Width', value: 90, unit: 'cm'}, {type: 'name', label: 'Panes', value: 2, unit: 'm'},
            {type: 'name', label: 'Code', value: 'W1'}]}}}}");
        var levels = new[] { "SCHEDULE_LEVEL_PARAM", "FAMILY_LEVEL_PARAM", "RBS_START_LEVEL_OFFSET_PARAM", "INSTANCE_ELEVATION_PARAM" };
        var parameters = (JArray)data.SelectToken("plugin_data.revit.rfa.params");
        // Four more doubles, L0 to L3, carry 1000 to 4000 mm, each with the name of a
        // level-related built-in parameter in "name".
        for (int i = 0; i < 4; i++) parameters.Add(new JObject { ["type"] = "name", ["label"] = "L" + i, ["value"] = 1000 * (i + 1), ["unit"] = "mm", ["name"] = levels[i] });
        var doubles = new[] { "Height", "Width", "L0", "L1", "L2", "L3" };
        // The definitions in the family file: Height under the same id as the id-typed entry, the
        // other doubles under ids 1 to 5, then an Integer and a String parameter.
        var defs = new JArray(doubles.Select((n, i) => new JObject { ["id"] = i == 0 ? -1001300 : i, ["name"] = n, ["storage"] = "Double" }),
            JObject.Parse("{id: 10, name: 'Panes', storage: 'Integer'}"), JObject.Parse("{id: 11, name: 'Code', storage: 'String'}"));
        string rfa = Path.Combine(PluginAppData.GetFamilyPath(), "k1.rfa");
        // The file is deleted first so that the insert below runs with no family file present.
        File.Delete(rfa);

        // With no family file, the insert is expected to fail and to load no family, since only
        // one family exists later.
        Assert.Equal(FAIL, runner.runCompositionInsertTransaction(data, new JObject()).status);

        File.WriteAllText(rfa, new JObject { ["name"] = "F", ["symbols"] = new JArray(new JObject { ["name"] = "S", ["params"] = defs }) }.ToString());
        var result = runner.runCompositionInsertTransaction(data, new JObject());

        Assert.Equal((SUCCESS, 1), (result.status, result.id));
        var family = Revit.All<Family>(doc).Single();
        var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().Single());
        // The family takes the composition name, and its only symbol takes the value of the
        // familySymbolName entry.
        Assert.Equal(("Okno O1", "O1 1200"), (family.Name, symbol.Name));
        // Lengths go to feet; the level parameters are only divided by 1000.
        Assert.Equal(new[] { 1200 / 304.8, 0.9 / 0.3048, 1, 2, 3, 4 }.Select(v => Math.Round(v, 9)), doubles.Select(n => Math.Round(symbol.ParametersMap[n].AsDouble(), 9)));
        // Panes is given 2 with unit m. In feet that is about 6.56, and the Integer parameter is
        // expected to hold 6. Code, a String parameter, receives "W1" unchanged.
        Assert.Equal((6, "W1"), (symbol.ParametersMap["Panes"].AsInteger(), symbol.ParametersMap["Code"].AsString()));
    }

    /// <summary>
    /// Sends one request to the automaton in the purejson format and returns the text it produces
    /// as the reply.
    /// </summary>
    static string Reply(CommunicationAutomaton automaton, string json)
    {
        automaton.ProcessMessage("purejson|" + json, out string reply);
        return reply;
    }

    [Fact]
    public void AutomatonAsksWhenTheMaterialExistsAndReportsAFailure()
    {
        // One automaton answers every request in turn.
        var automaton = new CommunicationAutomaton();
        automaton.SetCommandRunner(Revit.Runner(Revit.Open()));
        // The same insert is sent twice: the first creates the material, and the second meets it
        // and is answered with a question.
        const string insert = "{type: 'materialy', command: 'insert', messageId: 'm1', data: {id: 7, nazev: 'Cihla'}, options: {}}";

        var ok = new PipeMessage(Reply(automaton, insert));
        var ask = new PipeMessage(Reply(automaton, insert));
        // No name: the runner turns the exception into SYSTEM_FAIL.
        var failed = new PipeMessage(Reply(automaton, "{type: 'materialy', command: 'insert', messageId: 'm3', data: {id: 8}}"));
        var again = new PipeMessage(Reply(automaton, "{type: 'materialy', command: 'insert', messageId: 'm4', data: {id: 7, nazev: 'Cihla'}, options: {action: 'getexisting'}}"));

        Assert.Equal((PipeMessage.ECommand.OK, "m1"), (ok.command, ok.responseId));
        // The EXIST_ASK reply names the existing material and carries an empty responseId rather
        // than m1.
        Assert.Equal((PipeMessage.ECommand.EXIST_ASK, PipeMessage.EType.MATERIAL, "Cihla", ""), (ask.command, ask.subtype, (string)ask.data.name, ask.responseId));
        // The failed reply keeps the request's id m3 and carries one message.
        Assert.Equal((PipeMessage.ECommand.FAILED, "m3", 1), (failed.command, failed.responseId, ((JArray)failed.data.messages).Count));
        // Sending getexisting for the same data is then answered OK.
        Assert.Equal((PipeMessage.ECommand.OK, "m4"), (again.command, again.responseId));
    }

    /// <summary>
    /// An unknown type (dvere) or command (delete) throws InvalidCastException. A known type with
    /// an unsupported command (materialy apply, skladby replace) throws InvalidOperationException.
    /// In every row the semaphore must still be released.
    /// </summary>
    [Theory]
    [InlineData("materialy", "apply", typeof(InvalidOperationException))]
    [InlineData("skladby", "replace", typeof(InvalidOperationException))]
    [InlineData("dvere", "insert", typeof(InvalidCastException))]
    [InlineData("skladby", "delete", typeof(InvalidCastException))]
    public void UnknownSubtypeOrCommandThrowsAndStillReleasesTheBrowserThread(string type, string command, Type exception)
    {
        var ui = Revit.Open();
        var semaphore = new Semaphore(0, 1);
        var starter = new EventStarter(semaphore);
        starter.setCommandData(new ExternalCommandData(ui));
        starter.setBrowserReference(new Browser { lastPipeMessage = "purejson|{type: '" + type + "', command: '" + command + "', data: {}}" });

        Assert.Throws(exception, () => starter.Execute(ui));
        Assert.True(semaphore.WaitOne(0));
    }

    /// <summary>
    /// A messageId of "0", or none at all, gives an empty responseId, while "m1" is copied.
    /// </summary>
    [Theory]
    [InlineData("m1", "m1")]
    [InlineData("0", "")]
    [InlineData(null, "")]
    public void AnswerRefersToTheMessageUnlessItHasNoId(string messageId, string responseId)
    {
        var message = new PipeMessage("purejson|" + new JObject { ["type"] = "skladby", ["command"] = "apply", ["messageId"] = messageId });

        Assert.Equal(responseId, message.createAnswerObject().responseId);
    }

    /// <summary>
    /// A message with every header field filled, used for the round trip through both pipe formats.
    /// </summary>
    static PipeMessage Sample() => new PipeMessage
    {
        id = "42", subtype = PipeMessage.EType.COMPOSITION, command = PipeMessage.ECommand.INSERT, messageId = "abc", responseId = "xyz",
        data = new JObject { ["nazev"] = "Stěna" }, options = new JObject { ["action"] = "overwrite" },
    };

    /// <summary>
    /// In both formats, id, subtype, command and both message ids must survive createPipeString and
    /// the parsing constructor.
    /// </summary>
    [Theory]
    [InlineData("pipetext")]
    [InlineData("pipejson")]
    public void PrefixedFormatsAreReadBack(string format)
    {
        var back = new PipeMessage(Sample().createPipeString(format));

        Assert.Equal(("42", PipeMessage.EType.COMPOSITION, PipeMessage.ECommand.INSERT, "abc", "xyz"), (back.id, back.subtype, back.command, back.messageId, back.responseId));
    }

    [Fact]
    public void ConfigFileIsReadIntoSectionsAndTheShippedButtonsAreCommands()
    {
        // ParseConfigFile is a private instance method, so it is reached by reflection on a new
        // Main.
        var parse = typeof(Main).GetMethod("ParseConfigFile", BindingFlags.NonPublic | BindingFlags.Instance);
        Func<string, Dictionary<string, List<Dictionary<string, string>>>> read = p => (Dictionary<string, List<Dictionary<string, string>>>)parse.Invoke(new Main(), new object[] { p });
        string path = Path.Combine(PluginEnv.Root, "test.ini");
        // Traced: 'lost=1' comes before any section and is dropped. Both [button] sections land in
        // one "button" list in file order. '[ tip ]' is trimmed to "tip". Spaces around '=' are
        // trimmed, so 'name = A' gives A. A literal backslash-n in a value becomes a newline.
        File.WriteAllText(path, "lost=1\n[button]\nname = A\ntooltip=one\\ntwo\n[ tip ]\nx=1\n[button]\nname=B\n");

        var config = read(path);

        Assert.Equal(new[] { "button", "tip" }, config.Keys);
        Assert.Equal(new[] { "A", "B" }, config["button"].Select(b => b["name"]));
        Assert.Equal(("one\ntwo", "1"), (config["button"][0]["tooltip"], config["tip"].Single()["x"]));
        // A missing file gives an empty dictionary instead of throwing.
        Assert.Empty(read(path + ".missing"));
        // buttons.ini from the Configs folder beside the test binaries must define three buttons.
        // GetType with throwOnError makes an unknown action type fail the test, and each type must
        // implement IExternalCommand and come with a panel and a text.
        var shipped = read(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configs", "buttons.ini"))["button"];
        Assert.Equal(3, shipped.Count);
        Assert.All(shipped, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(Main).Assembly.GetType(b["action"], true)) && b.ContainsKey("panel") && b.ContainsKey("text")));
    }

    /// <summary>
    /// 304.8 mm, 30.48 cm and 0.3048 m are each one foot. m2 and m3 go to square and cubic feet.
    /// W/(m.K) is divided by 0.3048 like a length. 20 C gives 293.15, which is kelvin. 1 kPa gives
    /// 304.8. An unknown unit leaves the value as it is.
    /// </summary>
    [Theory]
    [InlineData(304.8, "mm", 1)]
    [InlineData(30.48, "cm", 1)]
    [InlineData(0.3048, "m", 1)]
    [InlineData(1, "m2", 10.763910417)]
    [InlineData(1, "m3", 35.314666721)]
    [InlineData(0.3048, "W/(m.K)", 1)]
    [InlineData(20, "C", 293.15)]
    [InlineData(1, "kPa", 304.8)]
    [InlineData(7, "furlong", 7)]
    public void ConvertToInternalUnitsGivesFeetBasedValues(double value, string unit, double expected)
    {
        Assert.Equal(expected, ApiBridge.ConvertToInternalUnits(value, unit), 6);
    }

    /// <summary>
    /// '2024.00.00.05' gives '2024.5', with the zeros dropped, while '2024.1.0.5' and null both
    /// give an empty string.
    /// </summary>
    [Theory]
    [InlineData("2024.00.00.05", "2024.5")]
    [InlineData("2024.1.0.5", "")]
    [InlineData(null, "")]
    public void PluginVersionTakesMajorAndMinor(string displayVersion, string version)
    {
        Assert.Equal(version, PluginVersion.parseVersion(displayVersion));
    }

    [Fact]
    public void EnvironmentalIndicatorsAreReadFromTheirPositions()
    {
        // The roof sample's envi block supplies all fourteen indicators, expected in the order of
        // the property list below.
        var data = JObject.Parse(EmbeddedResourceLoader.LoadFile("roof-data-1.json"));
        var indicators = new IFCParameters();

        indicators.LoadFromData(data);

        Assert.Equal(new double?[] { 50, 6.5, 5, 5.5, 1.5, 3, 4.5, 4, 0.5, 6, 2, 2.5, 3.5, 8.5 }, new[] {
            indicators.ExpectedServiceLife, indicators.WaterConsumptionPerUnit, indicators.HazardousWastePerUnit, indicators.NonHazardousWastePerUnit,
            indicators.ClimateChangePerUnit, indicators.AtmosphericAcidificationPerUnit, indicators.RenewableEnergyConsumptionPerUnit,
            indicators.NonRenewableEnergyConsumptionPerUnit, indicators.ResourceDepletionPerUnit, indicators.RadioactiveWastePerUnit,
            indicators.StratosphericOzoneLayerDestructionPerUnit, indicators.PhotochemicalOzoneFormationPerUnit, indicators.EutrophicationPerUnit,
            indicators.TotalPrimaryEnergyConsumptionPerUnit });
        // The total needs both energy parts.
        data["envi"]["9"]["ifc_data"] = null;
        // Clearing ifc_data of envi entry "9" leaves the renewable energy part null, and with it
        // the total, while the non-renewable part stays 4.
        var partial = new IFCParameters();
        partial.LoadFromData(data);
        Assert.Equal((null, null, 4.0), (partial.RenewableEnergyConsumptionPerUnit, partial.TotalPrimaryEnergyConsumptionPerUnit, partial.NonRenewableEnergyConsumptionPerUnit));
    }

    [Fact]
    public void MaterialReusesPatternsByNameAndSetsOnlyWhatTheDataHas()
    {
        var ui = Revit.Open();
        var doc = ui.ActiveUIDocument.Document;
        var runner = Revit.Runner(ui);
        var heluz = (Material)Revit.Get(doc, runner.runMaterialInsertTransaction(JObject.Parse(EmbeddedResourceLoader.LoadFile("material-heluz-m5.json")), new JObject()).id);
        // This material names the same surface pattern as the HELUZ material, plus a new cut
        // pattern given as a model pattern whose dash list has an odd count and no unit.
        var bare = JObject.Parse(@"{id: 8, nazev: 'Holá', plugin_data: {SurfacePattern: {nazev: 'Zdivo - povrch', revit_data: {type: 'model'}},
            CutPattern: {nazev: 'Řez', revit_data: {type: 'model', grids: [{originX: 0, originY: 0, offsetX: 0, offsetY: 1, angle: 0, segments: [5, -2, 5]}]}}}}");

        var m = (Material)Revit.Get(doc, runner.runMaterialInsertTransaction(bare, new JObject()).id);

        // The surface pattern is found by name and reused, so both materials point at the same
        // element.
        Assert.Equal((heluz.SurfaceForegroundPatternId, "Zdivo - povrch"), (m.SurfaceForegroundPatternId, doc.GetElement(m.SurfaceForegroundPatternId)?.Name));
        var cut = ((FillPatternElement)doc.GetElement(m.CutForegroundPatternId)).GetFillPattern();
        // A cut pattern is a drafting one; an odd dash list gets a zero gap; no units means mm.
        Assert.Equal((FillPatternTarget.Drafting, FillPatternHostOrientation.AsInHost), (cut.Target, cut.HostOrientation));
        Assert.Equal(new[] { 5, 2, 5, 0.0 }, cut.GetFillGrids().Single().GetSegments().Select(s => Math.Round(s * 304.8, 6)));
        // Colour, description and both asset ids stay unset when the data lacks them. Three fill
        // patterns exist in all: the HELUZ surface and cut patterns plus the new cut pattern.
        Assert.Equal((null, -1L, -1L, null, 3), (m.Color, m.AppearanceAssetId.Value, m.ThermalAssetId.Value,
            m.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsString(), Revit.All<FillPatternElement>(doc).Count));
    }
}
