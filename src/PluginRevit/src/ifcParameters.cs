/*
 * Holds a material's environmental indicators per functional unit, with fixed default unit and
 * life-cycle text. LoadFromData fills the nullable indicators from a dynamic nested object by
 * walking slash-separated key paths through readOptDouble. It then derives total primary energy
 * from the renewable and non-renewable values. Any indicator whose path ends at null stays null.
 */
using System;

namespace PluginRevit.src
{
    public class IFCParameters
    {
        /// <summary>
        /// These three text values are never changed by LoadFromData, so every loaded instance
        /// keeps these defaults unless a caller sets them.
        /// </summary>
        public string FunctionalUnitReference { get; set; } = "1 m2 konstrukce";
        public string IndicatorsUnit { get; set; } = "m2";
        public string LifeCyclePhase { get; set; } = "Production";
        public double? ExpectedServiceLife { get; set; } = null;

        // 1. totalPrimaryEnergyConsumptionPerUnit
        public double? TotalPrimaryEnergyConsumptionPerUnit
        { get; set; } = null;

        // 2. waterConsumptionPerUnit
        public double? WaterConsumptionPerUnit
        { get; set; } = null;

        // 3. hazardousWastePerUnit
        public double? HazardousWastePerUnit
        { get; set; } = null;

        // 4. nonHazardousWastePerUnit
        public double? NonHazardousWastePerUnit
        { get; set; } = null;

        // 5. climateChangePerUnit
        public double? ClimateChangePerUnit
        { get; set; } = null;

        // 6. atmosphericAcidificationPerUnit
        public double? AtmosphericAcidificationPerUnit
        { get; set; } = null;

        // 7. renewableEnergyConsumptionPerUnit
        public double? RenewableEnergyConsumptionPerUnit
        { get; set; } = null;

        // 8. nonRenewableEnergyConsumptionPerUnit
        public double? NonRenewableEnergyConsumptionPerUnit
        { get; set; } = null;

        // 9. resourceDepletionPerUnit
        public double? ResourceDepletionPerUnit
        { get; set; } = null;

        // 10. radioactiveWastePerUnit
        public double? RadioactiveWastePerUnit
        { get; set; } = null;

        // 11. stratosphericOzoneLayerDestructionPerUnit
        public double? StratosphericOzoneLayerDestructionPerUnit
        { get; set; } = null;

        // 12. photochemicalOzoneFormationPerUnit
        public double? PhotochemicalOzoneFormationPerUnit
        { get; set; } = null;

        // 13. eutrophicationPerUnit
        public double? EutrophicationPerUnit
        { get; set; } = null;


        /// <summary>
        /// Overwrites each indicator except the total, so a value from an earlier load is replaced,
        /// including by null.
        /// </summary>
        public void LoadFromData(dynamic data)
        {
            ExpectedServiceLife = readOptDouble(data, "/envi/expectedServiceLife");
            // The numbers in these paths are keys in the source data and do not follow the
            // numbering of the property comments. For example, water is read from key 13, not 2.
            WaterConsumptionPerUnit = readOptDouble(data, "/envi/13/ifc_data");
            HazardousWastePerUnit = readOptDouble(data, "/envi/10/ifc_data");
            NonHazardousWastePerUnit = readOptDouble(data, "/envi/11/ifc_data");
            ClimateChangePerUnit = readOptDouble(data, "/envi/3/ifc_data");
            AtmosphericAcidificationPerUnit = readOptDouble(data, "/envi/6/ifc_data");
            RenewableEnergyConsumptionPerUnit = readOptDouble(data, "/envi/9/ifc_data");
            NonRenewableEnergyConsumptionPerUnit = readOptDouble(data, "/envi/8/ifc_data");
            ResourceDepletionPerUnit = readOptDouble(data, "/envi/1/ifc_data");
            RadioactiveWastePerUnit = readOptDouble(data, "/envi/12/ifc_data");
            StratosphericOzoneLayerDestructionPerUnit = readOptDouble(data, "/envi/4/ifc_data");
            PhotochemicalOzoneFormationPerUnit = readOptDouble(data, "/envi/5/ifc_data");
            EutrophicationPerUnit = readOptDouble(data, "/envi/7/ifc_data");

            // The total is set only when both parts are present. Otherwise it keeps its current
            // value: null on a new instance, or the total from an earlier call.
            if (RenewableEnergyConsumptionPerUnit != null && NonRenewableEnergyConsumptionPerUnit != null)
            {
                // Example: renewable 2.5 and non-renewable 4.0 give a total of 6.5.
                TotalPrimaryEnergyConsumptionPerUnit = RenewableEnergyConsumptionPerUnit + NonRenewableEnergyConsumptionPerUnit;               
            }
        }

        static double? readOptDouble(dynamic data, string path)
        {
            // RemoveEmptyEntries drops the empty piece before the leading slash, so
            // "/envi/3/ifc_data" gives the keys envi, 3, ifc_data.
            var parsed = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach ( var key in parsed)
            {
                // Every key, including numeric ones such as "3", is passed to the indexer as a
                // string.
                data = data[key];
            }

            // Only the value reached at the end of the path is checked for null.
            if (data != null)
            {
                // Because data is dynamic, the conversion to double is resolved at run time.
                return (double)data;
            }
            else
            {
                return null;
            }
        }
    }
}
