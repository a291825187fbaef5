/*
 * Declares a contract of three operations, each taking dynamic data plus optional options and
 * returning a UserCommandResult.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PluginRevit.Properties;

using Newtonsoft.Json.Linq;


namespace PluginRevit {
    interface IUserCommand {
        UserCommandResult Insert(dynamic data, object options = null);

        UserCommandResult Apply(dynamic data, object options = null);

        UserCommandResult Replace(dynamic data, object options = null);
    }
}
