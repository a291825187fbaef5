/*
 * Reads settings from a dynamic composition payload: the BIM type name, the layer counts above and
 * below the wrap, and the structural layer order. Each helper writes its value through a ref
 * parameter and reports success as a bool.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Creation;
using View = Autodesk.Revit.DB.View;
using Document = Autodesk.Revit.DB.Document;
using Application = Autodesk.Revit.ApplicationServices.Application;
using System.Windows.Forms;

namespace PluginRevit
{
    partial class Compositions : Controller, IController
    {
        /// <summary>
        /// Any binding or cast failure while reading the type lands in the catch, which logs and
        /// returns false.
        /// </summary>
        private static bool ExtractType(dynamic data, ref string type)
        {
            try
            {
                type = (string)data.data_bim.type;
            }
            catch
            {
                Logger.Error("composition Extract type");
                return false;
            }

            return true;
        }

        private static bool ExtractCoreBoundary(dynamic data, ref Tuple<int, int> result)
        {
            int layersAboveWrap = 0;
            int layersBelowWrap = 0;

            try
            {
                // A string such as "3" parses to 3. A failed member lookup or cast throws and is
                // caught.
                if(!int.TryParse((string)data.revit.plugin_data.layers_above_wrap, out layersAboveWrap))
                {
                    layersAboveWrap = (int)data.revit.plugin_data.layers_above_wrap;
                }
                if (!int.TryParse((string)data.revit.plugin_data.layers_below_wrap, out layersBelowWrap))
                {
                    layersBelowWrap = (int)data.revit.plugin_data.layers_below_wrap;
                }
            }
            catch
            {
                return false;
            }

            // The tuple is built only after both counts are read, so a failure leaves the caller's
            // tuple unchanged.
            result = new Tuple<int, int>(layersAboveWrap, layersBelowWrap);

            return true;
        }

        private static bool ExtractStructuralLayerIndex(dynamic data, ref int index)
        {
            // The index is reset up front, so a failure still leaves it at 0.
            index = 0;

            try
            {
                if (!int.TryParse((string)data.revit.plugin_data.structural_layer_order, out index))
                {
                    index = (int)data.revit.plugin_data.structural_layer_order;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
