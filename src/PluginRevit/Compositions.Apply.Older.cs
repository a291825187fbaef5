using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PluginRevit
{
    partial class Compositions : Controller, IController
    {
        /// <summary>
        /// Works only when the user has preselected elements; nothing is bound to types selected in
        /// the UI, only to placed elements.
        /// </summary>
        public override ActionResponse Apply(dynamic data, dynamic options = null)
        {
            ActionResponse response = new ActionResponse();
            // gather elements to be bind to the new compositions
            ElementSet selectedElements = new ElementSet();
            foreach (ElementId elementId in uiDocument.Selection.GetElementIds())
            {
                selectedElements.Insert(document.GetElement(elementId));
            }
            if (selectedElements.IsEmpty)
            {
                Logger.Error("Please select at least one wall/floor/roof.");
                response.messages.Add("Prosím vyberte alespoň jednu zeď/podlahu/střechu.");

                return response;
            }
            // add the type
            ActionResponse insertedCompound = Insert(data, options);
            // An id of -1 signals that Insert stopped to ask the user something; that response
            // goes back unchanged so the question reaches the caller.
            if(insertedCompound.id == -1)
            {
                Logger.Info("Forwarding asking from insertion.");
                return insertedCompound;
            }
            else
            {
                response = insertedCompound;
            }
            ElementType compoundType;
            try
            {
                // ElementId cannot be built from a null id, and an id of no element gives no
                // type; both surface as ArgumentNullException here.
                compoundType = document.GetElement(new ElementId(insertedCompound.id)) as ElementType ?? throw new ArgumentNullException(nameof(compoundType));
            }
            // solve the error caused by that the insertion may happen silently and be catched by Unity
            catch (ArgumentNullException e)
            {
                string errorMsg = "Could not load the created object.";
                Logger.Error(errorMsg);
                response.messages.Add(errorMsg);
                // Zero marks failure to the caller, distinct from -1, which means a pending
                // question.
                response.id = 0;
                return response;
            }
            // bind it
            foreach (Element element in selectedElements)
            {
                // Each element receives the type only when it is of its own kind; an element of
                // another kind keeps its type.
                if (element is Wall && compoundType is WallType)
                {
                    (element as Wall).WallType = compoundType as WallType;
                }
                else if (element is Floor && compoundType is FloorType)
                {
                    (element as Floor).FloorType = compoundType as FloorType;
                }
                else if (element is RoofBase && compoundType is RoofType)
                {
                    (element as RoofBase).RoofType = compoundType as RoofType;
                }
                else if (element is Ceiling)
                {
                    // Ceilings and CeilingAndFloor elements are only logged and keep their type;
                    // other categories are skipped silently.
                    Logger.Error("I have no idea how bind compoundStructure to Ceiling, just RoofBase at this moment.");
                }
                else if (element is CeilingAndFloor)
                {
                    Logger.Error("I have no idea how bind compoundStructure to CeilingAndFloor, just RoofBase at this moment.");
                }
            }
            return response;
        }
    }
}
