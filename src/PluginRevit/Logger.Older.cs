/*
 * Static Info, Error and Warning put a one-letter prefix on a message and pass it to
 * LogRawMessage. With DEBUG_MODE set, messages go through a lazily created singleton to a
 * ProcessHost pipe. That process is restarted whenever its child process has exited. Without
 * DEBUG_MODE, each message is appended as one line to a log file in a folder under the temp path,
 * and no instance is created.
 */
using System.IO;
using System.Reflection;

namespace PluginRevit
{
    class Logger
    {
        public static bool DEBUG_MODE = false;

        static volatile Logger instance = null;
        static object syncThread = new object();

        private ProcessHost process = null;

        private Logger()
        {
            if (DEBUG_MODE)
            {
                start();
            }
        }

        private void start()
        {
            if (process == null || process.childProcess.HasExited)
            {
                if (process != null)
                {
                    process.DestroyPipe();
                }

                string libLocation = Assembly.GetExecutingAssembly().Location;
                // Cuts the file name off the assembly path, leaving its folder without a trailing
                // backslash; the ConsoleDebugger executable is looked for in that folder.
                libLocation = libLocation.Substring(0, libLocation.LastIndexOf("\\"));

                process = new ProcessHost();

                process.Start("DebugLogger.pipe", libLocation + "\\ConsoleDebugger", "");
            }
        }

        static void LogRawMessage(string message)
        {
            if (DEBUG_MODE)
            {
                Instance.process.SendMessageToPipe(message);
            }
            else
            {
                string appFolder = Path.Combine(Path.GetTempPath(), "Valritra");
                if (!Directory.Exists(appFolder))
                {
                    Directory.CreateDirectory(appFolder);
                }
                // AppendText creates the file when it is absent, and the writer is disposed after
                // each message.
                using (StreamWriter w = File.AppendText(Path.Combine(appFolder, "revit-log.txt")))
                {
                    w.WriteLine(message);
                }
            }
        }

        static public void Info(string message)
        {
            LogRawMessage("I " + message);
        }

        static public void Error(string message)
        {
            LogRawMessage("E " + message);
        }

        static public void Warning(string message)
        {
            LogRawMessage("W " + message);
        }

        static Logger Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncThread)
                    {
                        // The second check stops two threads that both saw null from each building
                        // an instance.
                        if (instance == null)
                        {
                            instance = new Logger();
                        }
                    }
                }
                else
                {
                    // An existing instance re-checks its process on every access, so a logger
                    // process that has exited is started again before the next debug message.
                    if (DEBUG_MODE)
                    {
                        instance.start();
                    }                    
                }

                return instance;
            }
        }
    }
}
