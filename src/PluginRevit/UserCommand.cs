/*
 * Loads a Revit family file into the active project and fills in the parameters of its first type
 * from loosely typed dynamic data. It also serves as a base for commands whose Insert, Apply and
 * Replace fail unless a subclass overrides them. InsertFamily drives the flow:
 * insertFamilyToProject checks the file, loads it with this object as the load-options callback,
 * and gives it a unique name. setFamilyParameters then matches input items to the first type's
 * parameters, and setParameterOfFamilySymbol writes each value by storage type, looking up
 * materials by name. The constructor captures the application and active document, and the helpers
 * read these fields.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PluginRevit
{
    internal class UserCommand : IUserCommand, IFamilyLoadOptions
    {
        public UIApplication uiApp;
        public UIDocument uiDocument;
        public Autodesk.Revit.ApplicationServices.Application app;
        public Document document;
        public Document sampleDoc;

        /// <summary>
        /// Called during LoadFamily when the family already exists in the project. Returning true
        /// with overwriteParameterValues true lets the reload proceed and overwrite existing
        /// parameter values. A dialog is shown and an error is logged each time.
        /// </summary>
        public bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {

            TaskDialog.Show("asd", "dsa");
            Logger.Error("FAMILY IN USE");
            overwriteParameterValues = true;
            return true;
        }

        /// <summary>
        /// Same reload policy for a nested shared family. FamilySource.Project keeps the version
        /// already in the project rather than the one in the loaded file.
        /// </summary>
        public bool OnSharedFamilyFound(
            Autodesk.Revit.DB.Family sharedFamily,
            bool familyInUse,
            out FamilySource source,
            out bool overwriteParameterValues)
        {
            TaskDialog.Show("asd", "dsa");
            Logger.Error("SHARED FAMILY IN USE");
            overwriteParameterValues = true;
            source = FamilySource.Project;
            return true;
        }

        public double ToMetricUnitWeight = 0.010764;

        /// <summary>
        /// setDocumentVars runs before sampleDoc is stored. If it throws, construction fails and no
        /// instance exists.
        /// </summary>
        public UserCommand(UIApplication uIApplication, Autodesk.Revit.DB.Document sampleDoc)
        {
            this.uiApp = uIApplication;
            this.setDocumentVars();
            this.sampleDoc = sampleDoc;
        }

        // Установка переменных uiDocument, app, doc согласно текущей версии документа
        protected void setDocumentVars()
        {
            // Any failure, such as having no active UI document, is replaced by an
            // InvalidOperationException, so the original exception type and message do not reach
            // the caller.
            try
            {
                this.uiDocument = this.uiApp.ActiveUIDocument;
                this.app = this.uiApp.Application;
                this.document = this.uiApp.ActiveUIDocument.Document;
            }
            catch
            {
                throw new InvalidOperationException("Can't load active document");
            }
        }

        /// <summary>
        /// The base implementations of Insert, Apply and Replace always report FAIL. Subclasses
        /// supply the real behaviour.
        /// </summary>
        public virtual UserCommandResult Insert(object data, object options = null)
        {
            return new UserCommandResult(UserCommandResult.ECommandResult.FAIL);
        }

        public virtual UserCommandResult Apply(object data, object options = null)
        {
            return new UserCommandResult(UserCommandResult.ECommandResult.FAIL);
        }

        public virtual UserCommandResult Replace(object data, object options = null)
        {
            return new UserCommandResult(UserCommandResult.ECommandResult.FAIL);
        }


        /// <summary>
        /// Returns false when el or value is null. Otherwise it casts value to T at runtime and
        /// sets the parameter found by name in the element's ParametersMap. A failed cast, lookup
        /// or Set is logged with the parameter name and value, and the method returns false.
        /// </summary>
        protected bool SetProjectParameter<T>(Element el, string param, dynamic value)
        {
            if (el != null && value != null)
            {
                try
                {
                    value = (T)value;
                    el.ParametersMap[param].Set(value);
                }
                catch (Exception e)
                {
                    Logger.Error("SetProjectParameter " + param + " = " + value + " error: " + e.Message);
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Has no null check, so callers must pass a non-null element.
        /// </summary>
        protected Autodesk.Revit.DB.Parameter GetProjectParameter(Element el, string param)
        {
            return el.ParametersMap[param];
        }

        /// <summary>
        /// Unlike SetProjectParameter, this also rejects an empty string: for example, value ""
        /// returns false without touching the element. It also returns false when the element lacks
        /// the built-in parameter. Exceptions are swallowed without logging.
        /// </summary>
        protected bool SetBuiltInParameter<T>(Element el, BuiltInParameter param, dynamic value)
        {
            if (el != null && value != null && (value as string) != "")
            {
                try
                {
                    value = (T)value;
                    Autodesk.Revit.DB.Parameter p = el.get_Parameter(param);
                    if (p == null)
                        return false;

                    p.Set(value);
                }
                catch
                {
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Tries the plain name first, then suffixes from "(2)" up to "(1000)", which is 1000
        /// attempts in all. Each failed rename throws, and the catch moves to the next suffix. For
        /// example, if "Door" and "Door(2)" are both taken, the family becomes "Door(3)". The
        /// method returns false only after "(1000)" also fails.
        /// </summary>
        private static bool setFamilyUniqueName(Family family, string name)
        {
            string lastNameCopyPostfix = "";
            int i = 1;
            while (i <= 1000)
            {
                try
                {
                    family.Name = name + lastNameCopyPostfix;
                    return true;
                }
                catch
                {
                    lastNameCopyPostfix = "(" + (++i) + ")";
                }
            }
            return false;
        }

        private Family insertFamilyToProject(Document doc, string name, string path)
        {

            try
            {
                Family family = null;

                // Checking the path first gives a clear error instead of a failure inside
                // LoadFamily.
                if (!File.Exists(path))
                {
                    throw new System.ArgumentException("FAMILY PATH NOT EXISTS " + path);
                }



                // Passing this as IFamilyLoadOptions routes the already-loaded cases to
                // OnFamilyFound and OnSharedFamilyFound above.
                bool familyStatus = doc.LoadFamily(path, this, out family);

                Logger.Info("LOAD FAMILY");

                // A false status or a null family is treated as failure, so a family reference is
                // never returned null.
                if (!familyStatus || family == null)
                {
                    throw new System.ArgumentException("Insert family failed.");
                }

                if (!setFamilyUniqueName(family, name))
                {
                    throw new System.ArgumentException("Insert family failed.");
                }
                Logger.Info("OK");

                return family;
            }
            catch (Exception e)
            {
                // The error is logged here and then rethrown, so InsertFamily also sees it and
                // logs it again.
                Logger.Error(e.ToString());
                throw;
            }
        }

        private void setParameterOfFamilySymbolElementId(Document doc, Parameter parameter, dynamic paramData)
        {
            // Reads the value and type through member access rather than the indexer used
            // elsewhere, so paramData must expose value and type members.
            string paramValue = paramData.value;
            string paramSymbolType = paramData.type;
            ElementId value = null;

            // Only the "material" type is supported. Any other type throws, and the caller's catch
            // logs the exception.
            if (paramSymbolType == "material")
            {
                value = this.GetElementIdByName<Material>(doc, paramValue);
            }
            else
            {
                throw new System.ArgumentException("Invalid parameter type " + paramSymbolType);
            }

            // When no material has the given name, the lookup yields null and the parameter keeps
            // its current value.
            if (value != null)
            {
                parameter.Set(value);
            }
        }

        private void setParameterOfFamilySymbol(Document doc, Parameter parameter, dynamic paramData)
        {
            string paramName = parameter.Definition.Name;
            // Every exception is logged and swallowed, so one bad item does not stop
            // setFamilyParameters from processing the remaining parameters.
            try
            {

                dynamic dataValue = paramData["value"];
                dynamic dataUnit = paramData["unit"];

                Logger.Info((string)paramData["label"]);
                // Calculate internal number 

                switch (parameter.StorageType)
                {
                    case StorageType.String:
                        {
                            parameter.Set((string)dataValue);
                            break;
                        }
                    case StorageType.Double:
                        {
                            double value = (double)dataValue;

                            Logger.Info((string)dataUnit);
                            // For these four built-in parameter names, the value is divided by
                            // 1000 and any unit is ignored. For example, 2500 becomes 2.5. Other
                            // doubles go through ApiBridge.ConvertToInternalUnits only when a
                            // non-empty unit is given. Otherwise the number is stored as given.
                            if (paramData["name"]== "SCHEDULE_LEVEL_PARAM" || paramData["name"]== "FAMILY_LEVEL_PARAM"
                                || paramData["name"]== "RBS_START_LEVEL_OFFSET_PARAM" || paramData["name"]
                                == "INSTANCE_ELEVATION_PARAM")
                            {
                                value = value/1000;
                            } else if (dataUnit != null && dataUnit != "")
                            {
                                value = ApiBridge.ConvertToInternalUnits(value, (string)dataUnit);
                            }

                            parameter.Set(value);
                            break;
                        }
                    case StorageType.Integer:
                        {
                            int value = (int)dataValue;
                            Logger.Info((string)dataUnit);
                            if (dataUnit != null && dataUnit != "")
                            {
                                // The converted double is truncated by the int cast, so a result
                                // of 2.9 is stored as 2.
                                value = (int)ApiBridge.ConvertToInternalUnits(value, (string)dataUnit);
                            }

                            parameter.Set(value);
                            break;
                        }
                    case StorageType.None:
                        {
                            Logger.Info("Parameter of StorageType None lacks value.");
                            break;
                        }
                    case StorageType.ElementId:
                        {
                            setParameterOfFamilySymbolElementId(doc, parameter, paramData);
                            break;
                        }
                    default:
                        throw new Exception("Parameter of unknown StorageType.");
                }
            }
            catch (Exception e)
            {
                Logger.Error($"Parameter '{paramName}' exception '{e.ToString()}'");
            }
        }

        /// <summary>
        /// Works on the first family symbol only, because both loops end with break. The first item
        /// of type "familySymbolName" with a non-null value renames that symbol. The family must
        /// have at least one symbol: otherwise familySymbolItem stays null when its parameters are
        /// read.
        /// </summary>
        private bool setFamilyParameters(Document doc, Family family, dynamic parameters)
        {
            FamilySymbol familySymbolItem = null;
            foreach (var familySymbolId in family.GetFamilySymbolIds())
            {
                familySymbolItem = doc.GetElement(familySymbolId) as FamilySymbol;
                foreach (var item in parameters)
                {
                    if(item["value"] != null && (item["type"] == "familySymbolName")) {
                        familySymbolItem.Name = (string)item["value"];
                        break;
                    }
                }
                break;
            }


            foreach (Parameter parameterItem in familySymbolItem.Parameters)
            {
                string paramName = parameterItem.Definition.Name;
                string paramId = parameterItem.Id.ToString();
                // Get input param data
                foreach (var item in parameters)
                {
                    // An item matches a parameter by its id string (type "id", which needs a
                    // non-null value) or by its definition name (type "name" or "material"). All
                    // matching items are applied in order, so when several match, the last one
                    // decides the stored value.
                    if ((item["value"] != null && item["type"] == "id" && paramId == (string)item["label"])
                        || (item["type"] == "name" && paramName == (string)item["label"])
                        || (item["type"] == "material" && paramName == (string)item["label"]))

                    {

                        setParameterOfFamilySymbol(doc, parameterItem, item);
                    }
                }
            }

            // Returns true whenever it completes. Errors from individual parameters are logged
            // inside setParameterOfFamilySymbol and do not change the result.
            return true;
        }

        /// <summary>
        /// Returns true after a successful load, whether or not parameters are supplied. Any
        /// exception from loading, renaming or reaching the first symbol is logged and turned into
        /// false. The family may already be loaded into the document at that point.
        /// </summary>
        protected bool InsertFamily(Document doc, string name, string path, dynamic parameters)
        {
            try
            {
                Family family = this.insertFamilyToProject(doc, name, path);
                if (parameters == null)
                {
                    return true;
                }

                if (this.setFamilyParameters(doc, family, parameters))
                {
                    return true;
                }

                return false;
            }
            catch (OperationCanceledException e)
            {
                Logger.Error(e.ToString());
                return false;
            }
            catch (Exception e)
            {
                Logger.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Logs each material id of the family. The true argument includes paint materials, and ids
        /// that do not resolve to a Material are logged as errors.
        /// </summary>
        private void ListFamilyMaterialsInDoc(Document doc, Family family)
        {
            Logger.Info("Family -> Materials for family " + family.Name);

            foreach (var materialId in family.GetMaterialIds(true))
            {
                Material material = doc.GetElement(materialId) as Material;
                if (material == null)
                {
                    Logger.Error($"Material is null {materialId.Value}");
                }
                else
                {
                    string materialName = material.Name;
                    string materialIdName = material.Id.ToString();
                    Logger.Info(" - name " + materialName + " id " + materialIdName);
                }
            }
        }

        /// <summary>
        /// Logs the materials of every type in the family. An inactive symbol is activated before
        /// its materials are read, which changes the document as a side effect of listing.
        /// </summary>
        private void ListFamilySymbolMaterials(Document doc, Family family)
        {
            foreach (var familySymbolId in family.GetFamilySymbolIds())
            {
                FamilySymbol familySymbol = doc.GetElement(familySymbolId) as FamilySymbol;
                if (familySymbol == null)
                {
                    Logger.Warning("Missing family symbol.");
                }
                else
                {
                    Logger.Info("symbol name: " + familySymbol.Name);

                    if (!familySymbol.IsActive)
                    {
                        familySymbol.Activate();
                    }

                    // Print family materials
                    Logger.Info("familySymbol -> Materials for family " + family.Name);

                    foreach (var materialId in familySymbol.GetMaterialIds(true))
                    {
                        Material material = doc.GetElement(materialId) as Material;
                        if (material != null)
                        {
                            string materialName = material.Name;
                            string materialIdName = material.Id.ToString();
                            Logger.Info(" - name " + materialName + " id " + materialIdName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs the name and id of every Material element in the document.
        /// </summary>
        private void ListDocumentMaterials(Document doc)
        {
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            Logger.Info("List material of document.");

            foreach (Material material in collector.OfClass(typeof(Material)).ToList())
            {

                if (material == null)
                {
                    Logger.Error("Material is null.");
                }
                else
                {
                    string materialName = material.Name;
                    string materialId = material.Id.ToString();
                    Logger.Info(" - name " + materialName + " id " + materialId);
                }
            }
        }

        /// <summary>
        /// Returns the id of the first element of class T whose name equals name, ignoring case
        /// under the current culture, so "wood" matches "Wood". It returns null when nothing
        /// matches. When names collide, the collector's order decides which element is returned.
        /// </summary>
        private ElementId GetElementIdByName<T>(Document doc, string name)
        {

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            foreach (Element element in collector.OfClass(typeof(T)).ToList())
            {
                if (element == null)
                {
                    continue;
                }

                if (string.Equals(element.Name, name, StringComparison.CurrentCultureIgnoreCase))
                {
                    return element.Id;
                }
            }

            return null;
        }
    }
}
