/*
 * Starts a child process whose command line names an optional pipe plus Revit plugin settings, and
 * tears that process down again. Start and Dispose use the pipe and child members inherited from
 * IPCHost.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;

namespace PluginRevit {
    class ProcessHost : IPCHost, IDisposable {

        public bool Start(string pipeId, string clientExecutable = "MultiProcessIPCClient", string additionalCommandLine = "") {
            // Resets the base counters before each launch. With pipeId BrowserPipeName, the
            // command line starts --pipe=BrowserPipeName --lang=…, and the extra arguments go
            // last. A null pipeId creates no pipe, and Start returns true without waiting for a
            // client.
            running = 0;
            checkRunningTime = 0;
            var commandLine = "";
            if (pipeId != null) {
                commandLine += "--pipe=" + pipeId;
                CreatePipe(pipeId);
            }
            commandLine += " --lang=" + Main.lastPressedLang;
            commandLine+=" --pluginapp=revit";
            commandLine += " --pluginappversion=" + Main.version;
            commandLine += " " + additionalCommandLine;
            ProcessStartInfo processStartInfo = new ProcessStartInfo(clientExecutable, commandLine);
            childProcess = Process.Start(processStartInfo);
            return pipeId == null || WaitForClient();
        }

        /// <summary>
        /// Each step has its own try, so a failed kill is logged and the pipe is still destroyed.
        /// </summary>
        public void Dispose() {
            try {
                childProcess.Kill();
            } catch (Exception e) {
                Console.WriteLine(string.Format("Process {0} is Close error: {1}", PipeId, e.Message));
            }
            try {
                DestroyPipe();
                Console.WriteLine(string.Format("Process {0} is Closed", PipeId));
            } catch (Exception e) {
                Console.WriteLine(string.Format("Process {0} is Close error: {1}", PipeId, e.Message));
            }
        }
    }
}
