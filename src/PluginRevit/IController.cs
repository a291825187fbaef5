using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using PluginRevit.Properties;

using Newtonsoft.Json.Linq;


namespace PluginRevit {
    interface IController {
        ActionResponse Insert(dynamic data, object options = null);

        ActionResponse Apply(dynamic data, object options = null);

        ActionResponse Replace(dynamic data, object options = null);
    }
}
