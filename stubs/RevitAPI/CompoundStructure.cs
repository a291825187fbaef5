// Stand-in for the Revit API (Revit cannot be had here): compound structures, fill patterns, units and appearance assets.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
    public enum ShellLayerType { Exterior, Interior }
    public enum EndCapCondition { Exterior, Interior, NoEndCap }
    public enum OpeningWrappingCondition { None, Exterior, Interior, ExteriorAndInterior }
    /// <summary>
    /// Only four error kinds exist here, so IsValid can report no more than these; Revit's
    /// CompoundStructureError has further members for other faults of a structure.
    /// </summary>
    public enum CompoundStructureError { InvalidShellSpecification, MembraneTooThick, NonMembraneTooThin, InvalidMaterialId }

    public class CompoundStructureLayer
    {
        public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
        {
            Width = width;
            Function = function;
            MaterialId = materialId;
        }
        /// <summary>In feet.</summary>
        public double Width { get; set; }
        public MaterialFunctionAssignment Function { get; set; }
        public ElementId MaterialId { get; set; }
    }

    public class CompoundStructure
    {
        private List<CompoundStructureLayer> layers = new List<CompoundStructureLayer>();
        private readonly int[] shells = new int[2];
        private HashSet<int> wrapping = new HashSet<int>();
        private int structuralIndex = -1, variableIndex = -1;

        public EndCapCondition EndCap { get; set; } = EndCapCondition.NoEndCap;
        public OpeningWrappingCondition OpeningWrapping { get; set; } = OpeningWrappingCondition.None;
        public int LayerCount => layers.Count;

        public IList<CompoundStructureLayer> GetLayers() => layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();

        /// <summary>Replaces the layers; shell counts, indices and wrapping that no longer fit are reset.</summary>
        public void SetLayers(IList<CompoundStructureLayer> newLayers)
        {
            layers = newLayers.ToList();
            if (shells.Sum() > layers.Count) shells[0] = shells[1] = 0;
            if (structuralIndex >= layers.Count) structuralIndex = -1;
            if (variableIndex >= layers.Count) variableIndex = -1;
            wrapping.RemoveWhere(i => i >= layers.Count);
        }

        private int CheckIndex(int index) => index >= -1 && index < layers.Count ? index : throw new Exceptions.ArgumentOutOfRangeException("index", "Layer index " + index + " is out of range.");

        public int StructuralMaterialIndex { get => structuralIndex; set => structuralIndex = CheckIndex(value); }
        public int VariableLayerIndex { get => variableIndex; set => variableIndex = CheckIndex(value); }

        public int GetNumberOfShellLayers(ShellLayerType shellLayerType) => shells[(int)shellLayerType];

        public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
        {
            if (numLayers < 0) throw new Exceptions.ArgumentOutOfRangeException("numLayers", "A negative number of shell layers.");
            shells[(int)shellLayerType] = numLayers;
        }

        public bool ParticipatesInWrapping(int layerIdx) => wrapping.Contains(layerIdx);

        public void SetParticipatesInWrapping(int layerIdx, bool participates)
        {
            CheckIndex(layerIdx);
            if (participates) wrapping.Add(layerIdx); else wrapping.Remove(layerIdx);
        }

        public bool IsValid(Document doc, out IDictionary<int, CompoundStructureError> errMap, out IDictionary<int, int> twoLayerErrorsMap)
        {
            errMap = new Dictionary<int, CompoundStructureError>();
            twoLayerErrorsMap = new Dictionary<int, int>();
            if (shells.Sum() >= layers.Count && layers.Count > 0) errMap[-1] = CompoundStructureError.InvalidShellSpecification;
            for (int i = 0; i < layers.Count; i++)
            {
                var l = layers[i];
                if (l.Function == MaterialFunctionAssignment.Membrane && l.Width != 0) errMap[i] = CompoundStructureError.MembraneTooThick;
                else if (l.Function != MaterialFunctionAssignment.Membrane && l.Width <= 0) errMap[i] = CompoundStructureError.NonMembraneTooThin;
                else if (l.MaterialId.Value != -1 && !(doc.GetElement(l.MaterialId) is Material)) errMap[i] = CompoundStructureError.InvalidMaterialId;
            }
            return errMap.Count == 0;
        }

        internal JObject ToJson() => new JObject
        {
            ["layers"] = new JArray(layers.Select(l => new JObject { ["width"] = l.Width, ["function"] = l.Function.ToString(), ["material"] = l.MaterialId.Value })),
            ["exterior"] = shells[0], ["interior"] = shells[1], ["structural"] = structuralIndex, ["variable"] = variableIndex,
            ["endCap"] = EndCap.ToString(), ["openingWrapping"] = OpeningWrapping.ToString(), ["wrapping"] = new JArray(wrapping.OrderBy(i => i)),
        };

        internal static CompoundStructure FromJson(JObject o)
        {
            var cs = new CompoundStructure
            {
                layers = o["layers"].Select(l => new CompoundStructureLayer((double)l["width"], (MaterialFunctionAssignment)Enum.Parse(typeof(MaterialFunctionAssignment), (string)l["function"]), new ElementId((long)l["material"]))).ToList(),
                structuralIndex = (int?)o["structural"] ?? -1,
                variableIndex = (int?)o["variable"] ?? -1,
                EndCap = (EndCapCondition)Enum.Parse(typeof(EndCapCondition), (string)o["endCap"] ?? "NoEndCap"),
                OpeningWrapping = (OpeningWrappingCondition)Enum.Parse(typeof(OpeningWrappingCondition), (string)o["openingWrapping"] ?? "None"),
                wrapping = new HashSet<int>((o["wrapping"] ?? new JArray()).Select(i => (int)i)),
            };
            cs.shells[0] = (int?)o["exterior"] ?? 0;
            cs.shells[1] = (int?)o["interior"] ?? 0;
            return cs;
        }
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public enum FillPatternTarget { Drafting, Model }
    public enum FillPatternHostOrientation { ToView, ToHost, AsInHost }

    public class FillGrid
    {
        private List<double> segments = new List<double>();
        public UV Origin { get; set; } = new UV(0, 0);
        public double Offset { get; set; }
        public double Angle { get; set; }
        public double Shift { get; set; }
        public IList<double> GetSegments() => segments.ToList();
        public void SetSegments(IList<double> newSegments) => segments = newSegments.ToList();
    }

    public class FillPattern
    {
        private List<FillGrid> grids = new List<FillGrid>();

        public FillPattern(string name, FillPatternTarget target, FillPatternHostOrientation orientation)
        {
            Name = name;
            Target = target;
            HostOrientation = orientation;
        }

        public string Name { get; set; }
        public FillPatternTarget Target { get; set; }
        public FillPatternHostOrientation HostOrientation { get; set; }
        public IList<FillGrid> GetFillGrids() => grids.ToList();
        public void SetFillGrids(IList<FillGrid> fillGrids) => grids = fillGrids.ToList();
    }

    public class FillPatternElement : Element
    {
        /// <summary>
        /// Nothing here checks whether a pattern of the same target already uses the name, while
        /// Revit's Create rejects a name that is already in use.
        /// </summary>
        public static FillPatternElement Create(Document document, FillPattern fillPattern) =>
            (FillPatternElement)document.Add(new JObject
            {
                ["class"] = "FillPatternElement", ["name"] = fillPattern.Name, ["target"] = fillPattern.Target.ToString(), ["orientation"] = fillPattern.HostOrientation.ToString(),
                ["grids"] = new JArray(fillPattern.GetFillGrids().Select(g => new JObject
                {
                    ["origin"] = new JArray(g.Origin.U, g.Origin.V), ["offset"] = g.Offset, ["angle"] = g.Angle, ["shift"] = g.Shift, ["segments"] = new JArray(g.GetSegments()),
                })),
            });

        public static FillPatternElement GetFillPatternElementByName(Document doc, FillPatternTarget target, string name) =>
            new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>().FirstOrDefault(p => p.Name == name && p.GetFillPattern().Target == target);

        public FillPattern GetFillPattern()
        {
            var pattern = new FillPattern(Name, (FillPatternTarget)Enum.Parse(typeof(FillPatternTarget), (string)data["target"]), (FillPatternHostOrientation)Enum.Parse(typeof(FillPatternHostOrientation), (string)data["orientation"]));
            pattern.SetFillGrids(data["grids"].Select(g =>
            {
                var grid = new FillGrid { Origin = new UV((double)g["origin"][0], (double)g["origin"][1]), Offset = (double)g["offset"], Angle = (double)g["angle"], Shift = (double)g["shift"] };
                grid.SetSegments(g["segments"].Select(x => (double)x).ToList());
                return grid;
            }).ToList());
            return pattern;
        }
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class UnitTypeId
    {
        private static ForgeTypeId Unit(string name) => new ForgeTypeId("autodesk.unit.unit:" + name);
        public static ForgeTypeId Millimeters => Unit("millimeters");
        public static ForgeTypeId Centimeters => Unit("centimeters");
        public static ForgeTypeId Meters => Unit("meters");
        public static ForgeTypeId Feet => Unit("feet");
        public static ForgeTypeId Inches => Unit("inches");
        public static ForgeTypeId SquareMillimeters => Unit("squareMillimeters");
        public static ForgeTypeId SquareCentimeters => Unit("squareCentimeters");
        public static ForgeTypeId SquareMeters => Unit("squareMeters");
        public static ForgeTypeId CubicMillimeters => Unit("cubicMillimeters");
        public static ForgeTypeId CubicCentimeters => Unit("cubicCentimeters");
        public static ForgeTypeId CubicMeters => Unit("cubicMeters");
        public static ForgeTypeId Pascals => Unit("pascals");
        public static ForgeTypeId Kilopascals => Unit("kilopascals");
        public static ForgeTypeId Megapascals => Unit("megapascals");
        public static ForgeTypeId Celsius => Unit("celsius");
        public static ForgeTypeId WattsPerMeterKelvin => Unit("wattsPerMeterKelvin");
        public static ForgeTypeId JoulesPerKilogramDegreeCelsius => Unit("joulesPerKilogramDegreeCelsius");
        public static ForgeTypeId KilogramsPerCubicMeter => Unit("kilogramsPerCubicMeter");
    }

    /// <summary>Internal units are Revit's: feet for length, kelvin for temperature, kilograms and seconds.</summary>
    public static class UnitUtils
    {
        private const double FootInMeters = 0.3048;

        private static readonly Dictionary<string, double> Factors = new Dictionary<string, double>
        {
            ["millimeters"] = 0.001 / FootInMeters, ["centimeters"] = 0.01 / FootInMeters, ["meters"] = 1 / FootInMeters,
            ["feet"] = 1, ["inches"] = 1.0 / 12,
            ["squareMillimeters"] = Math.Pow(0.001 / FootInMeters, 2), ["squareCentimeters"] = Math.Pow(0.01 / FootInMeters, 2), ["squareMeters"] = Math.Pow(1 / FootInMeters, 2),
            ["cubicMillimeters"] = Math.Pow(0.001 / FootInMeters, 3), ["cubicCentimeters"] = Math.Pow(0.01 / FootInMeters, 3), ["cubicMeters"] = Math.Pow(1 / FootInMeters, 3),
            // kg/(m s²) to kg/(ft s²)
            ["pascals"] = FootInMeters, ["kilopascals"] = 1e3 * FootInMeters, ["megapascals"] = 1e6 * FootInMeters,
            ["celsius"] = 1,
            // kg m/(s³ K) to kg ft/(s³ K); m²/(s² K) to ft²/(s² K); kg/m³ to kg/ft³
            ["wattsPerMeterKelvin"] = 1 / FootInMeters, ["joulesPerKilogramDegreeCelsius"] = Math.Pow(1 / FootInMeters, 2), ["kilogramsPerCubicMeter"] = Math.Pow(FootInMeters, 3),
        };

        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            string unit = unitTypeId.TypeId.Substring(unitTypeId.TypeId.IndexOf(':') + 1);
            // Only the units in the Factors table convert here, and any other unit throws; Revit
            // converts any unit that suits a measurable spec.
            if (!Factors.TryGetValue(unit, out double factor)) throw new Exceptions.ArgumentException("Unknown unit " + unitTypeId.TypeId);
            return value * factor + (unit == "celsius" ? 273.15 : 0);
        }
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public class AssetProperty
    {
        internal AssetProperty(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>A colour as red, green, blue and alpha from 0 to 1.</summary>
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        internal readonly JArray value;
        internal AssetPropertyDoubleArray4d(string name, JArray value) : base(name) { this.value = value; }
        public bool IsValidValue(Color color) => color != null && color.IsValid;
        public Color GetValueAsColor() => new Color((byte)Math.Round((double)value[0] * 255), (byte)Math.Round((double)value[1] * 255), (byte)Math.Round((double)value[2] * 255));

        public void SetValueAsColor(Color color)
        {
            value[0] = color.Red / 255.0;
            value[1] = color.Green / 255.0;
            value[2] = color.Blue / 255.0;
        }
    }

    public class Asset
    {
        internal readonly JObject values;
        internal Asset(JObject values) { this.values = values; }
        /// <summary>
        /// Only a property stored as a four-element array is found, so any other existing property
        /// gives null here; Revit's FindByName returns properties of every type under their own
        /// AssetProperty subclass.
        /// </summary>
        public AssetProperty FindByName(string name) => values[name] is JArray a && a.Count == 4 ? new AssetPropertyDoubleArray4d(name, a) : null;
    }

    /// <summary>Edits a copy of an appearance asset; Commit writes it back to the element.</summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        private readonly Document document;
        private AppearanceAssetElement element;
        private Asset asset;

        public AppearanceAssetEditScope(Document document) { this.document = document; }

        public Asset Start(ElementId assetElemId)
        {
            element = document.GetElement(assetElemId) as AppearanceAssetElement ?? throw new Exceptions.ArgumentException("Not an appearance asset: " + assetElemId);
            return asset = new Asset((JObject)(element.data["asset"] ?? new JObject()).DeepClone());
        }

        /// <summary>
        /// updateMaterialEditorDialog is ignored here, since there is no material editor dialog; in
        /// Revit, true refreshes that dialog with the committed asset.
        /// </summary>
        public void Commit(bool updateMaterialEditorDialog)
        {
            element.Write("asset", asset.values);
            element = null;
        }

        public void Dispose() { }
    }
}
