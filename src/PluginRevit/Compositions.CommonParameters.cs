/*
 * Copies data fetched for one item onto a Revit element or element type. The item's id goes into a
 * project parameter, two helpers fill further parameter groups, and selected JSON fields are then
 * written to built-in parameters. Fields are read from "popis" and from three groups nested under
 * "data_bim", and each write is guarded by a null and empty-string check. For a wall type, the
 * interior or exterior function is also set.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO.Pipes;
using System.Linq.Expressions;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace PluginRevit
{
    partial class Compositions : UserCommand
    {
        /// <summary>
        /// The data argument is indexed as a JSON object. Its "id" field is cast to int, and the id
        /// is written on every call before any optional field is checked.
        /// </summary>
        public void FillCommonParameters(Element el, dynamic data)
        {

            /*
            * Procedura ktora umozliwia wypelnienie parametrow wspolnych, co do wystapienia
            * Procedura musi stworzyc lub uaktualnic wszystkie parametry wspolne wzgledem elementu doczytanego z serwera BIM
            */

            SetProjectParameter<int>(el, "VALRITRA_ID", (int)data.id);
            // Both helpers run before the built-in parameters are written, and they receive the
            // same element and data.
            fillCCIParametersIfPossible(el, data);
            fillEnviromentalImpactIndicatorsParameters(el, data);

            // The description is written only when "popis" is present and not empty, so an
            // existing description is left unchanged when the field is absent.
            if (data["popis"] != null && data["popis"] != "")
            {
                SetBuiltInParameter<string>(el, BuiltInParameter.ALL_MODEL_DESCRIPTION, (string)data["popis"]);
            }
            // The JObject checks stop nested indexing into a value that is a string, number or
            // array. Such a group is skipped as a whole.
            if (data["data_bim"] != null && data["data_bim"] is JObject)
            {
                if (data["data_bim"]["CommonVALRITRA"] != null && data["data_bim"]["CommonVALRITRA"] is JObject)
                {
                    if (data["data_bim"]["CommonVALRITRA"]["ShortDescription"] != null && data["data_bim"]["CommonVALRITRA"]["ShortDescription"] != "")
                    {
                        // The short description goes into the type comments, and the datasheet
                        // goes into the URL parameter.
                        SetBuiltInParameter<string>(el, BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, (string)data["data_bim"]["CommonVALRITRA"]["ShortDescription"]);
                    }
                    if (data["data_bim"]["CommonVALRITRA"]["Datasheet"] != null && data["data_bim"]["CommonVALRITRA"]["Datasheet"] != "")
                    {
                        SetBuiltInParameter<string>(el, BuiltInParameter.ALL_MODEL_URL, (string)data["data_bim"]["CommonVALRITRA"]["Datasheet"]);
                    }
                }
                if (data["data_bim"]["Pset_ManufacturerTypeInformation"] != null && data["data_bim"]["Pset_ManufacturerTypeInformation"] is JObject)
                {
                    if (data["data_bim"]["Pset_ManufacturerTypeInformation"]["Manufacturer"] != null && data["data_bim"]["Pset_ManufacturerTypeInformation"]["Manufacturer"] != "")
                    {
                        SetBuiltInParameter<string>(el, BuiltInParameter.ALL_MODEL_MANUFACTURER, (string)data["data_bim"]["Pset_ManufacturerTypeInformation"]["Manufacturer"]);
                    }
                    if (data["data_bim"]["Pset_ManufacturerTypeInformation"]["ModelReference"] != null && data["data_bim"]["Pset_ManufacturerTypeInformation"]["ModelReference"] != "")
                    {
                        SetBuiltInParameter<string>(el, BuiltInParameter.ALL_MODEL_MODEL, (string)data["data_bim"]["Pset_ManufacturerTypeInformation"]["ModelReference"]);
                    }
                }
                if (data["data_bim"]["Common"] != null && data["data_bim"]["Common"] is JObject)
                {
                    if (data["data_bim"]["Common"]["FireRating"] != null && data["data_bim"]["Common"]["FireRating"] != "")
                    {
                        SetBuiltInParameter<string>(el, BuiltInParameter.FIRE_RATING, (string)data["data_bim"]["Common"]["FireRating"]);
                    }

                    // Only a WallType takes the IsExternal flag; for any other element the flag is
                    // ignored.
                    if(el is WallType)
                    {
                        WallType wt = el as WallType;
                        if(data["data_bim"]["Common"]["IsExternal"] != null)
                        {
                            // Zero maps to Interior. Any other number, such as 1 or 2, maps to
                            // Exterior.
                            if((int)data["data_bim"]["Common"]["IsExternal"] == 0)
                            {
                                wt.Function = WallFunction.Interior;
                            }
                            else
                            {
                                wt.Function = WallFunction.Exterior;
                            }
                        }
                    }
                }
            }
        }
    }
}
