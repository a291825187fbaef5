/*
 * Looks up, names and creates Revit materials and their property-set and appearance-asset
 * elements, each method falling back to the class's document field when no document is passed. The
 * naming helpers share one scheme: try the base name, then the name with a numbered suffix up to
 * maxTries, comparing names case-insensitively against the relevant category. GetByName is the
 * lookup behind GetUniqueName, RenameMaterialToUniqueName and CreateUniqueNamed, while the asset
 * helpers query their own categories. GetAll fills allList once, guarded by the allLoaded flag.
 */
using System;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Visual;
using System.Linq;
using Autodesk.Revit.Attributes;

namespace PluginRevit
{
    partial class Materials : UserCommand
    {

        /// <summary>
        /// Copies the material's colour into the asset's generic_diffuse property inside an edit
        /// scope on the document field; a null asset element does nothing.
        /// </summary>
        public void SetAppearanceAssetValues(AppearanceAssetElement aae, Material material) {
            if (aae != null) {
                using (AppearanceAssetEditScope editScope = new AppearanceAssetEditScope(document)) {
                    AssetPropertyDoubleArray4d d = editScope.Start(aae.Id).FindByName("generic_diffuse") as AssetPropertyDoubleArray4d;
                    // The colour is written only when the asset has a diffuse colour that accepts
                    // it; otherwise the scope commits with no change.
                    if (d != null && d.IsValidValue(material.Color)) d.SetValueAsColor(material.Color);
                    editScope.Commit(true);
                }
            }
        }


        /// <summary>
        /// Collects every Material in the document into allList keyed by integer id, but only on
        /// the first call: once allLoaded is set, later calls return at once even when given a
        /// different document.
        /// </summary>
        public void GetAll(Document doc = null) {
            if (doc == null) doc = document;
            if (!allLoaded) {
                FilteredElementIterator iterator = new FilteredElementCollector(doc).OfClass(typeof(Material)).GetElementIterator();
                iterator.Reset();
                while (iterator.MoveNext()) {
                    Material e = iterator.Current as Material;
                    if (e == null) continue;
                    this.allList.Add(e.Id.IntegerValue, e);
                }
                allLoaded = true;
            }
        }

        /// <summary>
        /// Returns the first material whose name matches ignoring case, or null when none does.
        /// </summary>
        public Autodesk.Revit.DB.Material GetByName(String name, Document doc = null) {
            if (doc == null) doc = document;
            var matches = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Materials).Where(element => element.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (matches.Count() == 0) return null;
            return matches.First() as Material;
        }
        /// <summary>
        /// Tries name, then "name (1)" up to "name (maxTries)", so maxTries + 1 candidates; with
        /// "Brick" and "Brick (1)" taken it returns "Brick (2)", and null when every candidate is
        /// taken.
        /// </summary>
        public String GetUniqueName(string name, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;
            for (int i = 0; i <= maxTries; i++)
            {
                string tmpName;
                if (i > 0) tmpName = name + " (" + i + ")";
                else tmpName = name;
                if (GetByName(tmpName, doc) == null) return tmpName;
            }
            return null;
        }
        /// <summary>
        /// Walks the same name sequence as GetUniqueName and returns the first of those materials
        /// whose VALRITRA_ID parameter equals id.
        /// </summary>
        public Autodesk.Revit.DB.Material GetByNameAndValritraId(string name, int id, Document doc = null, int maxTries = 50) {
            if (doc == null) doc = document;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_Materials);
            for (int i = 0; i <= maxTries; i++) {
                string tmpName;
                if (i == 0) tmpName = name;
                else tmpName = name + " (" + i + ")";
                var matches = collector.Where(element => element.Name.Equals(tmpName, StringComparison.OrdinalIgnoreCase));
                // A missing name ends the search, so with "Wood" and "Wood (2)" present but no
                // "Wood (1)", "Wood (2)" is never checked.
                if (matches.Count() == 0) return null;
                Autodesk.Revit.DB.Material material = matches.First() as Material;
                try {
                    // A material without an integer VALRITRA_ID is skipped rather than failing,
                    // and the search moves to the next numbered name.
                    if (material.ParametersMap["VALRITRA_ID"].AsInteger() == id) return material;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Without ignoreThisMat the material's own current name counts as taken, so a material
        /// named "Steel" becomes "Steel (1)" at best; with it, the material can keep its own name.
        /// If no candidate is free, the name stays unchanged.
        /// </summary>
        public void RenameMaterialToUniqueName(Material mat, bool ignoreThisMat = false, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;
            for (int i = 0; i <= maxTries; i++)
            {
                string tmpName;
                if (i == 0) tmpName = mat.Name;
                else tmpName = mat.Name + " (" + i + ")";
                var material = GetByName(tmpName, doc);
                if (material == null || (ignoreThisMat && material.Id == mat.Id))
                {
                    mat.Name = tmpName;
                    return;
                }
            }
            return;
        }

        /// <summary>
        /// Creates the material under the first free name from GetUniqueName, or returns null
        /// without creating anything when none is free.
        /// </summary>
        public Material CreateUniqueNamed(String name, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;
            name = GetUniqueName(name, doc, maxTries);
            if (name != null)
            {
                var materialId = Material.Create(doc, name);
                return doc.GetElement(materialId) as Material;
            }
            return null;
        }

        /// <summary>
        /// Suffixes here have no space, as in "Insulation(1)". When every candidate is taken the
        /// loop ends with tmpName at the last one and creation is still attempted; any exception
        /// from building the asset or element yields null.
        /// </summary>
        public PropertySetElement CreateUniqueNameThermalPropertySetElement(String name, ThermalMaterialType type, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;
            String tmpName = name;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_PropertySet);
            for (int i = 0; i <= maxTries; i++)
            {
                if (i > 0) tmpName = name + "(" + i + ")";
                if (collector.Where(element => element.Name.Equals(tmpName, StringComparison.OrdinalIgnoreCase)).Count() == 0) break;
                
            }
            try
            {
                ThermalAsset thermalAsset = new ThermalAsset(tmpName, type);
                return PropertySetElement.Create(doc, thermalAsset);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Same naming and failure handling as the thermal variant, but builds a structural asset
        /// of the given class.
        /// </summary>
        public PropertySetElement CreateUniqueNameStructuralPropertySetElement(String name, StructuralAssetClass type, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;

            String tmpName = name;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_PropertySet);
            for (int i = 0; i <= maxTries; i++)
            {
                if (i > 0) tmpName = name + "(" + i + ")";
                if (collector.Where(element => element.Name.Equals(tmpName, StringComparison.OrdinalIgnoreCase)).Count() == 0) break;
            }
            try
            {
                StructuralAsset structuralAsset = new StructuralAsset(tmpName, type);
                return PropertySetElement.Create(doc, structuralAsset);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Uses the no-space suffix form, as in "Glass(2)", checked against appearance assets;
        /// returns null when all maxTries + 1 candidates are taken.
        /// </summary>
        public String GetUniqueAppearanceAssetName(string name, Document doc = null, int maxTries = 50)
        {
            if (doc == null) doc = document;

            String tmpName = name;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfCategory(BuiltInCategory.OST_AppearanceAssets);
            for (int i = 0; i <= maxTries; i++)
            {
                if (i > 0) tmpName = name + "(" + i + ")";
                if (collector.Where(element => element.Name.Equals(tmpName, StringComparison.OrdinalIgnoreCase)).Count() == 0) return tmpName;

            }
            return null;
        }

        /// <summary>
        /// Only the exact, case-sensitive string "model" selects model patterns; any other type
        /// value, including null, looks the name up among drafting patterns.
        /// </summary>
        private FillPatternElement GetPattern(string name, string type, Document doc = null)
        {
            if (doc == null) doc = document;
            return (type == "model") ? FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Model, name) : FillPatternElement.GetFillPatternElementByName(doc, FillPatternTarget.Drafting, name);
        }

     
    }
}
