/*
 * Converts between millimetres and feet, using 304.8 mm per foot (12 inches of 25.4 mm).
 */
namespace PluginRevit
{
    class Utils
    {
        public const double FEET2MM = 12 * 25.4;

        public static double ConvertMmToFeet(double mm)
        {
            return mm / FEET2MM;
        }

        public static double ConvertFeetToMm(double feet)
        {
            return feet * FEET2MM;
        }

    }
}
