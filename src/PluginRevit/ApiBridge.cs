/*
 * Converts a number given in a named unit to Revit's internal units, picking at run time between
 * two forms of UnitUtils.ConvertToInternalUnits that it finds by reflection. It first looks for an
 * overload taking DisplayUnitType, then for one taking ForgeTypeId, and stores which one exists in
 * a local flag. Short names such as "mm" or "MPa" are mapped to a DisplayUnitType field name or a
 * UnitTypeId property name. That member's value is read by reflection and passed through a dynamic
 * call. If any step fails, the input value is returned unconverted.
 */
using Autodesk.Revit.DB;
using System;
using System.Reflection;
namespace PluginRevit
{
    class ApiBridge
    {
        public static double ConvertToInternalUnits(double value, string unit, string unit2 = null)
        {
            Logger.Warning(unit);
            Logger.Warning(value + "");

            // Only the DisplayUnitType branch reads unit2. The UnitTypeId branch still uses unit,
            // so a caller can give each branch a different name.
            if (unit2 == null) { unit2 = unit; }

            // 0 means neither overload was found, 1 means the DisplayUnitType overload and 2 means
            // the ForgeTypeId overload.
            int RevitVer = 0;
            try
            {
                Type UnitUtilsType = typeof(UnitUtils);

                if (UnitUtilsType != null)
                {
                    // If Type.GetType returns null, the types array holds a null entry, GetMethod
                    // throws ArgumentNullException and the empty catch leaves the flag at 0.
                    MethodInfo method = UnitUtilsType.GetMethod(
                        "ConvertToInternalUnits",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic,
                        null,
                        CallingConventions.Any,
                        new Type[] { typeof(double), Type.GetType("Autodesk.Revit.DB.DisplayUnitType, RevitAPI") },
                        null
                    );

                    if (method != null)
                    {
                        RevitVer = 1;
                    }
                }
            }
            catch { }

            // The second probe runs only when the first one found nothing, so the DisplayUnitType
            // form wins if both are present.
            if (RevitVer == 0)
            {
                try
                {
                    Type UnitUtilsType = typeof(UnitUtils);

                    if (UnitUtilsType != null)
                    {
                        MethodInfo method = UnitUtilsType.GetMethod(
                            "ConvertToInternalUnits",
                            BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic,
                            null,
                            CallingConventions.Any,
                            new Type[] { typeof(double), Type.GetType("Autodesk.Revit.DB.ForgeTypeId, RevitAPI") },
                            null
                        );

                        if (method != null)
                        {
                            RevitVer = 2;
                        }
                    }
                }
                catch { }
            }

            if (RevitVer == 1)
            {
                try
                {
                    // unit is overwritten with unit2 here, so the mapping below works on the
                    // second name.
                    unit = unit2;
                    Type DisplayUnitTypeType = Type.GetType("Autodesk.Revit.DB.DisplayUnitType, RevitAPI");
                    // Names not listed fall through to the last rule, which adds "DUT_" and
                    // upper-cases the name unless it already has the prefix. For example,
                    // "kilograms" becomes "DUT_KILOGRAMS".
                    if (unit == "mm") { unit = "DUT_MILLIMETERS"; }
                    else if (unit == "cm") { unit = "DUT_CENTIMETERS"; }
                    else if (unit == "m") { unit = "DUT_METERS"; }
                    else if (unit == "mm2") { unit = "DUT_SQUARE_MILLIMETERS"; }
                    else if (unit == "cm2") { unit = "DUT_SQUARE_CENTIMETERS"; }
                    else if (unit == "m2") { unit = "DUT_SQUARE_METERS"; }
                    else if (unit == "mm3") { unit = "DUT_CUBIC_MILLIMETERS"; }
                    else if (unit == "cm3") { unit = "DUT_CUBIC_CENTIMETERS"; }
                    else if (unit == "m3") { unit = "DUT_CUBIC_METERS"; }
                    else if (unit == "feet") { unit = "DUT_DECIMAL_FEET"; }
                    else if (unit == "inch") { unit = "DUT_DECIMAL_INCHES"; }
                    else if (unit == "MPa") { unit = "DUT_MEGAPASCALS"; }
                    else if (unit == "Pa") { unit = "DUT_PASCALS"; }
                    else if (unit == "kPa") { unit = "DUT_KILOPASCALS"; }
                    else if (unit == "C") { unit = "DUT_CELSIUS"; }
                    else if (unit == "W/(m.K)" || unit == "WattsPerMeterKelvin") { unit = "DUT_WATTS_PER_METER_KELVIN"; }
                    else if (unit == "J/(kg.K)" || unit == "J/(kg.C)" || unit == "JoulesPerKilogramDegreeCelsius") { unit = "DUT_JOULES_PER_KILOGRAM_CELSIUS"; }
                    else if (unit == "m3/kg" || unit == "KilogramsPerCubicMeter") { unit = "DUT_KILOGRAMS_PER_CUBIC_METER"; }
                    else if (unit == "InverseDegreesCelsius") { unit = "DUT_INV_CELSIUS"; }
                    else if (!unit.StartsWith("DUT_")) { unit = "DUT_" + unit.ToUpper(); }
                    Logger.Info(unit);
                    if (unit != null)
                    {
                        // GetField returns null for a name that is not a member, so GetValue
                        // throws and the catch leaves value unconverted.
                        object unitValue = DisplayUnitTypeType.GetField(unit, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                        // Casting to dynamic moves overload choice to run time, based on the
                        // actual type of the boxed field value.
                        value = UnitUtils.ConvertToInternalUnits(value, (dynamic)unitValue);
                    }
                }
                catch { }

            }
            else if (RevitVer == 2)
            {
                try
                {
                    Type UnitTypeIdType = Type.GetType("Autodesk.Revit.DB.UnitTypeId, RevitAPI");
                    // Unlike the other branch, names not in this list pass through unchanged. They
                    // must exactly match a UnitTypeId property name, such as "Feet" or "Meters".
                    if (unit == "mm") { unit = "Millimeters"; }
                    else if (unit == "cm") { unit = "Centimeters"; }
                    else if (unit == "m") { unit = "Meters"; }
                    else if (unit == "mm2") { unit = "SquareMillimeters"; }
                    else if (unit == "cm2") { unit = "SquareCentimeters"; }
                    else if (unit == "m2") { unit = "SquareMeters"; }
                    else if (unit == "mm3") { unit = "CubicMillimeters"; }
                    else if (unit == "cm3") { unit = "CubicCentimeters"; }
                    else if (unit == "m3") { unit = "CubicMeters"; }
                    else if (unit == "feet") { unit = "Feet"; }
                    else if (unit == "inch") { unit = "Inches"; }
                    else if (unit == "MPa") { unit = "Megapascals"; }
                    else if (unit == "Pa") { unit = "Pascals"; }
                    else if (unit == "kPa") { unit = "Kilopascals"; }
                    else if (unit == "C") { unit = "Celsius"; }
                    else if (unit == "W/(m.K)") { unit = "WattsPerMeterKelvin"; }
                    else if (unit == "J/(kg.K)" || unit == "J/(kg.C)") { unit = "JoulesPerKilogramDegreeCelsius"; }
                    else if (unit == "m3/kg") { unit = "KilogramsPerCubicMeter"; }
                    Logger.Info(unit);
                    if (unit != null)
                    {
                        // The static property is read with a null target. A missing property name
                        // gives null here, and the call on it throws into the catch below.
                        object unitValue = UnitTypeIdType.GetProperty(unit, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic).GetValue(null, null);
                        value = UnitUtils.ConvertToInternalUnits(value, (dynamic)unitValue);
                    }
                }
                catch { }

            }

            // The logged result equals the input whenever neither overload was found or the
            // conversion failed.
            Logger.Warning(value + "");
            return value;
        }
    }
}
