/*
 * Reads the installed plug-in's DisplayVersion from its uninstall entry under HKEY_CURRENT_USER
 * and shortens it to a major.minor string; Get chains the read and the parse.
 */
using System.Text.RegularExpressions;

namespace PluginRevit
{
    public class PluginVersion
    {
        const string subKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\VALRITRA BIM Plug-in";
        const string valueName = "DisplayVersion";

        public static string readRegistryVersion()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subKey))
                {
                    if (key != null)
                    {
                        string displayVersion = (string)key.GetValue(valueName);
                        if (displayVersion != null)
                        {
                            return displayVersion;
                        }
                    }
                }
            }
            catch { }
            // A missing key, a missing value or any registry error gives null, which parseVersion
            // turns into an empty string.
            return null;
        }

        public static string parseVersion(string displayVersion)
        {
            var version = "";
            if (displayVersion == null)
            {
                return version;
            }
            Regex r = new Regex(@"([0-9]+)\.00\.00\.([0-9]+)");
            Match m = r.Match(displayVersion);
            if (m.Success)
            {
                int appMajor = int.Parse(m.Groups[1].Value);
                int appMinor = int.Parse(m.Groups[2].Value);
                version = $"{appMajor}.{appMinor}";
            }
            return version;
        }

        public static string Get()
        {
            return parseVersion(readRegistryVersion());
        }
    }
}
