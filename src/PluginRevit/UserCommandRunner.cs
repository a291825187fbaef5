/*
 * Runs material and composition commands against the active Revit document, each inside one
 * transaction that is kept only when the command succeeds. Call PrepareRunner before the run
 * methods so the sample document is opened and passed to Materials and Compositions; otherwise
 * they receive null. Dispose closes that sample document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;

namespace PluginRevit
{
    class UserCommandRunner: IUserCommandRunner, IDisposable
    {
        UIApplication uiApplication;
        Document sampleDocument;
        Document activeDocument;

        public UserCommandRunner(UIApplication uiApplication)
        {
            this.uiApplication = uiApplication;
            this.sampleDocument = null;
            // The active document is captured once at construction, so every transaction targets
            // it even if another document becomes active later.
            this.activeDocument = this.uiApplication.ActiveUIDocument.Document;
        }

        public void PrepareRunner()
        {
            if (sampleDocument == null)
                openSampleDoc();
        }

        private void openSampleDoc()
        {
            string version = uiApplication.Application.VersionNumber;
            string documentLocation = PluginAppData.GetSampleDocumentLocation(version);
            // The document is extracted before it is opened so that the file exists at
            // documentLocation for this Revit version.
            PluginAppData.ExtractSampleDocument(version);
            this.sampleDocument = uiApplication.Application.OpenDocumentFile(documentLocation);
        }

        private UserCommandResult transactionRunner(Func<UserCommandResult> runFunction)
        {
            Transaction trans = new Transaction(this.activeDocument);
            trans.Start("controllerProcess");
            try
            {
                UserCommandResult result = runFunction.Invoke();
                // Only SUCCESS commits; a FAIL, EXISTS or SYSTEM_FAIL result from the command
                // rolls back every change made during the call.
                if (result.status == UserCommandResult.ECommandResult.SUCCESS)
                    trans.Commit();
                else
                    trans.RollBack();
                return result;
            }
            catch (Exception e)
            {
                // An exception rolls back the transaction and is logged, then returned as a
                // SYSTEM_FAIL result carrying its message instead of being rethrown.
                trans.RollBack();
                Logger.Error("Transaction " + e.Message);
                return UserCommandResult.CreateSystemFail().AddMessage(e.Message);
            }
        }

        public UserCommandResult runMaterialInsertTransaction(dynamic data, dynamic options = null)
        {
            Materials materials = new Materials(this.uiApplication, this.sampleDocument);
            return transactionRunner(() => materials.Insert(data, options));
        }

        public UserCommandResult runCompositionInsertTransaction(dynamic data, dynamic options = null)
        {
            Compositions compositions = new Compositions(this.uiApplication, this.sampleDocument);
            return transactionRunner(() => compositions.Insert(data, options));
        }

        public UserCommandResult runCompositionApplyTransaction(dynamic data, dynamic options = null)
        {
            Compositions compositions = new Compositions(this.uiApplication, this.sampleDocument);
            return transactionRunner(() => compositions.Apply(data, options));
        }

        public void Dispose()
        {
            // Only the sample document is disposed; the active document is left open.
            this.sampleDocument?.Dispose();
        }
    }
}
