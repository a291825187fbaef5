/*
 * Converts between millimetres and feet at 304.8 mm per foot; 1000 mm gives about 3.281 ft.
 */
using System.Security.Cryptography;
using Ck2dMgd;

namespace PluginQuabevan
{
    internal class Utils
    {
        public const double FEET2MM = 0.3048 * 1000;

        public static double ConvertMmToFeet(double mm) => mm / FEET2MM;
        public static double ConvertFeetToMm(double feet) => feet * FEET2MM;
    }
}
