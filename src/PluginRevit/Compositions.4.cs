using System;
using System.Collections.Generic;

namespace PluginRevit
{
    partial class Compositions : UserCommand
    {
        private void fillCCIParametersIfPossible(Autodesk.Revit.DB.Element el, dynamic data)
        {
            // Requirement names must match these entries exactly, case included.
            var ccifields = new List<string>() { "CCI 3 Funkční systémy - kód", "CCI 4 Technické systémy - kód", "CCI 5 Komponenty - kód" };

            if (data.other_data != null && data.other_data.dss != null)
            {
                // Any failure ends the whole scan, leaving later requirements unwritten.
                try
                {
                    // Only JObject entries are searched, so plain values in dss are passed over
                    // rather than probed for sets.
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
    }
}
