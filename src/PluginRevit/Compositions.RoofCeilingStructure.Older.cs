/*
 * Builds the layer structures of Revit roof and ceiling types from JSON-style input data. Helpers
 * read plugin_data fields (variable layer order, wrapping at inserts and ends) and translate
 * material function names to and from MaterialFunctionAssignment. Both Fill methods take parallel
 * lists of materials, millimetre thicknesses and functions. They resolve each material to an
 * element id through the shared materialManager, set the layers and the shell layer counts, log
 * any validity errors, and then write the structure back to the type. materialManager must be
 * assigned before either Fill method runs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using TorlaLin.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;


namespace PluginRevit
{
    partial class Compositions : Controller, IController
    {
        /// <summary>
        /// Both Fill methods use this to look up materials; the id in the returned ActionResponse
        /// becomes the layer's material element id.
        /// </summary>
        private Materials materialManager;

        private static bool ExtractVariableLayerIndex(dynamic data, ref int index)
        {
            // Reset first so that a failure before TryParse still leaves index at 0.
            index = 0;
            try
            {
                // The value is first read as text, so "2" gives 2; if the text does not parse, it
                // is cast directly to int, and an exception there or in the field access returns
                // false.
                if (!Int32.TryParse((string)data.revit.plugin_data.variable_layer_order, out index))
                    index = (int)data.revit.plugin_data.variable_layer_order;
            }
            catch
            {
                return false;
            }

            return true;
        }

        private static bool DecodeMaterialFunction(out MaterialFunctionAssignment function, string stringValue)
        {
            // Matching is exact and case-sensitive, and the table is rebuilt on every call; an
            // unknown name returns false and function gets the enum's default value.
            Dictionary<string, MaterialFunctionAssignment> translator = new Dictionary<string, MaterialFunctionAssignment>()
            {
                { "Finish1", MaterialFunctionAssignment.Finish1 },
                { "Finish2", MaterialFunctionAssignment.Finish2 },
                { "Insulation", MaterialFunctionAssignment.Insulation },
                { "Membrane", MaterialFunctionAssignment.Membrane },
                { "None", MaterialFunctionAssignment.None },
                { "StructuralDeck", MaterialFunctionAssignment.StructuralDeck },
                { "Structure", MaterialFunctionAssignment.Structure },
                { "Substrate", MaterialFunctionAssignment.Substrate }
            };

            return translator.TryGetValue(stringValue, out function);
        }

        private static bool EncodeMaterialFunction(MaterialFunctionAssignment function, out string stringValue)
        {
            // This is the inverse of DecodeMaterialFunction; any enum value outside these eight
            // entries returns false.
            Dictionary<MaterialFunctionAssignment, string> translator = new Dictionary<MaterialFunctionAssignment, string>()
            {
                { MaterialFunctionAssignment.Finish1, "Finish1" },
                { MaterialFunctionAssignment.Finish2, "Finish2" },
                { MaterialFunctionAssignment.Insulation, "Insulation" },
                { MaterialFunctionAssignment.Membrane , "Membrane" },
                { MaterialFunctionAssignment.None, "None" },
                { MaterialFunctionAssignment.StructuralDeck, "StructuralDeck" },
                { MaterialFunctionAssignment.Structure, "Structure" },
                { MaterialFunctionAssignment.Substrate, "Substrate" },
            };

            return translator.TryGetValue(function, out stringValue);
        }

        private static OpeningWrappingCondition ExtractWrappingAtInserts(dynamic data)
        {
            // A null or unrecognised string falls through to the default case.
            switch ((string)(data.revit.plugin_data.wrapping_at_inserts))
            {
                case "Exterior":
                    return OpeningWrappingCondition.Exterior;
                case "Interior":
                    return OpeningWrappingCondition.Interior;
                case "Both":
                    return OpeningWrappingCondition.Both;
                // This spelling shares the default branch, so matching it exactly changes nothing.
                case "Do_not_weap":
                default:
                    return OpeningWrappingCondition.None;
            }
        }

        private static EndCapCondition ExtractEndCapCondition(dynamic data)
        {
            // Any value other than Exterior or Interior produces None.
            switch ((string)(data.revit.plugin_data.wrapping_at_ends))
            {
                case "Exterior":
                    return EndCapCondition.Exterior;
                case "Interior":
                    return EndCapCondition.Interior;
                case "None":
                default:
                    return EndCapCondition.None;
            }
        }

        /// <summary>
        /// The materials, thicknesses and materialFunctions lists are read by the same index, so
        /// the last two must be at least as long as materials. A negative variableLayerIndex leaves
        /// the variable layer unset.
        /// </summary>
        private RoofType FillCSforRoofType(RoofType element, List<object> materials, List<double> thicknesses, List<MaterialFunctionAssignment> materialFunctions,
                int layersAboveWrap, int layersBelowWrap, int variableLayerIndex)
        {
            Logger.Info("New roofType created named " + element.Name);

            CompoundStructure cs = element.GetCompoundStructure();
            List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
            int i = 0;
            foreach (dynamic material in materials)
            {
                JObject parameters = new JObject();
                parameters["action"] = "getexisting";

                int matEid = ((ActionResponse)this.materialManager.Insert(material, parameters)).id;
                // Arguments are evaluated left to right, so thicknesses[i] and
                // materialFunctions[i++] read the same index before i advances; moving the
                // increment would misalign them.
                var newLayer = new CompoundStructureLayer(Utils.ConvertMmToFeet(thicknesses[i]), materialFunctions[i++], new ElementId(matEid));
                layers.Add(newLayer);
            }


            // Layers keep the order of the materials list, and the calls below refer to these
            // positions, so they must come after SetLayers.
            cs.SetLayers(layers);
            if (variableLayerIndex >= 0)
            {
                cs.VariableLayerIndex = variableLayerIndex;
            }


            Logger.Info("Layers Above Wrap " + layersAboveWrap);
            Logger.Info("Layers Below Wrap " + layersBelowWrap);

            // The shell counts refer to layers in the list just set; for example, 1 and 2 mark the
            // first layer as exterior shell and the last two as interior shell.
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layersAboveWrap);
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, layersBelowWrap);

            IDictionary<int, CompoundStructureError> invalidLayers;
            IDictionary<int, int> splittingLayers;
            // The check only logs problems. The structure is saved even when layers are reported
            // invalid, and splittingLayers is not read.
            cs.IsValid(document, out invalidLayers, out splittingLayers);
            foreach (var entry in invalidLayers)
            {
                Logger.Error($"Layer {entry.Key} error {Enum.GetName(typeof(CompoundStructureError), entry.Value)}");
            }

            element.SetCompoundStructure(cs);
            return element;
        }

        /// <summary>
        /// Does the same as FillCSforRoofType, but sets no variable layer and turns on wrapping for
        /// the first layer.
        /// </summary>
        private CeilingType FillCSforCeilingType(CeilingType element, List<object> materials, List<double> thicknesses, List<MaterialFunctionAssignment> materialFunctions,
                int layersAboveWrap, int layersBelowWrap)
        {
            Logger.Info("New ceilingType created named " + element.Name);

            CompoundStructure cs = element.GetCompoundStructure();
            List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
            int i = 0;
            foreach (dynamic material in materials)
            {
                JObject parameters = new JObject();
                parameters["action"] = "getexisting";

                int matEid = ((ActionResponse)this.materialManager.Insert(material, parameters)).id;
                var newLayer = new CompoundStructureLayer(Utils.ConvertMmToFeet(thicknesses[i]), materialFunctions[i++], new ElementId(matEid));
                layers.Add(newLayer);
            }


            cs.SetLayers(layers);

            Logger.Info("Layers Above Wrap " + layersAboveWrap);
            Logger.Info("Layers Below Wrap " + layersBelowWrap);

            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layersAboveWrap);
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, layersBelowWrap);
            // Index 0 is the first entry of the materials list, so this fails if the list is
            // empty.
            cs.SetParticipatesInWrapping(0, true);

            IDictionary<int, CompoundStructureError> invalidLayers;
            IDictionary<int, int> splittingLayers;
            cs.IsValid(document, out invalidLayers, out splittingLayers);
            foreach (var entry in invalidLayers)
            {
                Logger.Error($"Layer {entry.Key} error {Enum.GetName(typeof(CompoundStructureError), entry.Value)}");
            }

            // Changes to cs take effect on the type only through this call.
            element.SetCompoundStructure(cs);
            return element;
        }

    }
}
