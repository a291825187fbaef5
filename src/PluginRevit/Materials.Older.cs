/*
 * Inserts a Revit material described by a dynamic data object and resolves clashes with an
 * existing material of the same name. Insert first looks for a match through
 * GetByNameAndValritraId using the name and data["id"]. If none is found, it creates a uniquely
 * named material. If one exists, options.action decides the outcome; with no action, the client is
 * asked through a pipe message. On success the material's parameters are filled and it is recorded
 * in allList.
 */
using System;
using System.Windows.Controls;
using System.Windows;

using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;


namespace PluginRevit
{
    class Materials : Controller, IController 
    {
        /// <summary>
        /// Keyed by element Id, so adding the same material twice throws; that exception is caught
        /// and logged in Insert.
        /// </summary>
        public System.Collections.Hashtable allList = new System.Collections.Hashtable();
        private bool allLoaded;
        public Materials(TorlaLin.Form1.Browser browser, ExternalCommandData commandData, EventHandler evHandler, Document sampleDoc)
            : base(browser,commandData,evHandler,sampleDoc)
        {   
             
        }

        /// <summary>
        /// Response id is the material's integer Id on success or reuse, -1 while waiting for the
        /// client's choice, and 0 on failure.
        /// </summary>
        public override ActionResponse Insert(dynamic data, dynamic options = null) {
            var response = new ActionResponse();
            string name = data.nazev;
            Material newMaterial = null;

            try {
                newMaterial = this.GetByNameAndValritraId(name, (int)data["id"], this.document, 50);
                if (newMaterial == null)
                {
                    newMaterial = this.CreateUniqueNamed(name, null, 50);
                }
                else
                {
                    // An action value other than the three handled ones keeps the existing
                    // material, which then gets refilled and recorded below.
                    if (options != null && options.action != null)
                    {
                        string answer = options.action;
                        Logger.Info(answer);
                        if (answer == "createUniqueName") {
                            newMaterial = this.CreateUniqueNamed(name, null, 50);
                        }
                        else if(answer == "overwrite") {
                            this.ClearMaterialParameters(newMaterial);
                        }
                        else if(answer == "getexisting") {
                            response.id = newMaterial.Id.IntegerValue;
                            return response;
                        }
                    }
                    else { 
                        
                        // Sends an EXISTASK message with the existing name through evHandler and
                        // returns -1 without touching the document.
                        var message = new PipeMessage(null);
                        message.command = "EXISTASK";
                        message.subtype = "material";
                        message.data.name = newMaterial.Name.ToString();
                        
                        var newEvent = new Event("sendPipeMessage");
                        newEvent.set("message", message.createPipeString("purejson"));
                        evHandler.trigger(newEvent);
                        
                        response.id = -1;
                        return response;
                    }
                }
            } catch (Exception ex) {
                Logger.Error(ex.Message);
                response.messages.Add(ex.Message);
                response.id = 0;
                return response;
            }
            // Reached when CreateUniqueNamed returns null.
            if (newMaterial == null)
            {
                response.id = 0;
                return response;
            }
            // Failures here are only logged, so the response still carries the material's Id.
            try
            {
                this.FillCommonParameters(newMaterial, data);
                allList.Add(newMaterial.Id, newMaterial);
            }
            catch (Exception ex)
            {
                Logger.Error("FillCommonParameters error");
                Logger.Error(ex.Message);
                Logger.Error(ex.Source.ToString());
                Logger.Error(ex.StackTrace.ToString());
            }
            response.id = newMaterial.Id.IntegerValue;
            return response;
            
        }

        /// <summary>
        /// Errors are logged, not rethrown, so an overwrite still goes on to FillCommonParameters.
        /// </summary>
        public void ClearMaterialParameters(Material material) {
            try {
                material.ParametersMap.Clear();          
            }
            catch (Exception ex)
            {
                Logger.Info("materialclear-failed");
                Logger.Error(ex.Message);
            }

        }
    }
}
