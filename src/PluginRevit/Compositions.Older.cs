/*
 * Declares part of the Compositions controller, whose constructor hands the browser, command data,
 * event handler and sample document to the Controller base and builds a Materials helper.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using System;
using Autodesk.Revit.DB.Electrical;
using EventHandler = PluginRevit.RevitEvent.EventHandler;
using Autodesk.Revit.Attributes;
using System.Windows;
using Material = Autodesk.Revit.DB.Material;
using Pridarex.RevitWindows;

namespace PluginRevit
{
	internal partial class Compositions : Controller, IController
	{
		Materials materialManager;

		public Compositions(Browser browser, ExternalCommandData commandData, EventHandler evHandler,
			Autodesk.Revit.DB.Document sampleDoc) : base(browser, commandData, evHandler, sampleDoc)
		{
			// The helper gets the same four arguments as the base constructor.
			materialManager = new Materials(browser, commandData, evHandler, sampleDoc);
		}
	}
}
