/*
 * Builds Revit compound structures for roof and ceiling types from layer data, and turns plugin
 * JSON text into Revit enum values. The material function helpers map between names and
 * `MaterialFunctionAssignment` in both directions. The wrapping helpers read text fields under
 * `data.plugin_data.revit`. Both fill methods resolve each material through `materialManager`,
 * convert millimetre thicknesses to feet, replace the layers, set shell counts, log validation
 * errors and write the structure back to the type.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace PluginRevit
{
	partial class Compositions : UserCommand
	{
		/// <summary>
		/// Reads the variable layer position as a string first and falls back to a direct integer
		/// cast when it does not parse. Any exception returns false with `index` left at 0.
		/// </summary>
		private static bool ExtractVariableLayerIndex(dynamic data, ref int index)
		{
			index = 0;
			try
			{
				// TryParse writes 0 to `index` on failure, so the cast below must overwrite it.
				if (!Int32.TryParse((string)data.plugin_data.revit.variable_layer_order, out index))
				{
					index = (int)data.plugin_data.revit.variable_layer_order;
				}
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Lookup is an exact, case-sensitive match against the default string comparer. An unknown
		/// name returns false and leaves `function` at its default value.
		/// </summary>
		private static bool DecodeMaterialFunction(out MaterialFunctionAssignment function, string
		stringValue)
		{
			Dictionary<string, MaterialFunctionAssignment> map = new Dictionary<string,
			MaterialFunctionAssignment>() {
				{"Finish1", MaterialFunctionAssignment.Finish1},
										{"Finish2", MaterialFunctionAssignment.Finish2},
										{"Insulation", MaterialFunctionAssignment.Insulation},
										{"Membrane", MaterialFunctionAssignment.Membrane},
										{"None", MaterialFunctionAssignment.None},
										{"StructuralDeck", MaterialFunctionAssignment.StructuralDeck},
										{"Structure", MaterialFunctionAssignment.Structure},
										{"Substrate", MaterialFunctionAssignment.Substrate}
			};
			return map.TryGetValue(stringValue, out function);
		}

		/// <summary>
		/// Inverse of DecodeMaterialFunction; both tables must list the same eight pairs for a
		/// value to round-trip.
		/// </summary>
		private static bool EncodeMaterialFunction(MaterialFunctionAssignment function, out
		string stringValue)
		{
			Dictionary<MaterialFunctionAssignment, string> map = new
			Dictionary<MaterialFunctionAssignment, string>() {
				{MaterialFunctionAssignment.Finish1, "Finish1"},
										{MaterialFunctionAssignment.Finish2, "Finish2"},
										{MaterialFunctionAssignment.Insulation, "Insulation"},
										{MaterialFunctionAssignment.Membrane, "Membrane"},
										{MaterialFunctionAssignment.None, "None"},
										{MaterialFunctionAssignment.StructuralDeck, "StructuralDeck"},
										{MaterialFunctionAssignment.Structure, "Structure"},
										{MaterialFunctionAssignment.Substrate, "Substrate"}
			};
			return map.TryGetValue(function, out stringValue);
		}

		/// <summary>
		/// Any text outside the four cases, including null, falls through to None, the same result
		/// as the explicit no-wrap case.
		/// </summary>
		private static OpeningWrappingCondition ExtractWrappingAtInserts(dynamic data)
		{
			switch ((string)data.plugin_data.revit.wrapping_at_inserts)
			{
				case "Exterior":
					return OpeningWrappingCondition.Exterior;
				case "Interior":
					return OpeningWrappingCondition.Interior;
				case "Both":
					return OpeningWrappingCondition.ExteriorAndInterior;
				case "Do_not_weap":
					return OpeningWrappingCondition.None;
			}
			return OpeningWrappingCondition.None;
		}

		/// <summary>
		/// Unmatched or null text yields NoEndCap, as the explicit "None" case does.
		/// </summary>
		private static EndCapCondition ExtractEndCapCondition(dynamic data)
		{
			switch ((string)data.plugin_data.revit.wrapping_at_ends)
			{
				case "Exterior":
					return EndCapCondition.Exterior;
				case "Interior":
					return EndCapCondition.Interior;
				case "None":
					return EndCapCondition.NoEndCap;
			}
			return EndCapCondition.NoEndCap;
		}

		/// <summary>
		/// `materials`, `thicknesses` and `materialFunctions` are read in parallel by position, so
		/// the last two need at least as many entries as `materials`. Layers keep the order of
		/// `materials`. A negative `variableLayerIndex` leaves the variable layer unset.
		/// </summary>
		private RoofType FillCSforRoofType(RoofType element, List<object> materials,
		List<double> thicknesses, List<MaterialFunctionAssignment> materialFunctions, int
		layersAboveWrap, int layersBelowWrap, int variableLayerIndex)
		{
			Logger.Info("New roofType created named " + element.Name);
			CompoundStructure cs = element.GetCompoundStructure();
			List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
			int iter = 0;
			foreach (dynamic material in materials)
			{
				dynamic options = new Newtonsoft.Json.Linq.JObject();
				options["action"] = "getexisting";
				ElementId matId = new ElementId(materialManager.Insert(material,
				options).id);
				CompoundStructureLayer cslayer = new
				CompoundStructureLayer(Utils.ConvertMmToFeet(thicknesses[iter]),
				materialFunctions[iter++], matId);
				layers.Add(cslayer);
			}
			// Layers are replaced before the variable index and shell counts are set, because
			// those values refer to positions in this new list.
			cs.SetLayers(layers);
			if (variableLayerIndex >= 0)
			{
				cs.VariableLayerIndex = variableLayerIndex;
			}
			Logger.Info("Layers Above Wrap " + layersAboveWrap);
			Logger.Info("Layers Below Wrap " + layersBelowWrap);
			cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layersAboveWrap);
			cs.SetNumberOfShellLayers(ShellLayerType.Interior, layersBelowWrap);
			IDictionary<int, CompoundStructureError> errors;
			IDictionary<int, int> twoLayerErrors;
			// Validation results are only logged; the structure is applied below whether or not it
			// has errors.
			cs.IsValid(document, out errors, out twoLayerErrors);
			foreach (var errorPair in errors)
			{
				Logger.Error($"Layer {errorPair.Key} error {Enum.GetName(typeof(CompoundStructureError), errorPair.Value)}");
			}
			element.SetCompoundStructure(cs);
			return element;
		}

		/// <summary>
		/// Same steps as FillCSforRoofType, except that it sets no variable layer and marks the
		/// first layer as participating in wrapping.
		/// </summary>
		private CeilingType FillCSforCeilingType(CeilingType element, List<object> materials,
		List<double> thicknesses, List<MaterialFunctionAssignment> materialFunctions, int
		layersAboveWrap, int layersBelowWrap)
		{
			Logger.Info("New ceilingType created named " + element.Name);
			CompoundStructure cs = element.GetCompoundStructure();
			List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
			int iter = 0;
			foreach (dynamic material in materials)
			{
				dynamic options = new Newtonsoft.Json.Linq.JObject();
				options["action"] = "getexisting";
				ElementId matId = new ElementId(materialManager.Insert(material,
				options).id);
				CompoundStructureLayer cslayer = new
				CompoundStructureLayer(Utils.ConvertMmToFeet(thicknesses[iter]),
				materialFunctions[iter++], matId);
				layers.Add(cslayer);
			}
			cs.SetLayers(layers);
			Logger.Info("Layers Above Wrap " + layersAboveWrap);
			Logger.Info("Layers Below Wrap " + layersBelowWrap);
			cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layersAboveWrap);
			cs.SetNumberOfShellLayers(ShellLayerType.Interior, layersBelowWrap);
			cs.SetParticipatesInWrapping(0, true);
			IDictionary<int, CompoundStructureError> errors;
			IDictionary<int, int> twoLayerErrors;
			cs.IsValid(document, out errors, out twoLayerErrors);
			foreach (var errorPair in errors)
			{
				Logger.Error($"Layer {errorPair.Key} error {Enum.GetName(typeof(CompoundStructureError), errorPair.Value)}");
			}
			element.SetCompoundStructure(cs);
			return element;
		}
	}
}
