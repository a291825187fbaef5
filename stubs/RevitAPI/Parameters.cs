// Stand-in for the Revit API (Revit cannot be had here): parameters and element queries of the in-memory model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    /// <summary>The built-in parameters that every element of the stand-in has, all text.</summary>
    public enum BuiltInParameter
    {
        INVALID = -1,
        ALL_MODEL_DESCRIPTION = -1002001,
        ALL_MODEL_TYPE_COMMENTS = -1002002,
        ALL_MODEL_URL = -1002003,
        ALL_MODEL_MANUFACTURER = -1002004,
        ALL_MODEL_MODEL = -1002005,
        FIRE_RATING = -1002006,
    }

    public abstract class Definition
    {
        public string Name { get; protected set; }
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name, ElementId id) { Name = name; Id = id; }
        public ElementId Id { get; }
    }

    public class Parameter
    {
        internal static readonly Dictionary<BuiltInParameter, string> BuiltInNames = new Dictionary<BuiltInParameter, string>
        {
            [BuiltInParameter.ALL_MODEL_DESCRIPTION] = "Description",
            [BuiltInParameter.ALL_MODEL_TYPE_COMMENTS] = "Type Comments",
            [BuiltInParameter.ALL_MODEL_URL] = "URL",
            [BuiltInParameter.ALL_MODEL_MANUFACTURER] = "Manufacturer",
            [BuiltInParameter.ALL_MODEL_MODEL] = "Model",
            [BuiltInParameter.FIRE_RATING] = "Fire Rating",
        };

        private readonly Element element;

        internal Parameter(Element element, string name, StorageType storageType, long id, bool isShared, Guid guid)
        {
            this.element = element;
            Definition = new InternalDefinition(name, new ElementId(id));
            StorageType = storageType;
            IsShared = isShared;
            GUID = guid;
        }

        public Definition Definition { get; }
        public ElementId Id => ((InternalDefinition)Definition).Id;
        public StorageType StorageType { get; }
        public bool IsShared { get; }
        public Guid GUID { get; }
        public bool UserModifiable => true;
        public bool HasValue => Value != null && Value.Type != JTokenType.Null;

        private JToken Value => element.data["params"]?[Definition.Name];

        private bool Write(StorageType type, JToken value)
        {
            if (StorageType != type) return false;
            element.doc.CheckModifiable();
            if (element.data["params"] == null) element.data["params"] = new JObject();
            element.data["params"][Definition.Name] = value;
            return true;
        }

        public bool Set(string value) => Write(StorageType.String, value);
        public bool Set(int value) => Write(StorageType.Integer, value);
        public bool Set(double value) => Write(StorageType.Double, value);
        public bool Set(ElementId value) => Write(StorageType.ElementId, value.Value);

        public string AsString() => StorageType == StorageType.String ? (string)Value : null;
        public int AsInteger() => StorageType == StorageType.Integer && HasValue ? (int)Value : 0;
        public double AsDouble() => StorageType == StorageType.Double && HasValue ? (double)Value : 0;
        public ElementId AsElementId() => new ElementId(StorageType == StorageType.ElementId && HasValue ? (long)Value : -1L);
        public string AsValueString() => HasValue ? Value.ToString() : null;
    }

    public class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> items = new List<Parameter>();
        public bool Insert(Parameter item) { items.Add(item); return true; }
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    /// <summary>The element's parameters by name; a missing name throws.</summary>
    public class ParameterMap : IEnumerable
    {
        private readonly Dictionary<string, Parameter> items = new Dictionary<string, Parameter>();
        public Parameter this[string key] => items.TryGetValue(key, out var p) ? p : throw new Exceptions.ArgumentException("The parameter \"" + key + "\" is not in the map.");
        public void Insert(string key, Parameter item) => items[key] = item;
        public void Clear() => items.Clear();
        public IEnumerator GetEnumerator() => items.Values.GetEnumerator();
    }

    /// <summary>The project parameters of a document: each ParameterElement, bound to every element.</summary>
    public class DefinitionBindingMap
    {
        private readonly Document document;
        internal DefinitionBindingMap(Document document) { this.document = document; }
        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(document.elements.Values.OfType<ParameterElement>().Select(p => p.GetDefinition()).ToList());
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<InternalDefinition> definitions;
        private int position = -1;
        internal DefinitionBindingMapIterator(List<InternalDefinition> definitions) { this.definitions = definitions; }
        public void Reset() => position = -1;
        public bool MoveNext() => ++position < definitions.Count;
        public Definition Key => definitions[position];
    }

    public abstract class ElementFilter
    {
        internal abstract bool Passes(Element element);
    }

    public class ElementCategoryFilter : ElementFilter
    {
        private readonly BuiltInCategory category;
        public ElementCategoryFilter(BuiltInCategory category) { this.category = category; }
        internal override bool Passes(Element element) => element.CategoryId == category;
    }

    public class ElementClassFilter : ElementFilter
    {
        private readonly Type type;
        public ElementClassFilter(Type type) { this.type = type; }
        internal override bool Passes(Element element) => type.IsInstanceOfType(element);
    }

    /// <summary>Filters are added in place; each enumeration reads the document's elements as they are then.</summary>
    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private readonly List<Func<Element, bool>> filters = new List<Func<Element, bool>>();

        public FilteredElementCollector(Document document) { this.document = document; }

        private FilteredElementCollector Where(Func<Element, bool> filter)
        {
            filters.Add(filter);
            return this;
        }

        public FilteredElementCollector OfClass(Type type) => WherePasses(new ElementClassFilter(type));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => WherePasses(new ElementCategoryFilter(category));
        public FilteredElementCollector WherePasses(ElementFilter filter) => Where(filter.Passes);
        public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
        public FilteredElementIterator GetElementIterator() => new FilteredElementIterator(this.ToList());
        public Element FirstElement() => this.FirstOrDefault();

        public IEnumerator<Element> GetEnumerator() => document.elements.Values.ToList().Where(e => filters.All(f => f(e))).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FilteredElementIterator
    {
        private readonly List<Element> elements;
        private int position = -1;
        internal FilteredElementIterator(List<Element> elements) { this.elements = elements; }
        public void Reset() => position = -1;
        public bool MoveNext() => ++position < elements.Count;
        public Element Current => elements[position];
    }
}
