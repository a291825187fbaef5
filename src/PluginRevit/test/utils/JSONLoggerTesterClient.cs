using Newtonsoft.Json;
using System.IO;
using TestRunnerState.shared;

namespace PluginRevit.test.utils
{
    /// <summary>
    /// JSON logger client for test status
    /// </summary>
    class JSONLoggerTesterClient : ITesterClient
    {
        string outputFilePath;

        public JSONLoggerTesterClient(string filename)
        {
            this.outputFilePath = Path.Combine(PluginAppData.GetDataPath(), filename);
        }

        /// <summary>
        /// Write data to the output file
        /// </summary>
        /// <param name="data"></param>
        public void sendUpdate(TesterStateData data)
        {
            string message = data.serializeMessage(Newtonsoft.Json.Formatting.Indented);
            // WriteAllText overwrites the file each time, so it holds only the latest full state,
            // not a history of updates.
            File.WriteAllText(this.outputFilePath, message);
        }
    }
}
