/*
 * Resolves Revit family entries in dynamic plugin data to local .rfa files and inserts them; one
 * check confirms the nested rfa entry exists.
 */
using System;
using System.IO.Pipes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System.IO;

namespace PluginRevit
{
    internal partial class Compositions : UserCommand
    {
        private bool HasRFAFamily(dynamic data)
        {

            // Each level is checked in order, so short-circuiting stops before indexing a missing
            // level.
            return data != null && data["plugin_data"] != null && data["plugin_data"]["revit"] != null && data["plugin_data"]["revit"]["rfa"] != null;


        }

        private bool InsertOneRFA(dynamic rfa, string name)
        {
     
            // An entry without an id yields false and touches no files.
            if (rfa.id != null)
            {
                Logger.Info("FAMILY INSERT");
                var familiesFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VALRITRA BIM Plugin/families");
                
                // The file name is the entry's secret field plus .rfa, under roaming application
                // data.
                string familyPath = Path.Combine(familiesFolder, (string)rfa["secret"] + ".rfa");
                Logger.Info(familyPath);
                try
                {
                    // A failed insert, or any exception here, returns false.
                    return this.InsertFamily(document, name, familyPath, rfa["params"]);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                }

                
            }

            return false;
        }


    }
}
