/*
 * Reads composition settings from a dynamic, JSON-shaped object: the BIM type, the layer counts
 * above and below the wrap, and the structural layer order. Each helper writes its value through a
 * ref parameter and returns false when a lookup or conversion throws.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;

namespace PluginRevit
{
    partial class Compositions : UserCommand
    {
        private static bool ExtractType(dynamic data, ref string type)
        {
            try
            {
                type = (string)data.data_bim.type;
            }
            catch
            {
                // Only this helper logs; the other two fail silently.
                Logger.Error("composition Extract type");
                return false;
            }
            return true;
        }

        private static bool ExtractCoreBoundary(dynamic data, ref Tuple<int, int> result)
        {
            int layers_above_wrap = 0;
            int layers_below_wrap = 0;
            try
            {
                // A text value such as "3" parses to 3. Otherwise the same member is cast to int,
                // and a throw there lands in the catch.
                if (!Int32.TryParse((string)data.plugin_data.revit.layers_above_wrap, out layers_above_wrap))
                    layers_above_wrap = (int)data.plugin_data.revit.layers_above_wrap;
                if (!Int32.TryParse((string)data.plugin_data.revit.layers_below_wrap, out layers_below_wrap))
                    layers_below_wrap = (int)data.plugin_data.revit.layers_below_wrap;
            }
            catch
            {
                // The result stays untouched, so the caller keeps its earlier tuple.
                return false;
            }
            result = new Tuple<int, int>(layers_above_wrap, layers_below_wrap);
            return true;
        }

        private static bool ExtractStructuralLayerIndex(dynamic data, ref int index)
        {
            index = 0;//fallback
            try
            {
                if (!Int32.TryParse((string)data.plugin_data.revit.structural_layer_order, out index))
                    index = (int)data.plugin_data.revit.structural_layer_order;
            }
            catch
            {
                // The index is 0 here, either from the fallback or from the failed TryParse.
                return false;
            }
            return true;
        }
    }
}
