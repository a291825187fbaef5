/*
 * Builds Revit ribbon tabs, panels and push buttons at startup from INI-style files in a Configs
 * folder beside the plugin, and records which configured ribbon button was last activated.
 * OnStartup parses every file with ParseConfigFile, gathers its [button] sections and keeps the
 * complete ones in the static buttons map by name. The UIElementActivated handler is attached in
 * OnStartup and removed in OnShutdown. It looks up that map to set lastPressed, lastPressedName
 * and lastPressedLang, which stay as static state for other code to read.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Exceptions;
using System.Windows.Interop;
using System.Text.RegularExpressions;

namespace PluginRevit
{
    public class Main : IExternalApplication
    {
        public const string build = "1.001";

        public static string version;

        public static string lastPressedName = "empty";
        public static string lastPressedLang = "cs";
        /// <summary>
        /// Maps each button name to its config section; it is filled in OnStartup and read by the
        /// activation handler. A later section with the same name replaces the earlier one.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> buttons = new Dictionary<string, Dictionary<string, string>>();
        public static Dictionary<string, string> lastPressed;

        public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication uiApp)
        {
            Autodesk.Windows.ComponentManager.UIElementActivated += ComponentManager_UIElementActivated;

            Dictionary<string, Dictionary<string, RibbonPanel>> revitRibbons = new Dictionary<string, Dictionary<string, RibbonPanel>>();

            // Kept static so that other code can read the Revit version number.
            version = uiApp.ControlledApplication.VersionNumber;

            string dllLocation = Assembly.GetExecutingAssembly().Location;
            // root is the DLL path without its extension: X\Tools.dll gives X\Tools, so configs
            // are read from X\Tools/Configs and images from X\Tools/Res.
            string root = dllLocation.Substring(0, dllLocation.LastIndexOf("."));
            string configDir = root + "/Configs";
            string resDir = root + "/Res";

            List<Dictionary<string, string>> allButtons = new List<Dictionary<string, string>>();
            if (Directory.Exists(configDir))
            {
                foreach (string file in Directory.GetFiles(configDir))
                {
                    // If reading a file fails, only the sections it finished before the error are
                    // added.
                    Dictionary<string, List<Dictionary<string, string>>> currentConfig = this.ParseConfigFile(file);
                    if (currentConfig.ContainsKey("button"))
                    {
                        foreach (Dictionary<string, string> btn in currentConfig["button"])
                        {
                            if (btn.ContainsKey("name")) Logger.Info(btn["name"]);
                            allButtons.Add(btn);
                        }
                    }
                }
            }

            string ribbonName = "VALRITRA";
            foreach (Dictionary<string, string> configButton in allButtons)
            {
                // Sections missing any of panel, name, action or text are skipped without a
                // message; the other keys are optional.
                if (configButton.ContainsKey("panel") && configButton.ContainsKey("name") && configButton.ContainsKey("action") && configButton.ContainsKey("text"))
                {
                    // button config uložíme pro další práci
                    buttons[configButton["name"]] = configButton;

                    // Each button chooses its own tab, and one without a ribbon key goes on the
                    // VALRITRA tab.
                    if (configButton.ContainsKey("ribbon"))
                    {
                        ribbonName = configButton["ribbon"];
                    }
                    else
                    {
                        ribbonName = "VALRITRA";
                    }

                    if (!revitRibbons.ContainsKey(ribbonName))
                    {
                        try
                        {
                            // A tab that cannot be created is logged and startup goes on, reading
                            // whatever panels that tab already has.
                            uiApp.CreateRibbonTab(ribbonName);
                        }
                        catch (Autodesk.Revit.Exceptions.ArgumentException e)
                        {
                            Logger.Error(String.Format("uiApp.CreateRibbonTab IXBEDEX; {0}", e.Message));
                        }

                        // Panels already on the tab are cached by name once per tab, so an
                        // existing panel name is reused rather than created again.
                        var panelList = uiApp.GetRibbonPanels(ribbonName);
                        revitRibbons[ribbonName] = new Dictionary<string, RibbonPanel>();
                        var curRevitRibbons = revitRibbons[ribbonName];
                        foreach (RibbonPanel panel in panelList)
                        {
                            curRevitRibbons[panel.Name] = panel;
                        }
                    }

                    if (!revitRibbons[ribbonName].ContainsKey(configButton["panel"]))
                    {
                        // A panel is created the first time a button names it, and later buttons
                        // naming it join the same panel.
                        revitRibbons[ribbonName][configButton["panel"]] = uiApp.CreateRibbonPanel(ribbonName, configButton["panel"]);
                    }

                    if (configButton.ContainsKey("panelTitle"))
                    {
                        // When several buttons of one panel set panelTitle, the last one processed
                        // wins.
                        revitRibbons[ribbonName][configButton["panel"]].Title = configButton["panelTitle"];
                    }

                    // The config name becomes the button's internal name, and action is the class
                    // name, in this DLL, that Revit runs when the button is pressed.
                    PushButtonData btnRevit = new PushButtonData(configButton["name"], configButton["text"], dllLocation, configButton["action"]);

                    if (configButton.ContainsKey("tooltip"))
                    {
                        btnRevit.ToolTip = configButton["tooltip"];
                    }

                    if (configButton.ContainsKey("image"))
                    {
                        // The image is a file name under the Res folder and is used only as the
                        // large icon.
                        btnRevit.LargeImage = new BitmapImage(new Uri(resDir + "/" + configButton["image"]));
                    }

                    if (configButton.ContainsKey("AvailabilityClassName"))
                    {
                        btnRevit.AvailabilityClassName = configButton["AvailabilityClassName"];
                    }

                    if (configButton.ContainsKey("ContextualHelpUrl"))
                    {
                        ContextualHelp contextHelp = new ContextualHelp(ContextualHelpType.Url, configButton["ContextualHelpUrl"]);
                        btnRevit.SetContextualHelp(contextHelp);
                    }

                    revitRibbons[ribbonName][configButton["panel"]].AddItem(btnRevit);
                }
            }

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication uiApp)
        {
            Autodesk.Windows.ComponentManager.UIElementActivated -= ComponentManager_UIElementActivated;

            return Autodesk.Revit.UI.Result.Succeeded;
        }

        private System.Windows.Media.Imaging.BitmapSource GetImage(IntPtr bm)
        {
            return Imaging.CreateBitmapSourceFromHBitmap(bm, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        void ComponentManager_UIElementActivated(object sender, Autodesk.Windows.UIElementActivatedEventArgs e)
        {
            try
            {
                // The type comparison is exact, so subclasses of RibbonButton are ignored.
                if (e.Item.GetType() == typeof(Autodesk.Windows.RibbonButton))
                {
                    // The lookup key is whatever follows the last % in the item id; an id with no
                    // % is used whole.
                    string name = e.Item.Id.ToString().Split('%').Last();
                    // A button not in the map throws KeyNotFoundException, which is caught below,
                    // so all the last-pressed fields keep their earlier values.
                    lastPressed = buttons[name];

                    lastPressedName = name;

                    if (lastPressed.ContainsKey("lang"))
                    {
                        lastPressedLang = lastPressed["lang"];
                    }
                    else
                    {
                        // Each configured button without a lang key resets the language to cs.
                        lastPressedLang = "cs";
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Reads an INI-like file into a map from section name to a list of key/value maps, one map
        /// per occurrence of the section, so repeated [button] headers give one entry each. Lines
        /// before the first header fall under global and are dropped, since a list is only created
        /// when a header is read. Lines that are neither headers nor contain = are ignored.
        /// </summary>
        private Dictionary<string, List<Dictionary<string, string>>> ParseConfigFile(string path)
        {
            // Header lines may have spaces around them, and the section name is trimmed.
            Regex entryPattern = new Regex(@"^\s*\[(.*)\]\s*$");
            Regex entryItemPattern = new Regex(@"^([^=]*)=(.*)");
            string line;
            string currentEntry = "global";
            Dictionary<string, string> currentEntryItem = new Dictionary<string, string>();
            Dictionary<string, List<Dictionary<string, string>>> config = new Dictionary<string, List<Dictionary<string, string>>>();
            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    while (sr.Peek() >= 0)
                    {
                        line = sr.ReadLine();
                        Match entry = entryPattern.Match(line);
                        if (entry.Success)
                        {
                            // Stores the section just finished before starting the next one.
                            if (config.ContainsKey(currentEntry))
                            {
                                config[currentEntry].Add(currentEntryItem);
                            }
                            currentEntry = entry.Groups[1].Value.Trim();
                            currentEntryItem = new Dictionary<string, string>();
                            if (!config.ContainsKey(currentEntry))
                            {
                                config[currentEntry] = new List<Dictionary<string, string>>();
                            }
                        }
                        else
                        {
                            entry = entryItemPattern.Match(line);
                            if (entry.Success)
                            {
                                // The key ends at the first "=": "a=b=c" gives key "a". Literal
                                // "\n" becomes a newline.
                                currentEntryItem[entry.Groups[1].Value.Trim()] = entry.Groups[2].Value.Trim().Replace("\\n", "\n");
                            }
                        }
                    }

                    if (config.ContainsKey(currentEntry))
                    {
                        config[currentEntry].Add(currentEntryItem);
                    }
                }
            }
            catch (Exception e)
            {
                // On any read error the message is logged and the sections finished so far are
                // returned; the section being read at the time is lost.
                Logger.Error(e.Message);
                return config;
            }

            return config;
        }

        /// <summary>
        /// Flattens each section's list into one map, with later occurrences overwriting earlier
        /// keys: [a] x=1 followed by [a] x=2, y=3 gives a with x=2 and y=3. A section whose maps
        /// are all empty gets no entry.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> ConfigPartsMerge(Dictionary<string, List<Dictionary<string, string>>> configSplited)
        {
            Dictionary<string, Dictionary<string, string>> result = new Dictionary<string, Dictionary<string, string>>();

            foreach (KeyValuePair<string, List<Dictionary<string, string>>> entry in configSplited)
            {
                foreach (Dictionary<string, string> entryItem in entry.Value)
                {
                    foreach (KeyValuePair<string, string> entryItemItem in entryItem)
                    {
                        if (!result.ContainsKey(entry.Key))
                        {
                            result[entry.Key] = new Dictionary<string, string>();
                        }
                        result[entry.Key][entryItemItem.Key] = entryItemItem.Value;
                    }
                }
            }

            return result;
        }
    }
}
