/*
 * Builds and looks up Revit wall and floor types whose layered (compound) structure is filled from
 * lists of materials, thicknesses and layer functions. A new type is made by copying the first
 * copyable layered type of the requested class from the sample document into the target document
 * and giving it a free name from GetUniqueName. The FillCS methods then turn each material into a
 * layer, using the material manager with a "getexisting" action to get its id. They set wrapping
 * and shell layers, log any validation errors and write the structure back to the type.
 * GetByNameAndValritraId finds an earlier import by name and VALRITRA_ID, so a caller can reuse
 * that type instead of creating another.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PluginRevit
{
    partial class Compositions : UserCommand
    {

        #region import/export

        /// <summary>
        /// Fills the floor type's compound structure in place and returns the same element.
        /// thicknesses and materialFunctions are read at each material's position, so both need at
        /// least as many entries as materials; a shorter list throws ArgumentOutOfRangeException
        /// partway through the loop.
        /// </summary>
        FloorType FillCSforFloorType(FloorType element, List<object> materials, List<double> thicknesses, List<MaterialFunctionAssignment> materialFunctions, int layersAboveWrap, int layersBelowWrap, int structuralLayerIndex, int variableLayerIndex) {
            Logger.Info("New floorType created named " + element.Name);

            CompoundStructure cs = element.GetCompoundStructure();
            List<CompoundStructureLayer> compoundLayers = new List<CompoundStructureLayer>();

            int counter = 0;
            // counter++ reads the thickness at the current position, and counter - 1 then picks
            // the function at that same position. Thicknesses arrive in millimetres and are
            // converted to feet.
            foreach(dynamic item in materials) {
                JObject options = new JObject();
                options["action"] = "getexisting";
                int materialId = materialManager.Insert(item, options).id;
                CompoundStructureLayer layer = new CompoundStructureLayer(Utils.ConvertMmToFeet(thicknesses[counter++]), materialFunctions[counter - 1], new ElementId(materialId));
                compoundLayers.Add(layer);
            }

            cs.SetLayers(compoundLayers);
            // A negative index leaves the structure's current structural and variable layer
            // settings as they are.
            if (structuralLayerIndex >= 0) cs.StructuralMaterialIndex = structuralLayerIndex;
            if(variableLayerIndex >= 0) cs.VariableLayerIndex = variableLayerIndex;
            
            Logger.Info("Layers Above Wrap " + layersAboveWrap.ToString());
            Logger.Info("Layers Below Wrap " + layersBelowWrap.ToString());
            
            // Exterior shell layers count from the top of the floor and interior ones from the
            // bottom. The first layer is then marked as taking part in wrapping.
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layersAboveWrap);
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, layersBelowWrap);
            cs.SetParticipatesInWrapping(0, true);

            IDictionary<int, CompoundStructureError> iLayerWithErrors = null;
            IDictionary<int, int> twoLayerErrors = null;
            // Validation only produces log output. The structure is applied below even when layers
            // report errors, and the two-layer errors are not logged.
            cs.IsValid(document, out iLayerWithErrors, out twoLayerErrors);

            foreach (KeyValuePair<int, CompoundStructureError> item in iLayerWithErrors) {
                Logger.Error(String.Format("Layer {0} error {1}", item.Key, Enum.GetName(typeof(CompoundStructureError), item.Value)));
            }
            Logger.Error(JsonConvert.SerializeObject(iLayerWithErrors));

            // Edits to cs change nothing in the model until they are written back here.
            element.SetCompoundStructure(cs);
            return element;
        }

        /// <summary>
        /// Does the same as FillCSforFloorType but for wall types. It adds end cap and opening
        /// wrapping conditions and has no variable layer, and it shares the same list-length
        /// precondition.
        /// </summary>
        public WallType FillCSforWallType(WallType element, List<object> materials, List<double> thicknesses, List<MaterialFunctionAssignment> materialFunctions, EndCapCondition endCap, OpeningWrappingCondition openingWrapping, int layersAboveWrap, int layersBelowWrap, int structuralLayerIndex) {
            Logger.Info("New wallType created named " + element.Name);

            CompoundStructure cs = element.GetCompoundStructure();

            List<CompoundStructureLayer> compoundLayers = new List<CompoundStructureLayer>();

            int counter = 0;
            foreach (dynamic item in materials) {
                JObject options = new JObject();
                options["action"] = "getexisting";
                int materialId = materialManager.Insert(item, options).id;
                CompoundStructureLayer layer = new CompoundStructureLayer(Utils.ConvertMmToFeet(thicknesses[counter++]), materialFunctions[counter - 1], new ElementId(materialId));
                compoundLayers.Add(layer);
            }

            cs.SetLayers(compoundLayers);
            if (structuralLayerIndex >= 0) cs.StructuralMaterialIndex = structuralLayerIndex;
            cs.EndCap = endCap;
            cs.OpeningWrapping = openingWrapping;

            Logger.Info("Layers Above Wrap " + layersAboveWrap.ToString());
            Logger.Info("Layers Below Wrap " + layersBelowWrap.ToString());
            
            cs.SetNumberOfShellLayers(ShellLayerType.Exterior, layersAboveWrap);
            cs.SetNumberOfShellLayers(ShellLayerType.Interior, layersBelowWrap);
            cs.SetParticipatesInWrapping(0, true);

            IDictionary<int, CompoundStructureError> iLayerWithErrors = null;
            IDictionary<int, int> twoLayerErrors = null;
            cs.IsValid(document, out iLayerWithErrors, out twoLayerErrors);

            foreach (KeyValuePair<int, CompoundStructureError> item in iLayerWithErrors) {
                Logger.Error(String.Format("Layer {0} error {1}", item.Key, Enum.GetName(typeof(CompoundStructureError), item.Value)));
            }

            element.SetCompoundStructure(cs);
            return element;
        }

        /// <summary>
        /// Picks the first type of class t in sampleDoc that can be copied and has a compound
        /// structure, copies it into doc, and renames it to a name unused there. It returns null on
        /// every failure path after logging the reason. Copying and renaming change doc, so the
        /// caller needs an open transaction on it.
        /// </summary>
        Element CreateUniqueNamed(Type t, string name, Document doc = null) {
            if (doc == null) doc = document;
            List<String> wallTypes = new List<String>();
            
            Element original = null;
            foreach (HostObjAttributes wt in new FilteredElementCollector(sampleDoc).OfClass(t)) //all compoundStructures in default templates
            {
                if (wt.CanBeCopied && wt.GetCompoundStructure() != null) {
                    original = wt;
                    wallTypes.Add(wt.Name);
                    break;
                }
            }

            String.Join("\n ", wallTypes);
            if (original == null) {
                Logger.Error("No copyable wall with compound structure.");
                return null;
            }

            // The name is chosen before the copy, so the copy itself never counts as a name clash.
            String uniqueName = GetUniqueName(t, name, doc);
            Element newWall = null;

            List<ElementId> toCopy = new List<ElementId>();
            toCopy.Add(original.Id);
            ICollection<ElementId> copied = null;
            try {
                copied = ElementTransformUtils.CopyElements(sampleDoc, toCopy, doc, null, null);
            } catch(Exception e) {
                Logger.Error("CopyElements " + e.Message);
                return null;
            }
            
            // Exactly one new id is expected, because exactly one element was sent to be copied.
            if (copied == null || copied.Count != 1) {
                Logger.Error("copied && copied.Count == " + (copied == null ? -1 : copied.Count));
                return null;
            }

            ElementId id = copied.First();
            if (id.IntegerValue > 0) {
                newWall = doc.GetElement(id);
                if (newWall == null) {
                    Logger.Error("New element cannot be copied:" + id.IntegerValue.ToString());
                    return null;
                }
                newWall.Name = uniqueName;
            } else {
                Logger.Error("New element cannot be copied.");
                return null;
            }

            return newWall;
        }

        /// <summary>
        /// Logs each wall type name in collector order, then logs all of them again, sorted, in one
        /// block. It always reports success.
        /// </summary>
        public Result DumpWallTypes(ref String message, ElementSet elements) {
            FilteredElementCollector col = new FilteredElementCollector(document).OfClass(typeof(WallType));
            List<String> names = new List<String>();
            foreach (WallType wallType in col) {
                String n = wallType.Name;
                names.Add(n);
                Logger.Info(n);
            }
            List<String> res = names.ConvertAll(r => r.ToString());
            res.Sort();
            Logger.Info("WallTypes:\r\n" + String.Join("\r\n", res));

            return Result.Succeeded;
        }

        /// <summary>
        /// The selection is checked before the transaction starts, so cancelling for an empty
        /// selection leaves no transaction open. An exception puts its text into message, and the
        /// transaction is rolled back.
        /// </summary>
        public Result Test(ref String message, ElementSet elements) {
            Transaction trans = new Transaction(uiDocument.Document, "Create CompoundStructure for Wall");
            try {
                ElementSet theElements = new ElementSet();
                foreach (ElementId id in uiDocument.Selection.GetElementIds()) {
                    theElements.Insert(uiDocument.Document.GetElement(id));
                }

                if (theElements.IsEmpty) {
                    TaskDialog.Show("Error", "Please select one wall at least.");
                    return Result.Cancelled;
                }

                trans.Start();
                if (theElements.IsEmpty) {
                    return Result.Failed;
                }

                foreach (Element e in theElements) {
                    if (e is Wall) {
                        break;
                    }
                }
                trans.Commit();
                return Result.Succeeded;
            } catch (Exception e) {
                message = e.Message;
                trans.RollBack();
                return Result.Failed;
            }
        }

        /// <summary>
        /// Matches material names ignoring case and returns the first match, or null when there is
        /// none.
        /// </summary>
        Material GetMaterial(String name) {
            FilteredElementCollector materialCollector = new FilteredElementCollector(uiDocument.Document);
            materialCollector.WherePasses(new ElementCategoryFilter(BuiltInCategory.OST_Materials));
            var matches = materialCollector.Where(element => element.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (matches.Count() == 0) {
                return null;
            }
            return matches.First() as Material;
        }

        /// <summary>
        /// Appends " (2)", " (3)" and so on until the name is unused among types of class t in doc;
        /// comparison is case-sensitive. For example, if "Wall" and "Wall (2)" exist, i = 2 finds
        /// "Wall (2)" taken, and i = 3 returns "Wall (3)".
        /// </summary>
        public String GetUniqueName(Type t, String name, Document doc) {
            if (doc == null) doc = document;
            List<String> wallTypes = new List<String>();
            foreach (HostObjAttributes wt in new FilteredElementCollector(doc).OfClass(t)) {
                wallTypes.Add(wt.Name);
            }
            String finalName = name;
            // The predicate reads finalName as it stands on each pass, so each test uses the
            // latest candidate.
            for (int i = 2; wallTypes.FindIndex(x => x == finalName) != -1; i++) {
                finalName = name + $" ({i})";
            }
            return finalName;
        }


        /// <summary>
        /// Finds a type whose name is the given name or the name plus a " (n)" suffix and whose
        /// VALRITRA_ID parameter equals id. An exact-name match returns at once; otherwise the
        /// match with the lowest numeric suffix is returned, or null if none matches.
        /// </summary>
        public Element GetByNameAndValritraId(Type t, String name, int id, Document doc = null) {
            if (doc == null) doc = document;
            Element returned = null;
            // -1 means no suffixed match has been found yet.
            int best = -1; //суффикс

            int suffix;
            String matchTail = "";
            // Group 2 holds the digits of an optional " (n)" tail. Because the pattern uses \d*, a
            // name ending in " ()" also matches, with an empty group.
            Regex regex = new Regex(@"^" + Regex.Escape(name) + @"( \((\d*)\))?$");
            Logger.Info("getting by name and valritra id - " + name + " | " + id.ToString());
            Logger.Info(name);
            // Any exception while checking one type, such as a failed parameter read or parse, is
            // logged as a warning, and the search moves on to the next type.
            foreach (HostObjAttributes wt in new FilteredElementCollector(doc).OfClass(t))
                try {
                    Match match = regex.Match(wt.Name);
                    if (match.Success && GetProjectParameter(wt, "VALRITRA_ID").AsInteger() == id) {

                        Logger.Info("EXISTING FOUND: " + wt.Name + " | " + match.Groups[2].Value);
                        matchTail = match.Groups[2].Value;
                        // An empty tail usually means the exact name, which wins at once. For a "
                        // ()" name, int.Parse("") below throws, and the catch skips that type.
                        if (matchTail == "") {
                            suffix = 0;
                            if (wt.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                                return wt;
                            }
                        }
                        suffix = int.Parse(matchTail);

                        // Keeps the lowest suffix seen. On equal suffixes the first one found
                        // stays. For example, with "Wall (3)" and "Wall (2)" both carrying the id,
                        // "Wall (2)" is returned.
                        if (suffix < best || best == -1) {
                            best = suffix;
                            returned = wt;
                        }
                    }
                } catch (Exception ex) {
                    Logger.Warning(ex.Message);
                }


            return returned;
        }
        #endregion
    }
}
