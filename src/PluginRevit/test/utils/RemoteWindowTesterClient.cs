using Newtonsoft.Json;
using TestRunnerState.shared;

namespace PluginRevit.test.utils
{
    /// <summary>
    /// Class for Pipe connection with udpate sender
    /// </summary>
    class RemoteWindowTesterClient : ITesterClient
    {
        private const string PIPE_NAME = "TestRunner.pipe";
        private const string PROCESS_EXECUTABLE_PATH = "C:\\Program Files\\VALRITRA BIM Plugin\\Diagnostics\\UserTestWindow.exe";
        ProcessHost process;

        /// <summary>
        /// Allows to know if a UI app is installed in the system.
        /// </summary>
        /// <returns></returns>
        public static bool RemoteTesterExists()
        {
            // Only this fixed install path is checked; a viewer installed anywhere else is not
            // detected.
            return System.IO.File.Exists(PROCESS_EXECUTABLE_PATH);
        }

        public RemoteWindowTesterClient()
        {
            start();
        }

        /// <summary>
        /// Start Tester UI first to be sure client listens on pipe
        /// </summary>
        private void start()
        {
            // A new host is started only if none exists or its child process has exited, so a
            // running viewer is reused.
            if (process == null || process.childProcess == null || process.childProcess.HasExited)
            {
                if (process != null)
                {
                    // The old host's pipe is torn down before a new host opens a pipe under the
                    // same name.
                    process.DestroyPipe();
                }
                process = new ProcessHost();
                process.Start(PIPE_NAME, PROCESS_EXECUTABLE_PATH, "");
            }
        }

        /// <summary>
        /// send message as raw string on pipe
        /// </summary>
        /// <param name="message"></param>
        private void sendRawMessage(string message)
        {
            if(process != null)
            {
                process.SendMessageToPipe(message);
            }
            else
            {
                // log in user TMP directory
                string tmpPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Valritra");
                if (!System.IO.Directory.Exists(tmpPath))
                {
                    System.IO.Directory.CreateDirectory(tmpPath);
                }
                // AppendText creates the file if needed and adds one line per message, so output
                // from earlier runs accumulates.
                using (System.IO.StreamWriter writer = System.IO.File.AppendText(System.IO.Path.Combine(tmpPath, "revit-test-runner.txt")))
                {
                    writer.WriteLine(message);
                }
            }
        }

        /// <summary>
        /// Send data through remote pipe
        /// </summary>
        /// <param name="data"></param>
        public void sendUpdate(TesterStateData data)
        {
            // Formatting.None gives a single-line message, unlike the indented JSON file output.
            this.sendRawMessage(data.serializeMessage(Newtonsoft.Json.Formatting.None));
        }
    }
}
