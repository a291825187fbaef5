/*
 * Converts lengths between millimetres and feet, in both directions, with one shared factor.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;


namespace PluginRevit {
    class Utils {
        /// <summary>
        /// Twelve inches of 25.4 mm each give 304.8 mm per foot, so 1000 mm converts to about 3.28
        /// feet.
        /// </summary>
        public const double FEET2MM = 12 * 25.4;

        public static double ConvertMmToFeet(double mm) {
            return mm / FEET2MM;
        }

        //vraci desetinou hodnotu v milimetr
        public static double ConvertFeetToMm(double feet) {
            return feet * FEET2MM;
        }
    }
}
