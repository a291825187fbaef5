/*
 * Applies the element type whose id Insert returns to the selected walls, floors, roofs and
 * ceilings, and copies parameter bindings from a sample document into the active one. Apply
 * resolves the selection, calls Insert, loads the type from the returned id and assigns it
 * according to each element's class. PrepareProjectParameters scans the sample document's
 * parameter bindings, queues definitions whose names the target document lacks, logs the sample's
 * global parameters, and copies the queued definitions in one CopyElements call. Both methods rely
 * on sampleDoc, document, uiDocument and Logger held elsewhere in the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace PluginRevit
{
    internal partial class Compositions : UserCommand
    {

        /// <summary>
        /// Matches on the definition name alone, scanning every binding in order; a document with
        /// no bindings returns false.
        /// </summary>
        private static bool DoesDocumentContainParameterInParameterBindings(Document doc, string parameterName)
        {
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            // Reset places the iterator before the first entry, so the first MoveNext yields the
            // first binding.
            iterator.Reset();
            while (iterator.MoveNext())
            {
                if (iterator.Key.Name == parameterName)
                {
                    return true;
                }
            }
            return false;
        }

        private void PrepareProjectParameters()
        {
            Logger.Info("Prepare project parameters.");

            Logger.Info("Listing shared parameters from sample document.");
            // Holds ids from sampleDoc, which become the source elements for CopyElements below.
            List<ElementId> ids = new List<ElementId>();

            DefinitionBindingMapIterator iterator = sampleDoc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                Definition definition = iterator.Key;
                InternalDefinition internalDef = null;

                try
                {
                    // A definition that is not an InternalDefinition makes this cast throw; the
                    // error is logged and internalDef stays null.
                    internalDef = (InternalDefinition)definition;
                }
                catch (Exception ex)
                {
                    Logger.Error($"{definition.Name} does not have internal defition. {ex.Message}");
                }

                string message = $"{definition.Name}: definition type {definition.GetType().Name}";
                // Only names absent from the target document are queued, so if three sample names
                // are missing, ids ends up with three entries.
                if (!DoesDocumentContainParameterInParameterBindings(document, definition.Name))
                {
                    message += " (to be copied)";
                    ids.Add(internalDef.Id);  // ids are comming from the sample document.
                }
                Logger.Info(message);
            }

            Logger.Error("Listing global parameters from sample document.");

            // Global parameters are only listed in the log here and are not added to ids.
            ICollection<ElementId> globalParamIds = GlobalParametersManager.GetGlobalParametersOrdered(sampleDoc);
            foreach (ElementId item in globalParamIds)
            {
                if (sampleDoc.GetElement(item) is GlobalParameter globalParameter)
                {
                    InternalDefinition internalDefinition = globalParameter.GetDefinition();
                    string message = $"{internalDefinition.Name}: definition type {internalDefinition.GetType().Name}";
                    Logger.Info(message);
                }
            }

            // Copy parameter definitions from sample to project session.
            try
            {
                // A null transform copies without moving, and null options uses the default copy
                // handling; any failure of the batch is logged below and not rethrown.
                ICollection<ElementId> copiedParameterIds = ElementTransformUtils.CopyElements(
                    sampleDoc, ids, document, null, null
                );

                Logger.Info($"{copiedParameterIds.Count} parameters were successfully copied");
            }
            catch (Exception ex)
            {
                Logger.Error($"Prepare project parameters. {ex.Message}");
            }
        }
        public override UserCommandResult Apply(object data, object options = null)
        {
            ElementSet wallfloors = new ElementSet();
            // The selection is not filtered by kind here; elements of other kinds simply match no
            // branch in the loop below.
            foreach (ElementId i in uiDocument.Selection.GetElementIds())
            {
                wallfloors.Insert(document.GetElement(i));
            }

            // Returning before Insert means an empty selection creates nothing.
            if (wallfloors.IsEmpty)
            {
                string message = "Please select at least one wall/floor/roof.";
                Logger.Error(message);
                return UserCommandResult.CreateFail().AddMessage(message);
            }

            UserCommandResult result = Insert(data, options);

            // Any status other than SUCCESS counts as not created, and that result is returned to the caller
            // unchanged.
            if (result.status != UserCommandResult.ECommandResult.SUCCESS)
            {
                Logger.Info("Insert was not success, forwarding exists or any sort of failure.");
                return result;
            }

            ElementType? type;

            try
            {
                // The as cast yields null when the element is not an ElementType; only
                // ArgumentNullException is caught.
                type = document.GetElement(new ElementId(result.id)) as ElementType;
            }
            catch (ArgumentNullException)
            {
                string message = "Could not load the created object.";
                Logger.Error(message);
                return UserCommandResult.CreateFail().AddMessage(message);
            }

            foreach (Element item in wallfloors)
            {
                // Floor and Ceiling derive from CeilingAndFloor, so they are tested first; the
                // last branch only sees other CeilingAndFloor kinds.
                if (item is Wall)
                {
                    (item as Wall)!.WallType = type as WallType;
                }
                else if (item is Floor)
                {
                    (item as Floor)!.FloorType = type as FloorType;
                }
                else if (item is RoofBase)
                {
                    (item as RoofBase)!.RoofType = type as RoofType;
                }
                else if (item is Ceiling ceiling)
                {
                    // Ceilings are retyped through ChangeTypeId, and only when CanHaveTypeAssigned
                    // allows it.
                    if (ceiling.CanHaveTypeAssigned())
                    {
                        ceiling.ChangeTypeId(type!.Id);
                    }
                }
                else if (item is CeilingAndFloor)
                {
                    Logger.Error("I have no idea how bind compoundStructure to CeilingAndFloor, just RoofBase at this moment.");
                }
            }

            // Success carries the integer id of the type that was assigned.
            return UserCommandResult.CreateSuccess(type!.Id.IntegerValue);
        }
    }
}
