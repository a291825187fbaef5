/*
 * Builds folder and file paths for the plugin under the user's roaming application data folder,
 * creating each folder when it is requested, and copies embedded sample Revit documents out of the
 * assembly. Every getter except GetBasePath builds on GetBasePath or GetDataPath, so calling it
 * also creates the folders above it. Sample documents are named by version and extracted into the
 * data folder.
 */
using System;
using System.Collections.Generic;

namespace PluginRevit
{
    public class PluginAppData
    {

        private const string PLUGIN_NAME = "VALRITRA BIM Plugin";

        public static string GetBasePath()
        {
            string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), PLUGIN_NAME);
            // CreateDirectory does nothing when the folder already exists, so each call can create
            // it without checking first.
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        public static string GetFamilyPath()
        {
            string path = System.IO.Path.Combine(GetBasePath(), "families");
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        public static string GetDataPath()
        {
            string path = System.IO.Path.Combine(GetBasePath(), "Revit");
            System.IO.Directory.CreateDirectory(path);
            return path;

        }

        public static string GetLogPath()
        {
            // Only the folders are created here; the log file itself is left to whatever writes
            // it.
            string path = System.IO.Path.Combine(GetDataPath(), "revit-log.txt");
            return path;
        }

        public static string GetDataPickerPath()
        {
            string path = System.IO.Path.Combine(GetDataPath(), "data-picker");
            System.IO.Directory.CreateDirectory(path);
            return path;

        }

        /// <summary>
        /// return location of sample document in appropriate revit version
        /// </summary>
        public static string GetSampleDocumentLocation(string version)
        {
            string fileName = "sample" + version + ".rvt";
            return System.IO.Path.Combine(GetDataPath(), fileName);
        }

        /// <summary>
        /// write sample document to specific version path
        /// </summary>
        public static void ExtractSampleDocument(string version)
        {
            string fileName = "sample" + version + ".rvt";
            // Manifest resource names join namespace, folder and file with dots; a missing
            // resource gives a null stream, handled below.
            string resourceName = "PluginRevit.samples." + fileName;
            // Built from the same name as GetSampleDocumentLocation, so version "23" writes
            // sample23.rvt exactly where that method later points.
            string outputPath = PluginAppData.GetSampleDocumentLocation(version);

            using (System.IO.Stream inputStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (inputStream == null)
                {
                    throw new System.IO.IOException("Resource file not found " + fileName + ".");
                }
                else
                {
                    try
                    {
                        // File.Create overwrites an existing sample; copy errors are only logged,
                        // so the caller gets no exception and may be left with a partial file.
                        using (System.IO.Stream outputStream = System.IO.File.Create(outputPath))
                        {
                            inputStream.CopyTo(outputStream);
                        }
                    } catch (Exception exc)
                    {
                        Logger.Error("ExtractSampleDocument: " + exc.Message);
                    }
                }
            }
        }
    }
}
