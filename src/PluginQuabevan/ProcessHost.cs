/*
 * Starts a child process and links it to this host through a named pipe, using the pipe members
 * inherited from IPCHost. Start creates the pipe before launching the child and then calls
 * WaitForClient. Dispose kills the child and then destroys the pipe.
 */
using System;
using System.IO.Compression;
using System.Security.Principal;
using System.Windows.Forms;
using System.Diagnostics;


namespace PluginQuabevan
{
    class ProcessHost : IPCHost, IDisposable
    {
        public ProcessHost() : base()
        {
        }

        /// <summary>
        /// For Start("BrowserPipeName", exe, "--url=x") the command line is "--pipe=BrowserPipeName
        /// --pluginapp=quabevan --url=x". With a null pipeId, no pipe is created and Start returns
        /// true without waiting.
        /// </summary>
        public Boolean Start(String pipeId, String clientExecutable = "MultiProcessIPCClient", String additionalCommandLine = "")
        {
            running = 0;
            checkRunningTime = 0;

            string commandLine = "";
            if (pipeId != null)
            {
                commandLine += "--pipe=" + pipeId;
                CreatePipe(pipeId);
            }
            commandLine += " --pluginapp=quabevan";
            commandLine = commandLine + " " + additionalCommandLine;

            ProcessStartInfo startInfo = new ProcessStartInfo(clientExecutable, commandLine);
            childProcess = Process.Start(startInfo);

            return (pipeId == null || WaitForClient());
        }

        /// <summary>
        /// Each step has its own try, so a failed Kill still lets the pipe be destroyed; errors
        /// only go to the console.
        /// </summary>
        public void Dispose()
        {
            try
            {
                childProcess.Kill();
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Process {0} is Close error: {1}", PipeId, e.Message));
            }
            try
            {
                DestroyPipe();
                Console.WriteLine(String.Format("Process {0} is Closed", PipeId));
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("Process {0} is Close error: {1}", PipeId, e.Message));
            }
        }

    }

}
