/*
 * Builds Revit ribbon tabs, panels and push buttons at startup from INI-style files in a "Configs"
 * folder beside the add-in assembly, and records which of those buttons was last activated.
 * OnStartup deletes the old log, parses every config file through ParseConfigFile, and registers
 * each complete "button" section in the static buttons map by name before adding it to a ribbon
 * panel. A ComponentManager handler, subscribed at startup and removed at shutdown, looks
 * activated ribbon buttons up in that map and sets the lastPressed fields.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Windows;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;


namespace PluginRevit
{
    public class Main : IExternalApplication
    {
        public const string build = "1.001";
        public static string version = "2024";
        /// <summary>
        /// These defaults stay until a button found in the buttons map is activated.
        /// </summary>
        public static string lastPressedName = "empty";
        public static string lastPressedLang = "cs";
        /// <summary>
        /// Null until the first activation of a known button.
        /// </summary>
        public static Dictionary<string, string> lastPressed;
        /// <summary>
        /// Keyed by each button's "name"; a later entry with the same name replaces an earlier one.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> buttons = new Dictionary<string, Dictionary<string, string>>();


        public Result OnStartup(UIControlledApplication uiApp)
        {

            // Runs before any Logger call below.
            RemoveLogFile();
            // Replaces the "2024" default with the running Revit version number.
            version = uiApp.ControlledApplication.VersionNumber;
            Logger.Info("Version " + version);

            ComponentManager.UIElementActivated += ComponentManager_UIElementActivated;
            // Tab name to panel name to panel, so each tab's existing panels are queried only once
            // and then reused.
            Dictionary<string, Dictionary<string, RibbonPanel>> panels = new Dictionary<string, Dictionary<string, RibbonPanel>>();
            // Also passed as the assembly path of every PushButtonData, so each "action" must name
            // a class in this assembly.
            string dllLocation = Assembly.GetExecutingAssembly().Location;
            string addinFolder = new FileInfo(dllLocation).Directory.FullName;
            string configFolder = Path.Combine(addinFolder, "Configs");
            string resourceFolder = Path.Combine(addinFolder, "Resources");

            List<Dictionary<string, string>> buttonList = new List<Dictionary<string, string>>();

            string ribbon;

            // Without a Configs folder no buttons are created and startup still succeeds.
            if (Directory.Exists(configFolder))
            {
                // Files are not filtered by extension, so every file in the folder is parsed.
                foreach (string file in Directory.GetFiles(configFolder))
                {

                    Dictionary<string, List<Dictionary<string, string>>> configPart = ParseConfigFile(file);
                    // Filter only button parts ( there can be also tooltips )
                    if (configPart.ContainsKey("button"))
                    {
                        // Each [button] section in a file yields one dictionary here.
                        foreach (Dictionary<string, string> b in configPart["button"])
                        {
                            if (b.ContainsKey("name")) Logger.Info(b["name"]);
                            buttonList.Add(b);
                        };
                    };
                };
            };

            foreach (var button in buttonList)
            {
                // Entries missing any of these four keys are skipped without a log message.
                if (button.ContainsKey("panel") && button.ContainsKey("name") && button.ContainsKey("action") && button.ContainsKey("text"))
                {
                    buttons[button["name"]] = button;
                    if (button.ContainsKey("ribbon"))
                    {
                        ribbon = button["ribbon"];
                    }
                    else
                    {
                        // Tab used when a button names no "ribbon".
                        ribbon = "VALRITRA";
                    }
                    if (!panels.ContainsKey(ribbon))
                    {
                        // The call throws when the tab already exists; the error is logged and the
                        // existing tab's panels are loaded next.
                        try { uiApp.CreateRibbonTab(ribbon); } catch (Autodesk.Revit.Exceptions.ArgumentException a) { Logger.Error("uiApp.CreateRibbonTab IXBEDEX; " + a.Message); }

                        // Existing panels are collected so a panel already on the tab is reused
                        // rather than created again.
                        List<RibbonPanel> panelList = uiApp.GetRibbonPanels(ribbon);
                        panels[ribbon] = new Dictionary<string, RibbonPanel>();
                        foreach (RibbonPanel p in panelList)
                        {
                            panels[ribbon][p.Name] = p;
                        };

                    }


                    if (!panels[ribbon].ContainsKey(button["panel"]))
                    {
                        panels[ribbon][button["panel"]] = uiApp.CreateRibbonPanel(ribbon, button["panel"]);
                    }
                    // Set once per button, so the last button for a panel that carries panelTitle
                    // decides the title.
                    if (button.ContainsKey("panelTitle"))
                    {
                        panels[ribbon][button["panel"]].Title = button["panelTitle"];
                    }

                    var buttonData = new PushButtonData(button["name"], button["text"], dllLocation, button["action"]);

                    if (button.ContainsKey("tooltip"))
                    {
                        buttonData.ToolTip = button["tooltip"];
                    };
                    if (button.ContainsKey("image"))
                    {
                        // Path.Combine returns the image value unchanged when it is an absolute
                        // path; otherwise it is resolved inside Resources.
                        buttonData.LargeImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(Path.Combine(resourceFolder, button["image"])));
                    }

                    if (button.ContainsKey("AvailabilityClassName"))
                    {
                        buttonData.AvailabilityClassName = button["AvailabilityClassName"];
                    }

                    if (button.ContainsKey("ContextualHelpUrl"))
                    {
                        ContextualHelp contextHelp = new ContextualHelp(ContextualHelpType.Url, button["ContextualHelpUrl"]);
                        buttonData.SetContextualHelp(contextHelp);
                    }

                    // Added only after every optional property is set on the data.
                    panels[ribbon][button["panel"]].AddItem(buttonData);

                }
            }

            // Returned even when no config was found or some sections were skipped.
            return Result.Succeeded;
        }

        public void RemoveLogFile()
        {
            string pathToWrite = PluginAppData.GetLogPath();

            if (!File.Exists(pathToWrite))
            {
                return;
            }
            // delete log file

            try
            {
                File.Delete(pathToWrite);
            }
            catch (Exception e)
            {
                // The failure is logged and not rethrown, so startup continues.
                Logger.Error("RemoveLogFile " + e.Message);
            }
        }

        public Result OnShutdown(UIControlledApplication uiApp)
        {
            ComponentManager.UIElementActivated -= ComponentManager_UIElementActivated;
            return Result.Succeeded;
        }
        /// <summary>
        /// Wraps a GDI bitmap handle as a WPF BitmapSource covering the whole image.
        /// </summary>
        private System.Windows.Media.Imaging.BitmapSource GetImage(IntPtr bm)
        {
            return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
              bm, IntPtr.Zero, System.Windows.Int32Rect.Empty,
              System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
        }

        private void ComponentManager_UIElementActivated(object sender, UIElementActivatedEventArgs e)
        {
            try
            {
                // Exact type match, so subclasses of RibbonButton are ignored.
                if (e != null && e.Item != null && e.Item.GetType() == typeof(RibbonButton))
                {
                    // The text after the last '%' is taken as the button name; an Id
                    // "a%b%MyButton" gives "MyButton", which matches a key in buttons.
                    string name = e.Item.Id.ToString().Split('%').Last();
                    // An unknown name throws here; the catch below swallows it and leaves the
                    // previous lastPressed values unchanged.
                    lastPressed = buttons[name];
                    lastPressedName = name;
                    if (lastPressed.ContainsKey("lang"))
                    {
                        lastPressedLang = lastPressed["lang"];
                    }
                    else
                    {
                        lastPressedLang = "cs";
                    }


                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns section name mapped to a list of key/value dictionaries, one per occurrence of
        /// that header in the file. Key/value lines before the first header are dropped, because
        /// "global" is never a key in config when that first part would be stored.
        /// </summary>
        Dictionary<string, List<Dictionary<string, string>>> ParseConfigFile(string path)
        {
            // A line holding only text between square brackets is a section header. The match is
            // greedy, so "[a] [b]" names a section "a] [b".
            Regex partNameRegexp = new Regex(@"^\s*\[(.*)\]\s*$");
            // The key ends at the first '=': "a=b=c" gives key "a" and value "b=c".
            Regex keyValueRegexp = new Regex(@"^([^=]*)=(.*)");
            string line;
            string partName = "global";
            Dictionary<string, string> part = new Dictionary<string, string>();
            Dictionary<string, List<Dictionary<string, string>>> config = new Dictionary<string, List<Dictionary<string, string>>>();

            try
            {
                using (StreamReader sr = new StreamReader(path))
                {


                    while (sr.Peek() >= 0)
                    {
                        line = sr.ReadLine();
                        Match match = partNameRegexp.Match(line);
                        if (match.Success)
                        {
                            // The previous section's dictionary is stored only when the next
                            // header is reached.
                            if (config.ContainsKey(partName))
                            {
                                config[partName].Add(part);
                            }


                            // A repeated header name appends another dictionary to the same list
                            // instead of merging.
                            partName = match.Groups[1].Value.Trim();
                            part = new Dictionary<string, string>();


                            if (!config.ContainsKey(partName))
                            {
                                config[partName] = new List<Dictionary<string, string>>();
                            };
                        }
                        else
                        {
                            match = keyValueRegexp.Match(line);
                            if (match.Success)
                            {
                                // Key and value are trimmed and a literal backslash-n becomes a
                                // newline; a repeated key in one section overwrites, and lines
                                // without '=' are ignored.
                                part[match.Groups[1].Value.Trim()] = match.Groups[2].Value.Trim().Replace("\\n", "\n");
                            };
                        };
                    }
                    // Flushes the last section, which no following header would store.
                    if (config.ContainsKey(partName))
                    {
                        config[partName].Add(part);
                    }
                }
            }
            catch (Exception e)
            {
                // On a read error the sections already stored are returned, without the one being
                // read.
                Logger.Error(e.Message);
            }
            return config;
        }

        /// <summary>
        /// Flattens each section's list into one dictionary, later occurrences overwriting earlier
        /// keys: two [tooltip] parts {a=1} and {a=2, b=3} give {a=2, b=3}. A section whose parts
        /// are all empty gets no entry.
        /// </summary>
        Dictionary<string, Dictionary<string, string>> ConfigPartsMerge(Dictionary<string, List<Dictionary<string, string>>> configSplited)
        {
            Dictionary<string, Dictionary<string, string>> configMerged = new Dictionary<string, Dictionary<string, string>>();
            foreach (KeyValuePair<string, List<Dictionary<string, string>>> e in configSplited)
            {
                foreach (Dictionary<string, string> partOfKey in e.Value)
                {
                    foreach (KeyValuePair<string, string> kv in partOfKey)
                    {
                        if (!configMerged.ContainsKey(e.Key))
                        {
                            configMerged[e.Key] = new Dictionary<string, string>();
                        }
                        configMerged[e.Key][kv.Key] = kv.Value;
                    };
                };
            };

            return configMerged;
        }
    }
}
