/*
 * Reads plugin_data.revit.rfa from the JSON data and passes a single object, or each array item
 * with a numbered name, to InsertOneRFA.
 */
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Autodesk.Revit.DB;
using System.Net.Sockets;
using static System.Net.Mime.MediaTypeNames;

namespace PluginRevit
{
    internal partial class Compositions : UserCommand
    {

        private bool InsertRFAFamily(dynamic data)
        {
            int count = 0;
            string name = (string)data["nazev"];
            dynamic elementsData = data["plugin_data"]["revit"]["rfa"];

            if (elementsData.GetType().Name != "JArray")
            {
                return InsertOneRFA(elementsData, name);
            }
            else
            {
                foreach (var element in elementsData)
                {
                    // The pre-increment numbers names from 1, e.g. "Door1", "Door2"; the first
                    // failure stops the loop.
                    if (!InsertOneRFA(element, (name + $"{++count}"))) return false;
                }
            }
            // An empty array leaves count at zero, so this returns false.
            return (count > 0);
        }

    }
}
