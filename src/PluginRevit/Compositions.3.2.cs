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
                // ElementId cannot be built from a null id, so a missing result surfaces as
                // ArgumentNullException here.
                compoundType = document.GetElement(new ElementId(insertedCompound.id)) as ElementType;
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
                // Each element receives the type cast to its own kind; if the new type is another
                // kind, the cast yields null.
                if (element is Wall)
                {
                    (element as Wall).WallType = compoundType as WallType;
                }
                else if (element is Floor)
                {
                    (element as Floor).FloorType = compoundType as FloorType;
                }
                else if (element is RoofBase)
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
