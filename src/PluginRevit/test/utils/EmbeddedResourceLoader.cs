using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace PluginRevit.test.utils
{
    internal class EmbeddedResourceLoader
    {
        /// <summary>
        /// The pre-defined constant embedded test namespace.
        /// </summary>
        private const string EMBEDDED_RESOURCE_NAMESPACE = "PluginRevit.test.data";

        /// <summary>
        /// Loads an embedded file and returns it as a string.
        /// </summary>
        /// <param name="name">The name of the embedded file</param>
        /// <returns>A string with the file contents.</returns>
        public static string LoadFile(string name)
        {
            // Manifest resource names join the namespace and file name with dots, so "walls.json"
            // is looked up as "PluginRevit.test.data.walls.json".
            string resourcePath = EMBEDDED_RESOURCE_NAMESPACE + "." + name;
            Assembly asm = Assembly.GetExecutingAssembly();

            using (Stream stream = asm.GetManifestResourceStream(resourcePath))
            {
                // GetManifestResourceStream returns null when no resource has that name, and that
                // case falls through to the IOException below.
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            throw new IOException("Test file not found " + name);
        }

        /// <summary>
        /// Loads the requested file as a json object.
        /// </summary>
        /// <param name="name">The name of the file.</param>
        /// <returns></returns>
        public static object LoadJSON(string name)
        {
            // Without a target type, JSON objects and arrays come back as JObject or JArray rather
            // than typed classes.
            return JsonConvert.DeserializeObject(LoadFile(name));
        }

        /// <summary>
        /// Extracts the file from resources and writes it on the disk.
        /// </summary>
        public static void ExtractFile(string name, string destinationPath)
        {
            string resourcePath = EMBEDDED_RESOURCE_NAMESPACE + "." + name;
            Assembly asm = Assembly.GetExecutingAssembly();

            using (Stream stream = asm.GetManifestResourceStream(resourcePath))
            {
                if (stream != null)
                {
                    using (var file = System.IO.File.Create(destinationPath))
                    {
                        stream.CopyTo(file);
                        // Returning inside the using blocks still disposes both streams; only a
                        // missing resource reaches the throw.
                        return;
                    }
                }
            }
            throw new IOException("Resource file not found " + name + ".");
        }

        /// <summary>
        /// Returns the specified stream as an array.
        /// </summary>
        /// <param name="stream">The stream to return as an array.</param>
        /// <returns>An array of bytes as requested by CreateZipPackage.</returns>
        public byte[] ReadAllBytes(Stream stream)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Copies from the stream's current position to its end; this method does not
                // dispose the stream.
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
