// Stand-in for the Revit API (Revit cannot be had here): a plain in-memory document model.
//
// The ".rvt" stand-in file is plain JSON:
//   { "nextId": 100, "elements": [ { "id": 1, "class": "WallType", "name": "Generic - 200mm",
//       "params": { "<parameter name>": value, ... },  // built-in and project parameter values
//       "type": 5,                                        // instances: their type's id
//       "cs": { "layers": [ { "width": 0.65, "function": "Structure", "material": 12 } ],
//               "exterior": 0, "interior": 0, "structural": -1, "variable": -1,
//               "endCap": "NoEndCap", "openingWrapping": "None", "wrapping": [ 0 ] },
//       "storage": "Integer",                             // ParameterElement: value type of a bound project parameter
//       "color": [ 255, 0, 0 ], "surfacePattern": 7, "surfacePatternColor": [ 0, 0, 0 ], "cutPattern": 8,
//       "cutPatternColor": [ 0, 0, 0 ], "appearance": 9, "thermal": 10,   // Material
//       "asset": { "generic_diffuse": [ 1, 0, 0, 1 ] },   // AppearanceAssetElement
//       "pattern": { ... }, "conductivity": 0.5,          // FillPatternElement, PropertySetElement
//       "family": 3, "symbols": [ 4 ], "paramDefs": [ { "id": -1001300, "name": "Height", "storage": "Double" } ]
//   } ] }
// Every project parameter (ParameterElement) is bound to every element of the document.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.DB
{
    public class Document : IDisposable
    {
        internal readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        internal long nextId = 1;
        internal Transaction openTransaction;
        internal Application application;

        public string PathName { get; private set; } = "";
        public bool IsModifiable => openTransaction != null;
        public DefinitionBindingMap ParameterBindings => new DefinitionBindingMap(this);

        internal static Document Open(string path, Application application)
        {
            var doc = new Document { PathName = Path.GetFullPath(path), application = application };
            doc.Restore((JObject)JToken.Parse(File.ReadAllText(path)));
            return doc;
        }

        public Element GetElement(ElementId id)
        {
            if (id == null) throw new Exceptions.ArgumentNullException("id");
            return elements.TryGetValue(id.Value, out var element) ? element : null;
        }

        public void SaveAs(string path)
        {
            if (File.Exists(path)) throw new Exceptions.InvalidOperationException("The file " + path + " already exists.");
            PathName = Path.GetFullPath(path);
            Save();
        }

        public void Save()
        {
            if (IsModifiable) throw new Exceptions.InvalidOperationException("The document has an open transaction.");
            File.WriteAllText(PathName, Snapshot().ToString(Formatting.Indented));
        }

        public bool Close() => Close(false);

        /// <summary>
        /// saveModified is ignored and nothing is written, so unsaved changes are lost even when it
        /// is true; in Revit, Close(true) saves a modified document before closing it.
        /// </summary>
        public bool Close(bool saveModified)
        {
            application?.documents.Remove(PathName);
            return true;
        }

        public void Dispose() => Close(false);

        /// <summary>Host side: what Revit does when a command returns and leaves its transaction open.</summary>
        public bool RollBackOpenTransaction()
        {
            if (openTransaction == null) return false;
            openTransaction.RollBack();
            return true;
        }

        public bool LoadFamily(string filename, out Family family) => LoadFamily(filename, null, out family);

        /// <summary>Reads the ".rfa" stand-in: { "name": "...", "symbols": [ { "name": "...", "params": [ { "id", "name", "storage", "shared", "guid", "value" } ] } ] }.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            family = null;
            if (!File.Exists(filename)) throw new Exceptions.FileNotFoundException("Family file " + filename + " not found.");
            var rfa = JObject.Parse(File.ReadAllText(filename));
            string name = (string)rfa["name"] ?? Path.GetFileNameWithoutExtension(filename);
            var existing = new FilteredElementCollector(this).OfClass(typeof(Family)).FirstOrDefault(e => e.Name == name) as Family;
            bool overwrite = true;
            // familyInUse is always passed as false, even when instances of that family exist;
            // Revit passes whether the family already in the document is in use.
            if (existing != null && (familyLoadOptions == null || !familyLoadOptions.OnFamilyFound(false, out overwrite)))
                return false;
            family = existing ?? (Family)Add(new JObject { ["class"] = "Family", ["name"] = name, ["symbols"] = new JArray() });
            foreach (JObject symbolData in rfa["symbols"])
            {
                var symbol = family.GetFamilySymbolIds().Select(GetElement).FirstOrDefault(s => s.Name == (string)symbolData["name"]);
                if (symbol == null)
                {
                    symbol = Add(new JObject { ["class"] = "FamilySymbol", ["name"] = symbolData["name"], ["family"] = family.Id.Value, ["paramDefs"] = new JArray(), ["params"] = new JObject() });
                    ((JArray)family.data["symbols"]).Add(symbol.Id.Value);
                }
                else if (!overwrite) continue;
                foreach (JObject p in symbolData["params"])
                {
                    symbol.data["params"][(string)p["name"]] = p["value"];
                    p.Remove("value");
                }
                symbol.data["paramDefs"] = symbolData["params"];
            }
            return true;
        }

        internal void CheckModifiable()
        {
            if (!IsModifiable) throw new Exceptions.ModificationOutsideTransactionException("Modification of the document is forbidden: no transaction is open.");
        }

        /// <summary>Adds a new element of the class named in data, with a new id.</summary>
        internal Element Add(JObject data)
        {
            CheckModifiable();
            data["id"] = nextId++;
            return Attach(data);
        }

        private Element Attach(JObject data)
        {
            var type = typeof(Element).Assembly.GetType("Autodesk.Revit.DB." + (string)data["class"], true);
            var element = (Element)Activator.CreateInstance(type, true);
            element.doc = this;
            element.data = data;
            elements[(long)data["id"]] = element;
            return element;
        }

        internal JObject Snapshot() => new JObject { ["nextId"] = nextId, ["elements"] = new JArray(elements.Values.Select(e => e.data.DeepClone())) };

        /// <summary>Puts the model back to a snapshot, keeping the element objects whose ids stay.</summary>
        internal void Restore(JObject snapshot)
        {
            nextId = (long)snapshot["nextId"];
            var old = new Dictionary<long, Element>(elements);
            elements.Clear();
            foreach (JObject data in snapshot["elements"].DeepClone())
            {
                if (old.TryGetValue((long)data["id"], out var element) && element.GetType().Name == (string)data["class"])
                {
                    element.data = data;
                    elements[(long)data["id"]] = element;
                }
                else Attach(data);
            }
        }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Error }

    public class Transaction : IDisposable
    {
        private readonly Document document;
        private readonly string name;
        private JObject snapshot;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, null) { }
        public Transaction(Document document, string name)
        {
            this.document = document;
            this.name = name;
        }

        public TransactionStatus Start() => Start(name);

        public TransactionStatus Start(string transactionName)
        {
            if (document.openTransaction != null) throw new Exceptions.InvalidOperationException("A transaction is already open in the document.");
            if (string.IsNullOrEmpty(transactionName)) throw new Exceptions.ArgumentException("The transaction has no name.");
            snapshot = document.Snapshot();
            document.openTransaction = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            End();
            return status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            End();
            document.Restore(snapshot);
            return status = TransactionStatus.RolledBack;
        }

        private void End()
        {
            if (status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The transaction has not been started.");
            document.openTransaction = null;
        }

        public bool HasStarted() => status != TransactionStatus.Uninitialized;

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }

    public class Transform { }
    public class CopyPasteOptions { }

    public static class ElementTransformUtils
    {
        /// <summary>Copies the elements into the other document with new ids; a type whose name is taken there gets a number.</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementsToCopy, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            // The transform and the options are never read here; Revit applies the transform to
            // the copies and lets the options' handler decide about type names already taken in
            // the destination.
            var copied = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var source = sourceDocument.GetElement(id) ?? throw new Exceptions.ArgumentException("Element " + id + " is not in the source document.");
                var data = (JObject)source.data.DeepClone();
                string name = source.Name;
                for (int i = 2; new FilteredElementCollector(destinationDocument).OfClass(source.GetType()).Any(e => e.Name == (string)data["name"]); i++)
                    data["name"] = name + " " + i;
                copied.Add(destinationDocument.Add(data).Id);
            }
            return copied;
        }
    }
}
