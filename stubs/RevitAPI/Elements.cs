// Stand-in for the Revit API (Revit cannot be had here): elements of the in-memory document model.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static ElementId InvalidElementId => new ElementId(-1L);
        public ElementId(int id) : this((long)id) { }
        public ElementId(long id) { Value = id; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum BuiltInCategory { INVALID = -1, OST_Walls = -2000011, OST_Floors = -2000032, OST_Ceilings = -2000038, OST_Roofs = -2000035, OST_Materials = -2000700, OST_PropertySet = -2009900, OST_AppearanceAssets = -2009901, OST_FillPatterns = -2009902 }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        /// <summary>
        /// Always true in this stub, so IsValidValue accepts any non-null colour; in Revit a Color
        /// that holds no valid value reports false.
        /// </summary>
        public bool IsValid => true;
        internal JArray ToJson() => new JArray(Red, Green, Blue);
        internal static Color FromJson(JToken t) => t == null || t.Type == JTokenType.Null ? null : new Color((byte)t[0], (byte)t[1], (byte)t[2]);
    }

    public class Element
    {
        internal Document doc;
        internal JObject data;

        public Document Document => doc;
        public ElementId Id => new ElementId((long)data["id"]);

        /// <summary>Names are unique among the elements of one class; a taken name throws.</summary>
        public virtual string Name
        {
            get => (string)data["name"];
            set
            {
                // Only an empty name and a name already taken are rejected here; Revit also
                // rejects names containing characters it prohibits, such as braces, brackets or
                // semicolons.
                if (string.IsNullOrEmpty(value)) throw new Exceptions.ArgumentException("The name is empty.");
                if (doc.elements.Values.Any(e => e != this && e.GetType() == GetType() && string.Equals(e.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                Write("name", value);
            }
        }

        internal BuiltInCategory CategoryId
        {
            get
            {
                for (var t = GetType(); t != typeof(Element); t = t.BaseType)
                    if (Categories.TryGetValue(t.Name, out var c)) return c;
                return BuiltInCategory.INVALID;
            }
        }

        private static readonly Dictionary<string, BuiltInCategory> Categories = new Dictionary<string, BuiltInCategory>
        {
            ["Wall"] = BuiltInCategory.OST_Walls, ["WallType"] = BuiltInCategory.OST_Walls,
            ["Floor"] = BuiltInCategory.OST_Floors, ["FloorType"] = BuiltInCategory.OST_Floors,
            ["Ceiling"] = BuiltInCategory.OST_Ceilings, ["CeilingType"] = BuiltInCategory.OST_Ceilings,
            ["RoofBase"] = BuiltInCategory.OST_Roofs, ["RoofType"] = BuiltInCategory.OST_Roofs,
            ["Material"] = BuiltInCategory.OST_Materials, ["PropertySetElement"] = BuiltInCategory.OST_PropertySet,
            ["AppearanceAssetElement"] = BuiltInCategory.OST_AppearanceAssets, ["FillPatternElement"] = BuiltInCategory.OST_FillPatterns,
        };

        public ElementId GetTypeId() => new ElementId((long?)data["type"] ?? -1L);
        public bool CanHaveTypeAssigned() => data["type"] != null;

        public void ChangeTypeId(ElementId typeId)
        {
            if (!CanHaveTypeAssigned() || !(doc.GetElement(typeId) is ElementType)) throw new Exceptions.ArgumentException("The type can't be assigned.");
            Write("type", typeId.Value);
        }

        protected T GetType<T>() where T : ElementType => doc.GetElement(GetTypeId()) as T;

        protected void SetType(ElementType type)
        {
            if (type == null) throw new Exceptions.ArgumentNullException("type");
            ChangeTypeId(type.Id);
        }

        /// <summary>Built-in parameters, the element's own (family) parameters, then the document's project parameters.</summary>
        public ParameterSet Parameters
        {
            get
            {
                var set = new ParameterSet();
                // Every built-in parameter is given String storage here; in Revit a built-in
                // parameter has the storage type of its value, such as Double for a length or
                // ElementId for a material.
                foreach (var b in Parameter.BuiltInNames) set.Insert(new Parameter(this, b.Value, StorageType.String, (long)b.Key, false, Guid.Empty));
                foreach (JObject d in (JArray)data["paramDefs"] ?? new JArray())
                    set.Insert(new Parameter(this, (string)d["name"], (StorageType)Enum.Parse(typeof(StorageType), (string)d["storage"]), (long?)d["id"] ?? -1, (bool?)d["shared"] ?? false, d["guid"] != null ? Guid.Parse((string)d["guid"]) : Guid.Empty));
                foreach (var p in doc.elements.Values.OfType<ParameterElement>())
                    set.Insert(new Parameter(this, p.Name, p.StorageType, p.Id.Value, false, Guid.Empty));
                return set;
            }
        }

        public ParameterMap ParametersMap
        {
            get
            {
                var map = new ParameterMap();
                foreach (Parameter p in Parameters) map.Insert(p.Definition.Name, p);
                return map;
            }
        }

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id.Value == (long)parameterId);

        /// <summary>
        /// returnPaintMaterials is ignored, and only ElementId-valued parameters that point at a
        /// Material count, so compound-structure layer materials are not returned; Revit returns
        /// the element's materials and, when the flag is true, its paint materials.
        /// </summary>
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) =>
            Parameters.Cast<Parameter>().Where(p => p.StorageType == StorageType.ElementId && doc.GetElement(p.AsElementId()) is Material).Select(p => p.AsElementId()).ToList();

        internal void Write(string key, JToken value)
        {
            doc.CheckModifiable();
            data[key] = value;
        }

        internal ElementId ReadId(string key) => new ElementId((long?)data[key] ?? -1L);
    }

    public class ElementType : Element
    {
        /// <summary>
        /// Fixed at true here; in Revit some element types cannot be copied and report false.
        /// </summary>
        public bool CanBeCopied => true;
    }

    public class HostObjAttributes : ElementType
    {
        public CompoundStructure GetCompoundStructure() => data["cs"] == null ? null : CompoundStructure.FromJson((JObject)data["cs"]);

        public void SetCompoundStructure(CompoundStructure structure) => Write("cs", structure.ToJson());
    }

    public enum WallFunction { Interior, Exterior, Foundation, Retaining, Soffit, CoreShaft }

    public class WallType : HostObjAttributes
    {
        public WallFunction Function
        {
            get => (WallFunction)Enum.Parse(typeof(WallFunction), (string)data["function"] ?? "Interior");
            set => Write("function", value.ToString());
        }
    }

    public class FloorType : HostObjAttributes { }
    public class CeilingType : HostObjAttributes { }
    public class RoofType : HostObjAttributes { }

    public class HostObject : Element { }

    public class Wall : HostObject
    {
        public WallType WallType { get => GetType<WallType>(); set => SetType(value); }
    }

    public class CeilingAndFloor : HostObject { }

    public class Floor : CeilingAndFloor
    {
        public FloorType FloorType { get => GetType<FloorType>(); set => SetType(value); }
    }

    public class Ceiling : CeilingAndFloor { }

    public class RoofBase : HostObject
    {
        public RoofType RoofType { get => GetType<RoofType>(); set => SetType(value); }
    }

    public class FootPrintRoof : RoofBase { }

    public class Family : Element
    {
        public ISet<ElementId> GetFamilySymbolIds() => new HashSet<ElementId>(data["symbols"].Select(s => new ElementId((long)s)));
    }

    public class FamilySymbol : ElementType
    {
        public Family Family => doc.GetElement(ReadId("family")) as Family;
        public bool IsActive => (bool?)data["active"] ?? false;
        public void Activate() => Write("active", true);
    }

    public class ParameterElement : Element
    {
        internal StorageType StorageType => (StorageType)Enum.Parse(typeof(StorageType), (string)data["storage"]);
        public InternalDefinition GetDefinition() => new InternalDefinition(Name, Id);
    }

    public class GlobalParameter : Element
    {
        public InternalDefinition GetDefinition() => new InternalDefinition(Name, Id);
    }

    public static class GlobalParametersManager
    {
        /// <summary>
        /// Ids come in ascending id order here, since elements is sorted by id; Revit returns
        /// global parameters in the order they are shown to the user.
        /// </summary>
        public static IList<ElementId> GetGlobalParametersOrdered(Document document) =>
            document.elements.Values.OfType<GlobalParameter>().Select(g => g.Id).ToList();
    }

    public enum MaterialAspect { Appearance, Structural, Thermal }

    public class Material : Element
    {
        public static ElementId Create(Document document, string name)
        {
            if (new FilteredElementCollector(document).OfClass(typeof(Material)).Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new Exceptions.ArgumentException("The material name \"" + name + "\" is already in use.");
            return document.Add(new JObject { ["class"] = "Material", ["name"] = name, ["params"] = new JObject() }).Id;
        }

        public Color Color { get => Color.FromJson(data["color"]); set => Write("color", value.ToJson()); }
        public ElementId SurfaceForegroundPatternId { get => ReadId("surfacePattern"); set => Write("surfacePattern", value.Value); }
        public Color SurfaceForegroundPatternColor { get => Color.FromJson(data["surfacePatternColor"]); set => Write("surfacePatternColor", value.ToJson()); }
        public ElementId CutForegroundPatternId { get => ReadId("cutPattern"); set => Write("cutPattern", value.Value); }
        public Color CutForegroundPatternColor { get => Color.FromJson(data["cutPatternColor"]); set => Write("cutPatternColor", value.ToJson()); }
        public ElementId AppearanceAssetId { get => ReadId("appearance"); set => Write("appearance", value.Value); }
        public ElementId ThermalAssetId => ReadId("thermal");

        public void SetMaterialAspectByPropertySet(MaterialAspect aspect, ElementId propertySetId)
        {
            if (aspect == MaterialAspect.Appearance) AppearanceAssetId = propertySetId;
            else Write(aspect == MaterialAspect.Thermal ? "thermal" : "structural", propertySetId.Value);
        }
    }

    public enum ThermalMaterialType { Undefined, Solid, Liquid, Gas }
    public enum StructuralAssetClass { Undefined, Basic, Generic, Metal, Concrete, Wood, Liquid, Gas, Plastic }

    public class ThermalAsset
    {
        public ThermalAsset(string name, ThermalMaterialType type) { Name = name; ThermalMaterialType = type; }
        public string Name { get; set; }
        public ThermalMaterialType ThermalMaterialType { get; }
        /// <summary>In internal units.</summary>
        public double ThermalConductivity { get; set; }
    }

    public class StructuralAsset
    {
        public StructuralAsset(string name, StructuralAssetClass type) { Name = name; StructuralAssetClass = type; }
        public string Name { get; set; }
        public StructuralAssetClass StructuralAssetClass { get; }
    }

    public class PropertySetElement : Element
    {
        public static PropertySetElement Create(Document document, ThermalAsset thermalAsset) =>
            (PropertySetElement)document.Add(new JObject { ["class"] = "PropertySetElement", ["name"] = thermalAsset.Name, ["thermalType"] = thermalAsset.ThermalMaterialType.ToString(), ["conductivity"] = thermalAsset.ThermalConductivity });

        public static PropertySetElement Create(Document document, StructuralAsset structuralAsset) =>
            (PropertySetElement)document.Add(new JObject { ["class"] = "PropertySetElement", ["name"] = structuralAsset.Name, ["structuralClass"] = structuralAsset.StructuralAssetClass.ToString() });

        public ThermalAsset GetThermalAsset() => data["thermalType"] == null ? null :
            new ThermalAsset(Name, (ThermalMaterialType)Enum.Parse(typeof(ThermalMaterialType), (string)data["thermalType"])) { ThermalConductivity = (double)data["conductivity"] };

        public void SetThermalAsset(ThermalAsset thermalAsset)
        {
            Write("thermalType", thermalAsset.ThermalMaterialType.ToString());
            Write("conductivity", thermalAsset.ThermalConductivity);
        }
    }

    public class AppearanceAssetElement : Element
    {
        public AppearanceAssetElement Duplicate(string name)
        {
            // The copy keeps the given name without checking for one already taken; Revit's
            // Duplicate rejects a name that is already in use.
            var copy = (JObject)data.DeepClone();
            copy["name"] = name;
            return (AppearanceAssetElement)doc.Add(copy);
        }
    }
}
