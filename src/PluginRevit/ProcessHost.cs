/*
 * Launches the client executable with the pipe name and plug-in settings on its command line, then
 * waits for it to connect through the inherited IPCHost logic; Dispose kills the child and closes
 * the pipe.
 */
using System;
using System.IO.Pipes;
using System.Diagnostics;

namespace PluginRevit
{
    internal  class ProcessHost : IPCHost, IDisposable
    {
        

        public ProcessHost() :base()
        {
        }

        public bool Start(string pipeId, string clientExecutable = "MultiProcessIPCClient", string additionalCommandLine = "")
        {
            // Resets the watcher's stage and elapsed time so each Start gets a fresh 30-second
            // window.
            running = 0;
            checkRunningTime = 0;
            string arguments = "";
            if (pipeId != null)
            {
                // With pipeId "p1" the arguments begin "--pipe=p1 --lang=", followed by the other
                // options and the extra text.
                arguments += "--pipe=" + pipeId;
                CreatePipe(pipeId);
            }
            arguments += " --lang=" + Main.lastPressedLang;
            arguments += " --pluginapp=revit";
            arguments += " --pluginappversion=" + Main.version;
            arguments += " " + additionalCommandLine;
            ProcessStartInfo startInfo = new ProcessStartInfo(clientExecutable, arguments);

            try
            {
                childProcess = Process.Start(startInfo);
            }
            catch(Exception e)
            {
                Autodesk.Revit.UI.TaskDialog.Show("Error", e.Message);
                // A failed launch shows the error, disposes to release the pipe created above, and
                // returns false without waiting.
                Dispose();
                return false;
            }
            return WaitForClient();
        }

        public void Dispose()
        {

            try
            {
                if (childProcess != null)
                {
                    childProcess.Kill();
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(string.Format("Process {0} is Close error: {1}", PipeId, e.Message));
            }

            // Pipe cleanup runs in its own try, so it still happens when Kill throws, for example
            // on a process that has already exited.
            try
            {
                DestroyPipe();
                Console.WriteLine(string.Format("Process {0} is Closed", PipeId));
            }catch(Exception e)
            {
                Console.WriteLine(string.Format("Process {0} is Close error: {1}", PipeId, e.Message));
            }
        }
    }
}
