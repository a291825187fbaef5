/*
 * A command that, on construction, creates a Materials helper from the same application and
 * document it passes to its base.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace PluginRevit
{
    partial class Compositions : UserCommand
    {
        /// <summary>
        /// Assigned only in the constructor.
        /// </summary>
        private Materials materialManager;

        public Compositions(UIApplication uiApplication, Document sampleDoc) : base(uiApplication, sampleDoc)
        {
            materialManager = new Materials(uiApplication, sampleDoc);
        }
    }
}
