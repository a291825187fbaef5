/*
 * Loads the WIN_TEST.rfa family from the user's application-data folder into the active document
 * inside a manual transaction. It logs the parameters of the family and of its first symbol, and
 * sets one parameter on that symbol to 333 mm. After committing, it asks Revit to let the user
 * place the symbol. A missing file or an exception rolls the transaction back and returns Failed,
 * or Cancelled when the user cancels the operation.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using System.Linq;

namespace PluginRevit
{
  [Transaction(TransactionMode.Manual)]
  class LoadFamily : IExternalCommand
  {
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
      UIApplication uiApp = commandData.Application;
      UIDocument uiDoc = uiApp.ActiveUIDocument;
      Application app = uiApp.Application;
      Document dbDoc = uiDoc.Document;

      // Start a new transaction.

      Transaction transaction = new Transaction(dbDoc);
      transaction.Start("loadFamily");

      try
      {
        string name = "WIN_TEST";
        string ext = "rfa";

        // For example, this gives the roaming ApplicationData folder joined with "VALRITRA BIM
        // Plugin/families".
        string path = System.IO.Path.Combine(System.Environment.GetFolderPath(
          System.Environment.SpecialFolder.ApplicationData),
          "VALRITRA BIM Plugin/families");
        
        string familyFile = System.IO.Path.Combine(path, name + "." + ext);
        Family family = null;


        // family starts null, so the family is loaded from the file here, or taken from the
        // project when it is already loaded there.
        if (null == family)
        {
          if (!System.IO.File.Exists(familyFile))
          {
            Logger.Error(string.Format( "Please ensure that the sample table family file '{0}' exists in '{1}'.",
              name, path ));

            // The transaction is rolled back here because it has already started and nothing will
            // commit it on this path.
            transaction.RollBack();
            return Result.Failed;
          }
          if (!dbDoc.LoadFamily(familyFile, out family))
          {
            // The lookup matches on the family name "WIN_TEST". If no family matches, family stays
            // null, the loop below throws, and the general catch returns Failed.
            family = new FilteredElementCollector(dbDoc).OfClass(typeof(Family)).FirstOrDefault(e => e.Name == name) as Family;
          }
        }

        // Retrieve the family's first symbol.

        FamilySymbol symbol = null;

        foreach (Parameter item in family.Parameters)
        {
          Logger.Info(item.Definition.Name);
        }
        Logger.Info("_______________");

        // Only the first symbol is handled, because the loop ends with a break after one pass.
        foreach (ElementId id in family.GetFamilySymbolIds())
        {
          symbol = dbDoc.GetElement(id) as FamilySymbol;
          Logger.Info(symbol.Name);
          Logger.Info("---");
          foreach (Parameter item in symbol.Parameters)
          {
            Logger.Info(item.Definition.Name);
            if (item.IsShared)
            {
              Logger.Info(item.GUID.ToString());
            }
            Logger.Info(item.Id.ToString());
            Logger.Info(item.StorageType.ToString());
            Logger.Info(item.UserModifiable.ToString());
            Logger.Info("---");
            if (item.Id.IntegerValue == -1001300) // id линии высоты 
            {
              // The 333 mm value is converted to Revit internal units before Set, since parameters
              // store internal values.
              item.Set( ApiBridge.ConvertToInternalUnits( 333, "mm" ) );
            }
          }
          break;
        }

        transaction.Commit();

        // The placement request is made after the commit, and only when the family had at least
        // one symbol.
        if (null != symbol)
        {
          // Ask the user to select a location to place the table.

          uiDoc.PostRequestForElementTypePlacement(symbol);
        }
        return Result.Succeeded;
      }
      catch (Autodesk.Revit.Exceptions.OperationCanceledException e)
      {
        message = e.Message;

        // Rollback is attempted only on a transaction that has started, because it is pointless
        // otherwise.
        if (transaction.HasStarted())
        {
          transaction.RollBack();
        }

        return Result.Cancelled;
      }
      catch (System.Exception e)
      {
        message = e.Message;

        if (transaction.HasStarted())
        {
          transaction.RollBack();
        }

        return Result.Failed;
      }
    }
  }
}
