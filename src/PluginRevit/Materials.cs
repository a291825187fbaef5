using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections;
using System;
namespace PluginRevit;

internal partial class Materials : UserCommand
{

    bool allLoaded = false;
    public Hashtable allList = new Hashtable();
    public Materials(UIApplication uiApplication, Autodesk.Revit.DB.Document sampleDoc) : base(uiApplication, sampleDoc) {
    }

    public override UserCommandResult Insert(dynamic data, dynamic? options = null)
    {
        UserCommandResult result = new UserCommandResult(UserCommandResult.ECommandResult.FAIL);
        string name = ((string)data.nazev).Trim();
        Autodesk.Revit.DB.Material material = null;
        try
        {
            material = GetByNameAndValritraId(name, (int)data["id"], document);
            if (material == null)
            {
                material = CreateUniqueNamed(name);
            }
            else
            {
                // Any other action value keeps the existing material and refills it below without
                // clearing it first.
                if (options != null && options.action != null)
                {
                    string answer = (string)options.action;
                    Logger.Info(answer);
                    if (answer == "createUniqueName") //vytvorit s unikatnim nazvem
                    {
                        material = CreateUniqueNamed(name);
                    }
                    else if (answer == "overwrite") //vymazat parametry
                    {
                        // Fills the same material again below after clearing it.
                        ClearMaterialParameters(material);
                    }
                    else if (answer == "getexisting") //navazat
                    {
                        // Links to the existing material as it is, without filling the common
                        // parameters.
                        return UserCommandResult.CreateSuccess((int)material.Id.Value);
                    }
                }
                else
                {
                    // With no action chosen, nothing is changed, so the caller can ask which
                    // action to take.
                    return UserCommandResult.CreateExists();
                }

            }


        }
        catch (Exception ex)
        {
            Logger.Error(ex.Message);
            return UserCommandResult.CreateFail().AddMessage(ex.Message);

        }

        if (material == null)
        {
            return UserCommandResult.CreateFail();
        }
        else
        {
            try
            {
                FillCommonParameters(this, material, data);
                allList.Add(material.Id, material);
            }
            catch (Exception ex)
            {
                Logger.Error("FillCommonParameters error");
                Logger.Error(ex.Message);
                Logger.Error(ex.Source.ToString());
                Logger.Error(ex.StackTrace.ToString());
            }


            return UserCommandResult.CreateSuccess((int)material.Id.Value);
        }
    }


    public void ClearMaterialParameters(Autodesk.Revit.DB.Material material)
    {
        try
        {
            material.ParametersMap.Clear();
        }
        catch (Exception ex)
        {
            // A clear failure is only logged, so the overwrite still goes on.
            Logger.Info("materialclear-failed");
            Logger.Error(ex.Message);
        }
    }
}
