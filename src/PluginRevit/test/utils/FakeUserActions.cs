using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;

namespace PluginRevit.test.utils
{
    /// <summary>
    /// Class used to list down all the methods of Revit that can be put in test code.
    /// </summary>
    class FakeUserActions
    {
        /// <summary>
        /// Function to select all instances of a specific design element in revit.
        /// It uses the C# generic type, for explanation on the topic see: https://www.geeksforgeeks.org/generics-in-c-sharp/
        /// For a list and description of types, see: https://docs.microsoft.com/en-us/dotnet/api/autodesk.revit.db.element
        /// Use this function as a helper in order to reuse it to setup your document.
        /// </summary>
        /// <typeparam name="ElType">The type of the element to be selected by Revit.</typeparam>
        /// <param name="uidoc">The Revit User Interface for document manipulation.</param>
        /// <param name="silent">Does not produce UI dialog messages if the setting is set to true; default is true.</param>
        /// <returns></returns>
        public static int SelectAllOfType<ElType>(UIDocument uidoc, bool silent = true)
        {
            // WhereElementIsNotElementType keeps placed instances only, so type definitions are
            // never selected or counted.
            FilteredElementCollector collector = new FilteredElementCollector(uidoc.Document).WhereElementIsNotElementType();
            ICollection<ElementId> selection = new List<ElementId>();

            foreach (Element el in collector)
            {
                // The type test also matches subclasses, so a base type such as CeilingAndFloor
                // takes in every element derived from it.
                if (el is ElType)
                {
                    selection.Add(el.Id);
                }
            }
            // The current selection is replaced even when the list is empty, which clears whatever
            // was selected before.
            uidoc.Selection.SetElementIds(selection);
            if (!silent && (selection.Count == 0))
            {
                TaskDialog.Show("Revit", "No element of type " + typeof(ElType).Name + " have been selected!");
            }
            return selection.Count;
        }
    }
}
