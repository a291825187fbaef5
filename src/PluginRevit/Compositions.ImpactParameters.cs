/*
 * Copies values from a dynamic data object onto a Revit element's project parameters. One method
 * looks for three CCI code requirements nested under other_data.dss and writes each match as text.
 * The other loads environmental indicators into an IFCParameters object and writes every non-null
 * property under its own name, as text or as a number. Both methods swallow any exception.
 */
using System;
using System.Collections.Generic;

namespace PluginRevit
{
    partial class Compositions : UserCommand
    {
        private void fillCCIParametersIfPossible(Autodesk.Revit.DB.Element el, dynamic data)
        {
            // Only requirements whose name matches one of these strings exactly are written; all
            // others are ignored.
            var ccifields = new List<string>() { "CCI 3 Funkční systémy - kód", "CCI 4 Technické systémy - kód", "CCI 5 Komponenty - kód" };

            if (data.other_data != null && data.other_data.dss != null)
            {
                try
                {
                    // Walks dss, then sets, then requirements, skipping dss entries that are not
                    // JObjects; an exception stops the walk, but parameters already set keep their
                    // values.
                    foreach (var ds in data.other_data.dss)
                        if (ds.GetType().Name == "JObject" && ds.sets != null)
                            foreach (var set in ds.sets)
                                if (set.requirements != null)
                                    foreach (dynamic requirement in set.requirements)
                                        if (requirement.name != null && requirement.value != null)
                                            if (ccifields.Contains((string)requirement.name))
                                                this.SetProjectParameter<String>(el, (string)requirement.name, (string)requirement.value);
                }
                catch (Exception)
                {
                }
            }
        }

        private void fillEnviromentalImpactIndicatorsParameters(Autodesk.Revit.DB.Element el, dynamic data)
        {
            // Without envi data, no indicator parameter is touched.
            if (data.envi != null)
            {
                // Any failure ends the whole fill, leaving later indicators unwritten.
                try
                {
                    var indicators = new PluginRevit.src.IFCParameters();
                    indicators.LoadFromData(data);
                    // Each indicator goes to the project parameter named as its property.
                    foreach (var property in indicators.GetType().GetProperties())
                    {
                        object value = property.GetValue(indicators);
                        // A null property is skipped, so the element keeps whatever value that
                        // parameter already had.
                        if (value is string text)
                            this.SetProjectParameter<String>(el, property.Name, text);
                        else if (value != null)
                            this.SetProjectParameter<double>(el, property.Name, (double)value);
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
