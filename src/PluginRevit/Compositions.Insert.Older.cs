/*
 * Creates or updates a Revit compound-structure type (wall, floor or slab, ceiling or roof) from a
 * dynamic composition record, and loads any family files listed under plugin_data.revit.rfa.
 * Insert first finds an existing type by name and id or makes a uniquely named one. When a match
 * exists and no action is given, it sends an EXISTASK pipe message and stops. It then reads the
 * core boundary, the structural and variable layer indices, and each layer's material, function
 * and thickness, and normalizes thin or thick layers. The per-type FillCSfor method applies these,
 * and FillCommonParameters copies shared data onto the result.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PluginRevit
{
    internal partial class Compositions : Controller, IController
    {
        /// <summary>
        /// The returned id carries the filled element's id, 0 for a failure, 1 when only families
        /// were inserted, or -1 when the user was asked what to do with an existing composition.
        /// </summary>
        public override ActionResponse Insert(dynamic data, dynamic options = null)
        {
            ActionResponse response = new ActionResponse();

            string name = (string)data.nazev;

            Logger.Info((string)data.nazev);

            string elementType = null;

            // Without a recognizable element type nothing can be built, so the call fails with id
            // 0 before touching the document.
            if (ExtractType(data, ref elementType) == false)
            {
                response.id = 0;
                return response;
            }

            Logger.Info(string.Format("type {0}", elementType));

            // type of wall, floor or ceiling
            Type neededElementType = null;
            // An unsupported type leaves neededElementType null. The lookup is then skipped and
            // existingElement stays null, so the call ends after family insertion with id 1 or 0.
            if (elementType == "Wall")
            {
                neededElementType = typeof(WallType);
            }
            else if (elementType == "Slab" || elementType == "Floor")
            {
                // Floors and Slabs have the same kind of FloorType (also, elementType of Slab is Floor).
                neededElementType = typeof(FloorType);
            }
            else if (elementType == "Ceiling")
            {
                neededElementType = typeof(CeilingType);
            }
            else if (elementType == "Roof")
            {
                neededElementType = typeof(RoofType);
            }
            else
            {
                Logger.Error(string.Format("Unsupported type {0}", elementType));
            }

            // existing wall type
            Element existingElement = null;

            try
            {
                if (neededElementType != null)
                {
                    // try find existing by id
                    existingElement = GetByNameAndValritraId(neededElementType, name, (int)data["id"], document);

                    // No type with this name and id exists yet, so a fresh type with a unique name
                    // becomes the target that the layer data is written into below.
                    if (existingElement == null)
                    {
                        // create a new one with a unique name
                        existingElement = CreateUniqueNamed(neededElementType, name, null); 
                    }
                    else
                    {
                        Logger.Info("composition exists");

                        // When a type exists, the caller's options.action decides what happens.
                        // Any action other than the three named ones falls through like
                        // "overwrite", keeping the found type so its structure is refilled below.
                        if (options != null && options.action != null)
                        {
                            string action = (string)options.action;

                            Logger.Info("Action is coming: " + action);

                            // The matched type is left untouched and the layers go into a new,
                            // uniquely named copy.
                            if (action == "createUniqueName")
                            {
                                existingElement = CreateUniqueNamed(neededElementType, name, null);
                            }
                            else if (action == "overwrite")
                            {
                                // overwrite the existing composition
                            }
                            else if (action == "getexisting")
                            {
                                // get existing and dont do anything
                                response.id = existingElement.Id.IntegerValue;
                                // With "getexisting" the existing type is returned as is, and the
                                // families and layers are never processed.
                                return response;
                            }
                        }
                        else
                        {
                            // ASK
                            Logger.Info("asking");

                            // With no action, the question is sent over the pipe as raw JSON. The
                            // -1 id tells the caller to call Insert again later with an action.
                            PipeMessage message = new PipeMessage(null);        
                            message.command = "EXISTASK";
                            message.subtype = "skladba";
                            message.data.name = existingElement.Name.ToString();

                            Event evnt = new Event("sendPipeMessage");
                            evnt.set<string>("message", message.createPipeString("purejson"));

                            evHandler.trigger(evnt);

                            response.id = -1;

                            return response;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here, including a missing or non-numeric data["id"], clears
                // existingElement. Family loading still runs, but the call then ends with id 0 or
                // 1.
                Logger.Error(ex.Message);
                existingElement = null;
            } 

            // family was insertde
            bool insertedFamily = false;

            // IF THIS IS A FAMILY
            if (data != null && data["plugin_data"] != null && data["plugin_data"]["revit"] != null && data["plugin_data"]["revit"]["rfa"] != null)
            {
                // Each rfa entry with an id is loaded separately. A failure is logged and the loop
                // moves on to the next family.
                foreach (var family in data["plugin_data"]["revit"]["rfa"])
                {
                    if (family.id != null)
                    {
                        Logger.Info("FAMILY INSERT");

                        string path = Browser.browserPath + "\\families\\" + (string)family.id;

                        Logger.Info(path);
                        try
                        {
                            Logger.Error(JsonConvert.SerializeObject(family));

                            // The composition's dsid is embedded in the family name. For example,
                            // name "Door" with dsid "42" gives "Door #DSID42#". The file is read
                            // from the families folder under the entry's secret plus ".rfa".
                            string familyName = (string)family["name"] + " #DSID" + (string)data["dsid"] + "#";
                            string familyPath = Browser.browserPath + "\\families\\" + (string)family["secret"] + ".rfa";

                            InsertFamily(document, familyName, familyPath, family["params"]);

                            // This is set only once InsertFamily has returned without throwing, so
                            // a failed family does not count as inserted.
                            insertedFamily = true;
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex.Message);
                        }
                        
                    }
                }
            }
            

            //
            // Family is done.
            //
            if (existingElement == null)
            {
                // Id 1 is reported only when no supported type was requested and at least one
                // family was loaded. A supported type whose lookup failed gives 0 even if families
                // were inserted.
                if (neededElementType == null && insertedFamily)
                    response.id = 1;
                else
                    response.id = 0;

                return response;
            }

            Tuple<int, int> coreBoundary = null;
            // The core boundary is required. Without it the type's layers cannot be split into
            // wrapped and core parts, so the call fails.
            if (ExtractCoreBoundary(data, ref coreBoundary) == false)
            {
                Logger.Error("CoreBoundary is not part of the composite.");
                response.id = 0;
                return response;
            }

            // Item1 is the number of layers above the core and Item2 the number below. Both are
            // passed to every FillCSfor method.
            int layersAboveWrap = coreBoundary.Item1;
            int layersBellowWrap = coreBoundary.Item2;

            Logger.Info(string.Format("Jadro\n\tlayersAboveWrap {0}\n\tlayersBellowWrap {1}", layersAboveWrap, layersBellowWrap));

            // structural layer index
            int structuralIndex = -8;
            // Only walls, floors and slabs take a structural layer index. A missing value becomes
            // -1, while the other types keep -8.
            if (elementType == "Wall" || elementType == "Floor" || elementType == "Slab")
            {
                if (ExtractStructuralLayerIndex(data, ref structuralIndex) == false)
                {
                    Logger.Info("StructuralLayerIndex is not part of the composite.");

                    structuralIndex = -1;
                }
            }

            Logger.Info(string.Format("Structural index {0}", structuralIndex));


            // variable layer index
            int variableIndex = -8;

            // Floors, slabs and roofs take a variable-thickness layer index. Here too a missing
            // value becomes -1, and walls and ceilings keep -8.
            if (elementType == "Floor" || elementType == "Slab" || elementType == "Roof")
            {
                if (ExtractVariableLayerIndex(data, ref variableIndex) == false)
                {
                    Logger.Info("VariableLayerIndex is not part of the composite.");

                    variableIndex = -1;
                }

                Logger.Info(string.Format("Variable index {0}", variableIndex));
            }

            if (data.bim_materials == null)
            {
                Logger.Error("bim_materials is not part of the composite.");
                response.id = 0;
                return response;
            }

            List<string> layers = new List<string>();
            List<object> revitMaterials = new List<object>();
            List<double> thicknesses = new List<double>();
            List<MaterialFunctionAssignment> revitMaterialFunctions = new List<MaterialFunctionAssignment>();

            // Names, material data and decoded functions are appended in step, so index i refers
            // to the same layer in all three lists. One bad material aborts the whole insert with
            // id 0.
            foreach (var material in data.bim_materials)
            {
                try
                {
                    layers.Add((string)material.data.nazev);

                    revitMaterials.Add(material.data);

                    // finally read and decode a parameter with the material function to enum
                    string function = (string)material.vazba.plugin_data.revit.MaterialFunction;

                    MaterialFunctionAssignment functionEnum;
                    DecodeMaterialFunction(out functionEnum, function);

                    revitMaterialFunctions.Add(functionEnum);
                }
                catch (Exception ex)
                {
                    Logger.Error("Composite layers " + ex.Message);

                    response.id = 0;
                    return response;
                }
            }

            if (data.MaterialsThicknesses == null)
            {
                Logger.Error("MaterialsThicknesses is not part of the composite.");
                response.id = 0;
                return response;
            }

            // Thicknesses are matched to layers by position in the same order as bim_materials.
            foreach (var thickness in data.MaterialsThicknesses)
            {
                thicknesses.Add((double)thickness);
            }

            // Each layer is normalized in place. For example, a membrane of 5 mm becomes Substrate
            // at 5.0 mm, and a membrane of 0.3 mm stays a membrane at 0 mm. A structure layer of
            // 0.74 mm rounds to 0.7 and becomes a 0 mm membrane, while 0.76 mm rounds to 0.8 and
            // is kept.
            for (int i = 0; i < revitMaterialFunctions.Count; i++)
            {
                bool isParapet = revitMaterialFunctions[i] == MaterialFunctionAssignment.Finish1 || revitMaterialFunctions[i] == MaterialFunctionAssignment.Finish2;
                bool isMembrane = revitMaterialFunctions[i] == MaterialFunctionAssignment.Membrane;

                // if wall layer is a membrane and too thick, set layer function to "Substrate"
                if (isMembrane && Math.Abs(thicknesses[i]) >= 4)
                {
                    // Membranes of 4 mm or more, positive or negative, are treated as real
                    // substrate layers.
                    Logger.Warning(string.Format("Membrane layer {0} ({1} mm) is too thick, changing function to substrate.", i, thicknesses[i]));
                    revitMaterialFunctions[i] = MaterialFunctionAssignment.Substrate;
                    isMembrane = false;
                }

                // dont we do not have to round a thickess of parapet
                if (isParapet && thicknesses[i] >= 0.8)
                {
                    // Finish layers of at least 0.8 mm keep their exact thickness: they skip both
                    // the rounding and the thin-layer check.
                    continue;
                }

                // Rounding to one decimal happens before the thin-layer check, so values between
                // 0.75 and 0.8 round up to 0.8 and survive.
                thicknesses[i] = Math.Round(thicknesses[i], 1);

                // if wall layer is a membrane and it is so thin, set layer function to "Membrane", so there will be a large membrane with a thickness of 0 mm
                if (isMembrane && Math.Abs(thicknesses[i]) > 0 || !isMembrane && Math.Abs(thicknesses[i]) < 0.8)
                {
                    // Because && binds tighter than ||, the test reads as (membrane with any
                    // nonzero thickness) or (non-membrane thinner than 0.8). Any layer that
                    // matches becomes a zero-thickness membrane.
                    Logger.Warning(string.Format("{0}embrane", revitMaterialFunctions[i] == MaterialFunctionAssignment.Membrane ? "M" : "Nonm") +
                        string.Format(" layer {0} ({1} mm) is to thin, ", i, thicknesses[i]) + 
                        "changing thickness to 0 and function to membrane.");
                    
                    thicknesses[i] = 0;
                    revitMaterialFunctions[i] = MaterialFunctionAssignment.Membrane;
                }
            }

            var matfunFlags = new List<string>();

            // Each function is encoded back to its text flag with the final thickness appended,
            // only so the normalized layers can be logged.
            for (int i = 0; i < revitMaterialFunctions.Count; i++)
            {
                string flag = "";
                EncodeMaterialFunction(revitMaterialFunctions[i], out flag);

                flag += string.Format("\t {0}", thicknesses[i]);
                matfunFlags.Add(flag);
            }

            Logger.Info("Inserting composite ...");

            Logger.Info("Layers:\r\n - " + string.Join("\r\n - ", layers));

            Logger.Info("Functions and Thicknesses:\r\n - " + string.Join("\r\n - ", matfunFlags));

            Element element = null;
            // The found or created type is cast to the class its FillCSfor method expects. A cast
            // that does not match yields null.
            if (elementType == "Wall")
            {
                EndCapCondition endCapCond;
                OpeningWrappingCondition wrappingConditions;

                try
                {
                    // Walls also need end-cap and opening-wrapping conditions. If either cannot be
                    // read, the call fails with id 0.
                    endCapCond = ExtractEndCapCondition(data);

                    wrappingConditions = ExtractWrappingAtInserts(data);
                }
                catch
                {
                    Logger.Error("WrappingConditions");

                    response.id = 0;
                    return response;
                }

                element = FillCSforWallType(existingElement as WallType, revitMaterials, thicknesses, revitMaterialFunctions,
                    endCapCond, wrappingConditions, layersAboveWrap, layersBellowWrap, structuralIndex);
            }
            else if (elementType == "Slab" || elementType == "Floor")
            {
                // Floors and slabs share FloorType and receive both the structural and variable
                // indices. Ceilings get neither index, and roofs get only the variable index.
                element = FillCSforFloorType(existingElement as FloorType, revitMaterials, thicknesses, revitMaterialFunctions, 
                    layersAboveWrap, layersBellowWrap, structuralIndex, variableIndex);
            }
            else if (elementType == "Ceiling")
            {
                element = FillCSforCeilingType(existingElement as CeilingType, revitMaterials, thicknesses, revitMaterialFunctions,
                    layersAboveWrap, layersBellowWrap);
            }
            else if (elementType == "Roof")
            {
                element = FillCSforRoofType(existingElement as RoofType, revitMaterials, thicknesses, revitMaterialFunctions,
                    layersAboveWrap, layersBellowWrap, variableIndex);
            }

            if (element != null)
            {
                // fill common params so even compositions has this data 
                try
                {
                    // A failure in the common parameters is logged with its full stack, but the
                    // element's id is still returned because the structure is already applied.
                    FillCommonParameters(element, data);
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Exception from FillCommonParameters {0}.", ex.Message));
                    Logger.Error(ex.ToString());
                }

                response.id = element.Id.IntegerValue;
                return response;
            }

            // When the FillCSfor method returns no element, the response is returned without this
            // method setting an id.
            return response;
        }
    }
}
