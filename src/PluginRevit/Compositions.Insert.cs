/*
 * Turns a dynamic composition description into a layered Revit type. It reads the category, finds
 * a type of that category by name and id or creates a uniquely named one, and optionally inserts
 * an RFA family. It then checks and normalizes each layer's function and thickness before passing
 * them to the fill method for that category. When a matching type exists and no action option is
 * given, the command stops with an "exists" result, and the caller can retry with
 * createUniqueName, overwrite or getexisting. Common parameters are filled last, and a failure
 * there is only logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Newtonsoft.Json;

namespace PluginRevit
{
	internal partial class Compositions : UserCommand
    {
        /// <summary>
        /// Returns early on a failed type extraction, a missing core boundary, missing
        /// bim_materials or MaterialsThicknesses, a bad layer entry or bad wrapping data. A type
        /// string other than Wall, Slab, Floor, Ceiling or Roof only logs an error and leaves
        /// revitType null.
        /// </summary>
        public override UserCommandResult Insert(dynamic data, dynamic options = null)
        {
            string name = ((string)data.nazev).Trim();
            Logger.Info(name);
            string type = null;
            if (ExtractType(data, ref type) == false) {
                return UserCommandResult.CreateFail().AddMessage("Composition - Extract type");
            }

            Logger.Info("type " + type);
            Type revitType = null;
            // Slab and Floor both map to FloorType, which is why the later branches test both
            // names together.
            if (type == "Wall") {
                revitType = typeof(WallType);
            } else if (type == "Slab" || type == "Floor") {
                revitType = typeof(FloorType);
            } else if (type == "Ceiling") {
                revitType = typeof(CeilingType);
            } else if (type == "Roof") {
                revitType = typeof(RoofType) ;
            } else {
                Logger.Error("Unsupported type " + type);
            }

            PrepareProjectParameters();
            // first we have to find out if the composition already exists
            Element revitObject = null;
            // A lookup or creation error is logged and leaves revitObject null, and the command
            // ends at the RFA check below.
            try {
                if (revitType != null) {
                    // The lookup takes both the trimmed name and data["id"], and a null result
                    // leads straight to creating a new type.
                    revitObject = GetByNameAndValritraId(revitType, name, (int)data["id"], document);
                    if (revitObject == null) {
                        revitObject = CreateUniqueNamed(revitType, name);
                    } else {
                        Logger.Info("composition exists");
                        if ((options != null) && (options.action != null)) {
                            string action = ((string) options.action).Trim();
                            Logger.Info("Action is coming: " + action);
                            // createUniqueName builds a second type beside the found one.
                            // getexisting returns the found id with no changes. Overwrite and any
                            // other action value keep the found type, so its layers are refilled
                            // below.
                            if (action == "createUniqueName") {
                                revitObject = CreateUniqueNamed(revitType, name);
                            } else if (action == "overwrite") {
                            } else if (action == "getexisting") {
                                return UserCommandResult.CreateSuccess(revitObject.Id.IntegerValue);
                            }
                        } else {
                            Logger.Info("asking");
                            return UserCommandResult.CreateExists();
                        }
                    }
                }
            } catch (Exception error) {
                Logger.Error(error.Message);
                revitObject = null;
            }

            bool rfaInserted = false;
            // RFA insertion runs whatever the lookup gave, so it also happens when revitType is
            // null.
            if (this.HasRFAFamily(data)) {
                rfaInserted= this.InsertRFAFamily(data);
            }

            if (revitObject == null) {
                // An unsupported type with a successful RFA insert returns success with the value
                // 1, not an element id. A supported type whose lookup or creation failed returns a
                // plain fail, even when the RFA was inserted.
                if ((revitType == null) & rfaInserted) {
                    return UserCommandResult.CreateSuccess(1);
                }
                return UserCommandResult.CreateFail();
            }

            // Let's get boundaries of the jadro and structures of the composite
            Tuple<int, int> jadro = null;
            if (ExtractCoreBoundary(data, ref jadro) == false) {
                const string errorMessage = "CoreBoundary is not part of the composite.";
                Logger.Error(errorMessage);
                return UserCommandResult.CreateFail().AddMessage(errorMessage);
            }
            // Item1 and Item2 of the core boundary are passed on as the layer counts above and
            // below the wrap.
            int layersAboveWrap = jadro.Item1;
            int layersBellowWrap = jadro.Item2;
            Logger.Info($"Jadro\n\tlayersAboveWrap {layersAboveWrap}\n\tlayersBellowWrap {layersBellowWrap}");
            // Only Wall, Floor and Slab read a structural index, and a missing index becomes -1.
            // Ceiling and Roof keep -8, which none of their fill calls use.
            int structuralIndex = -8;
            if (type == "Wall" || type == "Floor" || type == "Slab") {
                if (ExtractStructuralLayerIndex(data, ref structuralIndex) == false) {
                    Logger.Info("StructuralLayerIndex is not part of the composite.");
                    structuralIndex = -1; // Negative because 0 is it mean it is part
                }
            }
            Logger.Info($"Structural index {structuralIndex}");
            int variableIndex = -8;
            // The variable index is read only for Floor, Slab and Roof. Wall and Ceiling keep -8,
            // and their fill calls do not take it.
            if (type == "Floor" || type == "Slab" || type == "Roof") {
                if (ExtractVariableLayerIndex(data, ref variableIndex) == false) {
                    Logger.Info("VariableLayerIndex is not part of the composite.");
                    variableIndex = -1; // Negative because 0 is it mean it is part
                }
                Logger.Info($"Variable index {variableIndex}");
            }

            if (data.bim_materials == null) {
                string errorMessage = "bim_materials is not part of the composite.";
                Logger.Error(errorMessage);
                return UserCommandResult.CreateFail().AddMessage(errorMessage);
            }

            List<string> layerDescription = new List<string>();
            List<object> materialsData = new List<object>();
            List<double> widthData = new List<double>();
            List<MaterialFunctionAssignment> functionData = new List<MaterialFunctionAssignment>();
            // Each bim_materials entry adds one item to layerDescription, materialsData and
            // functionData in the same order, so index i names the same layer in every list. Any
            // missing field in one entry aborts the whole command.
            foreach (dynamic material in data.bim_materials) {
                try {
                    layerDescription.Add(((string)material.data.nazev).Trim());
                    materialsData.Add(material.data);
                    DecodeMaterialFunction(out MaterialFunctionAssignment function,
                        (string)material.vazba.plugin_data.revit.MaterialFunction);
                    functionData.Add(function);
                } catch (Exception error) {
                    string errorMessage = "Composite layers " + error.Message;
                    Logger.Error(errorMessage);
                    return UserCommandResult.CreateFail().AddMessage(errorMessage);
                }
            }
            if (data.MaterialsThicknesses == null) {
                string errorMessage = "MaterialsThicknesses is not part of the composite.";
                Logger.Error(errorMessage);
                return UserCommandResult.CreateFail().AddMessage(errorMessage);
            }
            // Thicknesses are matched to layers by position. The loop below reads widthData[i] for
            // every function, so there must be at least as many thicknesses as bim_materials
            // entries.
            foreach (dynamic material in data.MaterialsThicknesses) {
                widthData.Add((double)material);
            }
            // Check precise dimensions
            List<string> widthFunctionData = new List<string>();
            for (int i = 0; i < functionData.Count; i++) {
                bool isFinish = functionData[i] == MaterialFunctionAssignment.Finish1 ||
                    functionData[i] == MaterialFunctionAssignment.Finish2;
                bool isMembrane = functionData[i] == MaterialFunctionAssignment.Membrane;
                // Example: a 5 mm membrane becomes Substrate. It then follows the non-membrane
                // rules, rounds to 5.0 and keeps that thickness.
                if (isMembrane && Math.Abs(widthData[i]) >= 4) {
                    Logger.Warning($"Membrane layer {i} ({widthData[i]} mm) is too thick, " +
                        "changing function to substrate.");
                    functionData[i] = MaterialFunctionAssignment.Substrate;
                    isMembrane = false;
                }

                // Finish layers of 0.8 mm or more keep their exact thickness without rounding.
                if (isFinish && widthData[i] >= 0.8) {

                } else {
                    // Example traces: a 0.74 mm structure layer rounds to 0.7, is below 0.8 and
                    // becomes a 0 mm membrane. A 0.3 mm membrane rounds to 0.3, is above 0 and is
                    // set to 0. A 0.5 mm finish also takes this path and becomes a 0 mm membrane.
                    // A 1.26 mm layer simply becomes 1.3.
                    widthData[i] = Math.Round(widthData[i], 1);
                    if ((isMembrane && Math.Abs(widthData[i]) > 0) || // removes only promile error
                        (!isMembrane && Math.Abs(widthData[i]) < 0.8)) {
                        // The message prefix is built from the function at this moment, so a layer
                        // that is already Membrane logs "Membrane" and any other layer logs
                        // "Nonmembrane".
                        Logger.Warning($"{(functionData[i] != MaterialFunctionAssignment.Membrane ? "Nonm" : "M")}embrane" +
                            $" layer {i} ({widthData[i]} mm) is to thin, " +
                            $"changing thickness to 0 and function to membrane.");
                        widthData[i] = 0;
                        functionData[i] = MaterialFunctionAssignment.Membrane;
                    }
                }
                // Each log entry holds the encoded function name, a tab and the final thickness.
                EncodeMaterialFunction(functionData[i], out string funStr);
                funStr += $"\t {widthData[i]}";
                widthFunctionData.Add(funStr);
            }
            Logger.Info("Inserting composite ...");
            Logger.Info("Layers:\r\n - " + string.Join("\r\n - ",
                layerDescription));
            Logger.Info("Functions and Thicknesses:\r\n - " + string.Join("\r\n - ",
                widthFunctionData));

            Element inserted = null;
            if (type == "Wall") {
                // The as casts match because revitType and this branch are chosen from the same
                // type string.
                WallType result_type = revitObject as WallType;
                EndCapCondition cap;
                OpeningWrappingCondition wrap;
                try {
                    // Only walls read end cap and wrapping conditions. Any exception from either
                    // read fails the command with the message "WrappingConditions".
                    cap = ExtractEndCapCondition(data);
                    wrap = ExtractWrappingAtInserts(data);
                } catch {
                    string errorMessage = "WrappingConditions";
                    Logger.Error(errorMessage);
                    return UserCommandResult.CreateFail().AddMessage(errorMessage);
                }
                // Every fill method gets the same three parallel lists. A null return falls
                // through to the fail result at the end.
                inserted = FillCSforWallType(result_type,
                    materialsData, widthData, functionData,
                    cap, wrap,
                    layersAboveWrap, layersBellowWrap, structuralIndex);
            } else if (type == "Slab" || type == "Floor") {
                FloorType result_type = revitObject as FloorType;
                inserted = FillCSforFloorType(result_type,
                    materialsData, widthData, functionData,
                    layersAboveWrap, layersBellowWrap, structuralIndex, variableIndex);
            } else if (type == "Ceiling") {
                CeilingType result_type = revitObject as CeilingType;
                inserted = FillCSforCeilingType(result_type,
                    materialsData, widthData, functionData,
                    layersAboveWrap, layersBellowWrap);
            } else if (type == "Roof") {
                RoofType result_type = revitObject as RoofType;
                inserted = FillCSforRoofType(result_type,
                    materialsData, widthData, functionData,
                    layersAboveWrap, layersBellowWrap, variableIndex);
            }

            if (inserted != null) {
                try {
                    // An exception here is logged with its full text, but the result stays a
                    // success carrying the inserted id.
                    FillCommonParameters(inserted, data);
                } catch (Exception error) {
                    Logger.Error("Exception from FillCommonParameters " + error.Message + ".");
                    Logger.Error(error.ToString());
                }
                return UserCommandResult.CreateSuccess(inserted.Id.IntegerValue);
            } else {
                return UserCommandResult.CreateFail().AddMessage(
                    "Could not create the new element for unknown reason.");
            }
        }
    }
}
