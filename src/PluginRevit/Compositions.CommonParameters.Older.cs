/*
 * Copies values from a dynamic JSON record onto a Revit element's parameters: the record id
 * always, then type comments, description, URL, manufacturer, model reference and fire rating when
 * present and non-empty. For a wall type it also sets Function from the IsExternal flag. Each
 * nested group is read only when it is a JObject, so a missing or malformed group is skipped
 * silently.
 */
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace PluginRevit
{
    internal partial class Compositions : Controller, IController
    {
        public void FillCommonParameters(Element el, dynamic data)
        {
            // The id is written for every record, before any of the guards below.
            this.SetProjectParameter<int>(el, "VALRITRA_ID", data.id);
            // A null or empty string leaves the existing comment untouched instead of clearing it.
            if (data["popis"] != null && data["popis"] != "")
            {
                this.SetBuiltInParameter(el, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, (string)data["popis"]);
            }
            // Everything below depends on data_bim being a JSON object; any other shape skips all
            // BIM-derived parameters.
            if (data["data_bim"] != null && data["data_bim"] is JObject)
            {
                if (data["data_bim"]["CommonVALRITRA"] != null && data["data_bim"]["CommonVALRITRA"] is JObject)
                {
                    if (data["data_bim"]["CommonVALRITRA"]["ShortDescription"] != null && data["data_bim"]["CommonVALRITRA"]["ShortDescription"] != "")
                    {
                        this.SetBuiltInParameter(el, BuiltInParameter.ALL_MODEL_DESCRIPTION, (string)data["data_bim"]["CommonVALRITRA"]["ShortDescription"]);
                    }
                    if (data["data_bim"]["CommonVALRITRA"]["Datasheet"] != null && data["data_bim"]["CommonVALRITRA"]["Datasheet"] != "")
                    {
                        this.SetBuiltInParameter(el, BuiltInParameter.ALL_MODEL_URL, (string)data["data_bim"]["CommonVALRITRA"]["Datasheet"]);
                    }
                }
                if (data["data_bim"]["Pset_ManufacturerTypeInformation"] != null && data["data_bim"]["Pset_ManufacturerTypeInformation"] is JObject)
                {
                    if (data["data_bim"]["Pset_ManufacturerTypeInformation"]["Manufacturer"] != null && data["data_bim"]["Pset_ManufacturerTypeInformation"]["Manufacturer"] != "")
                    {
                        this.SetBuiltInParameter(el, BuiltInParameter.ALL_MODEL_MANUFACTURER, (string)data["data_bim"]["Pset_ManufacturerTypeInformation"]["Manufacturer"]);
                    }
                    if (data["data_bim"]["Pset_ManufacturerTypeInformation"]["ModelReference"] != null && data["data_bim"]["Pset_ManufacturerTypeInformation"]["ModelReference"] != "")
                    {
                        // The parameter is addressed by a raw integer cast to BuiltInParameter
                        // rather than by a named member.
                        this.SetBuiltInParameter(el, (BuiltInParameter)(-1001405), (string)data["data_bim"]["Pset_ManufacturerTypeInformation"]["ModelReference"]);
                    }
                }
                if (data["data_bim"]["Common"] != null && data["data_bim"]["Common"] is JObject)
                {
                    if (data["data_bim"]["Common"]["FireRating"] != null && data["data_bim"]["Common"]["FireRating"] != "")
                    {
                        this.SetBuiltInParameter(el, BuiltInParameter.FIRE_RATING, (string)data["data_bim"]["Common"]["FireRating"]);
                    }
                    // Wall function is set only when the element is a WallType; other elements
                    // keep just the text parameters.
                    if (el is WallType wallType)
                    {
                        if (data["data_bim"]["Common"]["IsExternal"] != null)
                        {
                            // Only 0 means interior; any other integer, such as 1 or 2, makes the
                            // wall exterior.
                            if ((int)data["data_bim"]["Common"]["IsExternal"] == 0)
                            {
                                wallType.Function = WallFunction.Interior;
                                // The return skips the exterior assignment that follows.
                                return;
                            }
                            wallType.Function = WallFunction.Exterior;
                        }
                    }
                }
            }
        }
    }
}
