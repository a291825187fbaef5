/*
 * Helpers on the Materials controller look up, name and create Revit materials and their assets,
 * using the given document or, when none is passed, the controller's document field. Name matches
 * ignore case. The uniqueness helpers try the base name, then the name with a numbered suffix, up
 * to maxTries extra attempts. GetUniqueName, RenameMaterialToUniqueName and CreateUniqueNamed all
 * rely on GetByName for the clash test. GetAll fills the shared allList cache once, guarded by the
 * allLoaded flag.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Newtonsoft.Json;
using System;
using System.Linq;
using Autodesk.Revit.DB.Analysis;


namespace PluginRevit
{
    partial class Materials : Controller, IController
    {
        /// <summary>
        /// Copies the material's Color into the appearance asset's generic_diffuse property inside
        /// an edit scope on aae; a null aae does nothing.
        /// </summary>
        public void SetAppearanceAssetValues(AppearanceAssetElement aae, Material material)
        {
            if (aae != null)
            {
                // The using block disposes the edit scope even when an exception is thrown before
                // Commit is reached.
                using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(document))
                {
                    Asset renderingAsset = editScope.Start(aae.Id);
                    AssetPropertyDoubleArray4d generic_diffuse = renderingAsset.FindByName("generic_diffuse") as AssetPropertyDoubleArray4d;
                    // The colour is written only when the asset has a diffuse colour that accepts
                    // it. Otherwise the asset is committed without being changed.
                    if (generic_diffuse != null && generic_diffuse.IsValidValue(material.Color))
                    {
                        generic_diffuse.SetValueAsColor(material.Color);
                    }
                    editScope.Commit(true);
                }
            }
        }
        /// <summary>
        /// Loads every Material element into allList, keyed by its integer element id. Once
        /// allLoaded is set, later calls return at once, even when they pass a different document.
        /// The flag also keeps a second pass from calling Add with keys that are already present,
        /// which would throw.
        /// </summary>
        public void GetAll(Document doc = null)
        {
            if (doc == null) doc = document;

            if (!allLoaded)
            {
                var collector = new FilteredElementCollector(doc);
                var iterator = collector.OfClass(typeof(Material)).GetElementIterator();

                iterator.Reset();

                while (iterator.MoveNext())
                {
                    Material curMat = iterator.Current as Material;
                    if (curMat == null)
                        continue;
                    allList.Add(curMat.Id.IntegerValue, curMat);
                }
                allLoaded = true;
            }
        }

        /// <summary>
        /// Returns the first element in the materials category whose name matches ignoring case, so
        /// "Concrete" finds "CONCRETE". Returns null when nothing matches or when the first match
        /// is not a Material.
        /// </summary>
        public Material GetByName(string name, Document doc = null)
        {
            if (doc == null) doc = document;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_Materials);
            // The query is lazy, so Count and First each enumerate the collector.
            IEnumerable<Element> curMatS = collector.Where(element => element.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (curMatS.Count() == 0) return null;
            return curMatS.First() as Material;
        }

        /// <summary>
        /// Tries up to maxTries + 1 names. For example, if "Glass" and "Glass (1)" exist, the
        /// result is "Glass (2)". Returns null when every candidate is taken.
        /// </summary>
        public string GetUniqueName(string name, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;
            string tmpName;

            for (int i = 0; i <= maxTries; i++)
            {
                if (i == 0) tmpName = name;
                else tmpName = name + " (" + i + ")";

                Material curMat = GetByName(tmpName, doc);

                if (curMat == null)
                {
                    return tmpName;
                }
            }
            return null;
        }
        /// <summary>
        /// Walks "name", "name (1)" and so on, and returns the first material whose VALRITRA_ID
        /// parameter equals id. The search ends with null at the first suffix that has no material,
        /// so a gap in the numbering stops it early.
        /// </summary>
        public Material GetByNameAndValritraId(string name, int id, Document doc = null, int maxTries = 50)
        {
            string tmpName;

            if (doc == null) doc = document;

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_Materials);

            for (int i = 0; i <= maxTries; i++)
            {
                if (i == 0) tmpName = name;
                else tmpName = name + " (" + i + ")";

                // The lambda captures tmpName, but Count and First run inside this iteration, so
                // they see the current candidate even though the same collector is reused.
                IEnumerable<Element> curMatS = collector.Where(element => element.Name.Equals(tmpName, StringComparison.OrdinalIgnoreCase));
                if (curMatS.Count() == 0) return null;

                Material curMat = curMatS.First() as Material;

                try
                {
                    // A material without the VALRITRA_ID parameter, or with a value that cannot be
                    // read, is caught below and the search moves to the next suffix.
                    int curValritraID = curMat.ParametersMap["VALRITRA_ID"].AsInteger();

                    if (curValritraID == id) return curMat;
                }
                catch
                {

                }
            }

            return null;
        }

        /// <summary>
        /// Every candidate is built from mat.Name, which stays unchanged until a free name is
        /// found. With ignoreThisMat set, a match that is mat itself counts as free, so a material
        /// with no clash keeps its name. If all tries are taken, the name is left as it was.
        /// </summary>
        public void RenameMaterialToUniqueName(Material mat, bool ignoreThisMat=false, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;
            string tmpName;

            for (int i = 0; i <= maxTries; i++)
            {
                if (i == 0) tmpName = mat.Name;
                else tmpName = mat.Name + " (" + i + ")";

                Material curMat = GetByName(tmpName, doc);

                if (curMat == null || (ignoreThisMat && curMat.Id == mat.Id))
                {
                    mat.Name = tmpName;
                    return;
                }
            }
        }
        /// <summary>
        /// Returns null when GetUniqueName finds no free name; otherwise creates the material and
        /// fetches it from the document by its new id.
        /// </summary>
        public Material CreateUniqueNamed(string name, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;


            name = GetUniqueName(name, doc, maxTries);

            if (name != null)
            {
                var newMatId = Autodesk.Revit.DB.Material.Create(doc, name);
                return doc.GetElement(newMatId) as Material;
            }
            return null;
        }
        /// <summary>
        /// Clashes are checked against the structural assets category, and the suffix has no space,
        /// as in "name(1)". If every candidate is taken, the loop ends with the last one,
        /// "name(maxTries)", and creation is still attempted. Any exception during creation makes
        /// the method return null.
        /// </summary>
        public PropertySetElement CreateUniqueNameThermalPropertySetElement(string name, ThermalMaterialType type, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_StructuralAssets);

            string tmpName = name;

            for (int i = 0; i <= maxTries; i++)
            {
                if (i > 0) tmpName = name + "(" + i.ToString() + ")";

                if (collector.Where(element => element.Name.Equals(tmpName, StringComparison.OrdinalIgnoreCase)).Count() == 0)
                {
                    break;
                }
            }

            try
            {
                ThermalAsset thermalAsset = new ThermalAsset(tmpName, type);
                
               return PropertySetElement.Create(doc, thermalAsset);
            }
            catch
            {
            }

            return null;
        }
        /// <summary>
        /// Follows the same steps as the thermal version, but with a StructuralAsset: names get a
        /// suffix without a space, the last candidate is used when all are taken, and any failure
        /// returns null.
        /// </summary>
        public PropertySetElement CreateUniqueNameStructuralPropertySetElement(string name, StructuralAssetClass type, Document doc = null, int maxTries = 50)
        {
            if(doc==null) doc = document;

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_StructuralAssets);

            string tmpName = name;

            for (int i = 0; i <= maxTries; i++)
            {
                if (i > 0) tmpName = name + "(" + i.ToString() + ")";

                if (collector.Where(element => element.Name.Equals(tmpName, StringComparison.OrdinalIgnoreCase)).Count() == 0)
                {
                    break;
                }
            }

            try
            {
                StructuralAsset structuralAsset = new StructuralAsset(tmpName, type);
                return PropertySetElement.Create(doc, structuralAsset);
            }
            catch
            {
            }

            return null;
        }
        /// <summary>
        /// Checks candidates against appearance assets with the "name(1)" suffix form. Unlike the
        /// property set helpers, it returns null when every candidate is taken.
        /// </summary>
        public string GetUniqueAppearanceAssetName(string name, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;

            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_AppearanceAsset);

            string tmpName = name;

            for (int i = 0; i <= maxTries; i++)
            {
                if (i > 0) tmpName = name + "(" + i.ToString() + ")";

                if (collector.Where(element => element.Name.Equals(tmpName, StringComparison.OrdinalIgnoreCase)).Count() == 0)
                {
                    return tmpName;
                }
            }

            return null;
        }
        /// <summary>
        /// Only the exact, case-sensitive string "model" selects the Model target. Any other value,
        /// null included, selects Drafting. The result of the lookup is returned as is.
        /// </summary>
        FillPatternElement GetPattern(string name, string type, Document doc = null)
        {
            if (doc == null) doc = document;
            FillPatternElement fillPatternElem;
            if (type == "model")
            {
                fillPatternElem = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Model, name);
            }
            else
            {
                fillPatternElem = FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Drafting, name);
            }
            return fillPatternElem;
        }
    }
}
