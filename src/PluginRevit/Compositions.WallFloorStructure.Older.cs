/*
 * Builds Revit wall and floor types whose layered compound structures come from parallel lists of
 * materials, millimetre thicknesses and layer functions. It also copies a template type out of
 * sampleDoc into a target document under a free name, and finds existing types by a name pattern
 * plus the VALRITRA_ID parameter. Every material becomes a layer through materialManager, and the
 * lookups fall back to the document field when no document is passed. CreateUniqueNamed relies on
 * GetUniqueName to pick the " (n)" suffix that GetByNameAndValritraId later parses.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Text.RegularExpressions;

namespace PluginRevit
{
    partial class Compositions : Controller, IController
    {
        /// <summary>
        /// Resolves each incoming material object to an element id for the layers built by both
        /// Fill methods.
        /// </summary>
        Materials materialManager;



        /// <summary>
        /// Replaces all layers of the floor type's compound structure, one per material in list
        /// order. thicknesses and materialFunctions are read at the same index as materials, so
        /// each needs at least as many entries. A negative structural or variable layer index
        /// leaves that setting unchanged. Validation errors are logged but the structure is applied
        /// anyway, and the same element is returned.
        /// </summary>
        private FloorType FillCSforFloorType(FloorType element,
            List<object> materials, List<double> thicknesses,
            List<MaterialFunctionAssignment> materialFunctions,
            int layersAboveWrap, int layersBelowWrap, int structuralLayerIndex, int variableLayerIndex)
        {
            Logger.Info("New floorType created named " + element.Name);

            CompoundStructure cs = element.GetCompoundStructure();
            var layers = new List<CompoundStructureLayer>();

            var i = 0;
            // materialObject is dynamic, so the Insert overload is chosen at run time, and the id
            // in its response becomes the layer's material.
            foreach (dynamic materialObject in materials)
            {
                var parameters = new JObject();
                parameters["action"] = "getexisting";
                ActionResponse response = materialManager.Insert(materialObject, parameters);
                var id = response.id;
                CompoundStructureLayer newLayer = new CompoundStructureLayer(
                    Utils.ConvertMmToFeet(thicknesses[i]), materialFunctions[i], new ElementId(id));
                i++;
                layers.Add(newLayer);
            }

            // From here on, layer indices such as structuralLayerIndex refer to positions in the
            // new list.
            cs.SetLayers(layers);
            if (structuralLayerIndex >= 0)
            {
                cs.StructuralMaterialIndex = structuralLayerIndex;
            }
            if (variableLayerIndex >= 0)
            {
                cs.VariableLayerIndex = variableLayerIndex;
            }
            Logger.Info("Layers Above Wrap " + layersAboveWrap);
            Logger.Info("Layers Below Wrap " + layersBelowWrap);
            // The exterior shell count comes from layersAboveWrap and the interior count from
            // layersBelowWrap; layer 0 is then set to take part in wrapping.
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layersAboveWrap);
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, layersBelowWrap);
            cs.SetParticipatesInWrapping(0, true);


            IDictionary<int, CompoundStructureError> errors = null;
            IDictionary<int, int> dependencies = null;
            // IsValid fills errors with layer index to error pairs; each is logged by its enum
            // name, then the whole dictionary is logged as JSON even when empty.
            cs.IsValid(document, out errors, out dependencies);
            foreach (var errkvp in errors)
            {
                Logger.Error($"Layer {errkvp.Key} error {Enum.GetName(typeof(CompoundStructureError), errkvp.Value)}");
            }
            Logger.Error(JsonConvert.SerializeObject(errors));

            // Writes the edited structure back to the type; errors found above do not stop this.
            element.SetCompoundStructure(cs);

            return element;
        }

        /// <summary>
        /// Same layer building as the floor version, but it also sets end cap and opening wrapping,
        /// has no variable layer, and does not log the error dictionary as JSON.
        /// </summary>
        public WallType FillCSforWallType(WallType element,
            List<object> materials, List<double> thicknesses,
            List<MaterialFunctionAssignment> materialFunctions,
            EndCapCondition endCap, OpeningWrappingCondition openingWrapping,
            int layersAboveWrap, int layersBelowWrap, int structuralLayerIndex)
        {
            Logger.Info("New wallType created named " + element.Name);

            CompoundStructure cs = element.GetCompoundStructure();
            var layers = new List<CompoundStructureLayer>();

            var i = 0;
            foreach (dynamic materialObject in materials)
            {
                var parameters = new JObject();
                parameters["action"] = "getexisting";
                ActionResponse response = materialManager.Insert(materialObject, parameters);
                var id = response.id;
                CompoundStructureLayer newLayer = new CompoundStructureLayer(
                    Utils.ConvertMmToFeet(thicknesses[i]), materialFunctions[i], new ElementId(id));
                i++;
                layers.Add(newLayer);
            }

            cs.SetLayers(layers);
            if (structuralLayerIndex >= 0)
            {
                cs.StructuralMaterialIndex = structuralLayerIndex;
            }
            cs.EndCap = endCap;
            cs.OpeningWrapping = openingWrapping;
            Logger.Info("Layers Above Wrap " + layersAboveWrap);
            Logger.Info("Layers Below Wrap " + layersBelowWrap);
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layersAboveWrap);
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, layersBelowWrap);
            cs.SetParticipatesInWrapping(0, true);


            IDictionary<int, CompoundStructureError> errors = null;
            IDictionary<int, int> dependencies = null;
            cs.IsValid(document, out errors, out dependencies);
            foreach (var errkvp in errors)
            {
                Logger.Error($"Layer {errkvp.Key} error {Enum.GetName(typeof(CompoundStructureError), errkvp.Value)}");
            }

            element.SetCompoundStructure(cs);

            return element;
        }


        /// <summary>
        /// Copies the first type of class t in sampleDoc that can be copied and has a compound
        /// structure into doc (document when null), then renames it. t must be a HostObjAttributes
        /// class such as WallType or FloorType, otherwise the cast throws. Every failure is logged
        /// and returns null.
        /// </summary>
        private Element CreateUniqueNamed(Type t, string name, Document doc=null)
        {
            if (doc == null)
                doc = document;
            var foundNames = new List<string>();
            Element sample = null;
            foreach (var element in new FilteredElementCollector(sampleDoc).OfClass(t))
            {
                var hostType = (HostObjAttributes)element;
                if (hostType.CanBeCopied && hostType.GetCompoundStructure() != null)
                {
                    sample = hostType;
                    foundNames.Add(hostType.Name);
                    break;
                }
            }

            if (sample == null)
            {
                Logger.Error("No copyable wall with compound structure.");
                return null;
            }

            // The free name is taken from the target document's names before the copy lands there.
            var finalName = GetUniqueName(t, name, doc);

            Element newElement = null;
            List<ElementId> ids = new List<ElementId>();
            ids.Add(sample.Id);
            ICollection<ElementId> copied = null;
            try
            {
                // Null transform and options; a thrown exception is logged and turns into a null
                // result.
                copied = ElementTransformUtils.CopyElements(sampleDoc, ids, doc, null, null);
            }
            catch (Exception ex)
            {
                Logger.Error($"CopyElements {ex.Message}");
                return null;
            }
            // Exactly one copied id is expected, since only the sample was copied.
            if (copied == null || copied.Count != 1)
            {
                Logger.Error($"copied && copied.Count == {(copied == null ? -1 : copied.Count)}");
                return null;
            }
            var newElementId = copied.First();
            if (newElementId.IntegerValue > 0)
            {
                newElement = doc.GetElement(newElementId);
                if (newElement == null)
                {
                    Logger.Error("New element cannot be copied:" + newElementId.IntegerValue.ToString());
                    return null;
                }
                // The copy keeps the sample's name until it is renamed here.
                newElement.Name = finalName;
                return newElement;
            }
            Logger.Error("New element cannot be copied.");
            return null;
        }

        /// <summary>
        /// Logs each wall type name in collector order, then logs all of them again sorted and
        /// joined with CRLF; it always reports success and ignores its arguments.
        /// </summary>
        public Result DumpWallTypes(ExternalCommandData commandData,
                  ref string message, ElementSet elements)
        {
            var walls = new FilteredElementCollector(document).OfClass(typeof(WallType));
            var names = new List<string>();
            foreach (var wallType in walls)
            {
                var name = ((WallType)wallType).Name;
                names.Add(name);
                Logger.Info(name);
            }
            var sortedNames = names.ConvertAll(r => r.ToString());
            sortedNames.Sort();
            Logger.Info("WallTypes:\r\n" + string.Join("\r\n", sortedNames));
            return Result.Succeeded;
        }

        /// <summary>
        /// Gathers the current selection, of any category, and cancels with a dialog when nothing
        /// is selected. Otherwise it starts and commits a transaction that makes no changes. Any
        /// exception copies its text into message, rolls back and returns Failed.
        /// </summary>
        public Result Test(ExternalCommandData commandData,
                  ref string message, ElementSet elements)
        {
            Transaction trans = new Transaction(
              uiDocument.Document, "Create CompoundStructure for Wall");

            try
            {
                // Gets the selected elements in the document and checks if at 
                // least one wall is selected
                ElementSet elemSet = new ElementSet();

                foreach (var id in uiDocument.Selection.GetElementIds())
                {
                    elemSet.Insert(uiDocument.Document.GetElement(id));
                }

                if (elemSet.IsEmpty)
                {
                    TaskDialog.Show("Error", "Please select one wall at least.");
                    return Result.Cancelled;
                }

                trans.Start();

                trans.Commit();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                trans.RollBack();
                return Result.Failed;
            }
        }

        private Material GetMaterial(string name)
        {
            // Searches the active UI document's Materials category; the name match ignores case.
            FilteredElementCollector materialCollector = new FilteredElementCollector(uiDocument.Document);
            materialCollector.WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Materials));
            IEnumerable<Element> query =
              from element in materialCollector
              where element.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
              select element;
            // No match gives null; otherwise the first match, which is null again if that element
            // is not a Material.
            if (query.Count() == 0)
            {
                return null;
            }
            return query.First() as Material;
        }

        /// <summary>
        /// Collects the names of all elements of class t in doc and appends " (2)", " (3)", and so
        /// on to the base name until it is unused. With "Wall" and "Wall (2)" present, "Wall"
        /// becomes "Wall (3)". The comparison is exact and case-sensitive.
        /// </summary>
        public string GetUniqueName(Type t, string name, Document doc)
        {
            if (doc == null)
                doc = document;
            var foundNames = new List<string>();
            foreach (var element in new FilteredElementCollector(doc).OfClass(t))
            {
                var hostType = (HostObjAttributes)element;
                foundNames.Add(hostType.Name);
            }
            string finalName = name;

            int suffix = 2;
            while (foundNames.FindIndex(x => x == finalName) != -1)
            {
                finalName = name + string.Format(" ({0})", suffix); suffix++;
            }

            return finalName;
        }

        /// <summary>
        /// Returns the element of class t whose name matches and whose VALRITRA_ID equals id. A
        /// match on the plain name returns at once; otherwise the lowest numbered suffix wins, and
        /// null comes back if nothing matches.
        /// </summary>
        public Autodesk.Revit.DB.Element GetByNameAndValritraId(System.Type t,string name, int id, Autodesk.Revit.DB.Document doc = null)
        {
            if (doc == null)
                doc = document;
            Autodesk.Revit.DB.Element wallType = null;
            var minValue = -1;

            var suffix = "";

            // For name "Wall" this matches "Wall", "Wall (4)" and "Wall ()", but not "Walls" or
            // "Wall 4"; group 2 holds the digits.
            Regex regex = new Regex("^" + Regex.Escape(name) + @"( \((\d*)\))?$");
            Logger.Info("getting by name and valritra id - " + name + " | " + id);
            Logger.Info(name);
            foreach (var element in new FilteredElementCollector(doc).OfClass(t))
            {
                try
                {
                    var hostType = (Autodesk.Revit.DB.HostObjAttributes)element;
                    var m = regex.Match(hostType.Name);
                    // Any exception while casting or reading this parameter skips the element with
                    // only a warning.
                    var paramID = GetProjectParameter(hostType, "VALRITRA_ID").AsInteger();
                    Logger.Info(hostType.Name + " | " + m.Success + " | " + paramID + "(" + (paramID == id) + ")");
                    if (m.Success)
                    {
                        if(paramID == id)
                        {
                            Logger.Info("EXISTING FOUND: " + hostType.Name + " | " + m.Groups[2]);
                            suffix = m.Groups[2].Value;
                            // Only the plain name reaches here with an empty suffix, and that name
                            // equals the requested one, so it is returned without parsing.
                            if(suffix == "")
                            {
                                if (hostType.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                                {
                                    return hostType;
                                }
                            }
                            // Among matches carrying the requested VALRITRA_ID, the lowest suffix
                            // wins: "Wall (5)" and "Wall (3)" give "Wall (3)". An empty suffix, as
                            // in "Wall ()", fails to parse and the element is skipped.
                            var suffixNumber = Int32.Parse(suffix);
                            if(suffixNumber < minValue || minValue == -1)
                            {
                                minValue = suffixNumber; wallType = hostType;
                            }
                        }


                    }
                }
                catch(Exception e)
                {
                    // Parse failures and parameter read errors end up here, so one bad element
                    // does not stop the search.
                    Logger.Warning(e.Message);
                }
            }
            return wallType;
        }
    }
}
