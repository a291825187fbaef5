/*
 * Creates or reuses Revit materials from catalogue items held in dynamic data. Insert looks for a
 * material by trimmed name and item id; when none is found it creates one with a unique name, and
 * when one is found the options decide whether to create a new one, clear the existing one or
 * return its id. FillCommonParameters then writes the item's id, description, colour, appearance,
 * patterns and thermal conductivity onto the material, and the material is stored in allList under
 * its element id.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections;
using System;
namespace PluginRevit;

internal partial class Materials : UserCommand
{

    bool allLoaded = false;
    /// <summary>
    /// Keyed by ElementId; gains one entry for each material that Insert fills.
    /// </summary>
    public Hashtable allList = new Hashtable();
    public Materials(UIApplication uiApplication, Autodesk.Revit.DB.Document sampleDoc) : base(uiApplication, sampleDoc) {
    }

    public override UserCommandResult Insert(dynamic data, dynamic? options = null)
    {
        UserCommandResult result = new UserCommandResult(UserCommandResult.ECommandResult.FAIL);
        // The trimmed name is used both for the lookup and for naming any new material.
        string name = ((string)data.nazev).Trim();
        Autodesk.Revit.DB.Material material = null;
        try
        {
            material = GetByNameAndValritraId(name, (int)data["id"], document);
            if (material == null)
            {
                material = CreateUniqueNamed(name);
            }
            else
            {
                // Any other action value keeps the found material unchanged here, so it is
                // refilled below and reported as a success.
                if (options != null && options.action != null)
                {
                    string answer = (string)options.action;
                    Logger.Info(answer);
                    if (answer == "createUniqueName") //vytvorit s unikatnim nazvem
                    {
                        material = CreateUniqueNamed(name);
                    }
                    else if (answer == "overwrite") //vymazat parametry
                    {
                        ClearMaterialParameters(material);
                    }
                    else if (answer == "getexisting") //navazat
                    {
                        // Links to the existing material without refilling it or adding it to
                        // allList.
                        return UserCommandResult.CreateSuccess((int)material.Id.Value);
                    }
                }
                else
                {
                    // Without options the caller only learns that the material exists, and can
                    // call again with an action.
                    return UserCommandResult.CreateExists();
                }

            }


        }
        catch (Exception ex)
        {
            // Errors from lookup or creation become a failed result carrying the exception
            // message.
            Logger.Error(ex.Message);
            return UserCommandResult.CreateFail().AddMessage(ex.Message);

        }

        // CreateUniqueNamed can return null, which ends in a plain failure.
        if (material == null)
        {
            return UserCommandResult.CreateFail();
        }
        else
        {
            try
            {
                // Errors while filling are only logged; the material stays as far as it was filled
                // and success is still returned.
                FillCommonParameters(material, data);
                // A material already in allList makes Add throw, which is caught and logged below.
                allList.Add(material.Id, material);
            }
            catch (Exception ex)
            {
                Logger.Error("FillCommonParameters error");
                Logger.Error(ex.Message);
                Logger.Error(ex.Source.ToString());
                Logger.Error(ex.StackTrace.ToString());
            }


            return UserCommandResult.CreateSuccess((int)material.Id.Value);
        }
    }


    public void ClearMaterialParameters(Autodesk.Revit.DB.Material material)
    {
        // A failure here is only logged, so an overwrite still goes on to refill the material.
        try
        {
            material.ParametersMap.Clear();
        }
        catch (Exception ex)
        {
            Logger.Info("materialclear-failed");
            Logger.Error(ex.Message);
        }
    }

    /// <summary>
    /// Fills a material from a catalogue item: VALRITRA_ID, description, colour and appearance,
    /// surface and cut patterns with their colours and the thermal conductivity. Each part is
    /// written only where the data has it.
    /// </summary>
    public void FillCommonParameters(Autodesk.Revit.DB.Material material, dynamic data)
    {
        SetProjectParameter<int>(material, "VALRITRA_ID", (int)data.id);

        // Empty descriptions are skipped, so an existing description is kept.
        if (data["popis"] != null && data["popis"] != "")
        {
            SetBuiltInParameter<string>(material, BuiltInParameter.ALL_MODEL_DESCRIPTION, (string)data["popis"]);
        }

        dynamic pluginData = data["plugin_data"];
        if (pluginData != null)
        {
            if (pluginData["Color"] != null)
            {
                material.Color = HexToColor((string)pluginData["Color"]);
                // The appearance asset is looked up only when the data has a colour.
                AppearanceAssetElement aae = document.GetElement(material.AppearanceAssetId) as AppearanceAssetElement;
                if (aae == null)
                {
                    // A material without an appearance gets its own copy of the document's first one.
                    var template = new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement)).FirstElement() as AppearanceAssetElement;
                    if (template != null)
                    {
                        aae = template.Duplicate(GetUniqueAppearanceAssetName(material.Name));
                        material.AppearanceAssetId = aae.Id;
                    }
                }
                SetAppearanceAssetValues(aae, material);
            }

            // A null type here lets GetOrCreatePattern take the type from the item's revit_data.
            FillPatternElement surfacePattern = GetOrCreatePattern(pluginData["SurfacePattern"], null);
            if (surfacePattern != null)
            {
                material.SurfaceForegroundPatternId = surfacePattern.Id;
            }
            if (pluginData["SurfacePatternColor"] != null)
            {
                material.SurfaceForegroundPatternColor = HexToColor((string)pluginData["SurfacePatternColor"]);
            }

            FillPatternElement cutPattern = GetOrCreatePattern(pluginData["CutPattern"], "cut");
            if (cutPattern != null)
            {
                material.CutForegroundPatternId = cutPattern.Id;
            }
            if (pluginData["CutPatternColor"] != null)
            {
                material.CutForegroundPatternColor = HexToColor((string)pluginData["CutPatternColor"]);
            }
        }

        if (data["lambdad"] != null)
        {
            // Each call makes a new property set named from the material.
            PropertySetElement thermal = CreateUniqueNameThermalPropertySetElement(material.Name, ThermalMaterialType.Solid);
            if (thermal != null)
            {
                ThermalAsset asset = thermal.GetThermalAsset();
                // Converts the W/(m.K) value to Revit's internal units before storing it.
                asset.ThermalConductivity = ApiBridge.ConvertToInternalUnits((double)data["lambdad"], "W/(m.K)");
                thermal.SetThermalAsset(asset);
                material.SetMaterialAspectByPropertySet(MaterialAspect.Thermal, thermal.Id);
            }
        }
    }

    /// <summary>
    /// A pattern of the same name is reused; a cut pattern is always a drafting one.
    /// </summary>
    private FillPatternElement GetOrCreatePattern(dynamic pattern, string patType)
    {
        // No pattern data or no pattern name means no pattern is assigned.
        if (pattern == null || pattern["nazev"] == null)
        {
            return null;
        }
        // An explicit patType wins: a cut pattern always resolves to "cut", while a surface
        // pattern with revit_data type "model" resolves to "model".
        string type = patType ?? (string)pattern["revit_data"]?["type"];
        // CreatePattern runs only when GetPattern finds nothing, and is passed patType, not the
        // resolved type.
        return GetPattern((string)pattern["nazev"], type) ?? CreatePattern(pattern, document, patType);
    }

    /// <summary>
    /// Takes HTML colours such as "#FF0000".
    /// </summary>
    private static Autodesk.Revit.DB.Color HexToColor(string hex)
    {
        // The alpha channel is dropped: "#FF0000" gives R 255, G 0, B 0.
        System.Drawing.Color color = System.Drawing.ColorTranslator.FromHtml(hex);
        return new Autodesk.Revit.DB.Color(color.R, color.G, color.B);
    }
}
