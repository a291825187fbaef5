/*
 * Launches an external browser process and relays its pipe messages to Revit. Execute registers
 * the event handlers, creates an external event and a semaphore, and starts the child with a
 * catalogue URL built from Main's last pressed language and groups. It then hands the pipe to a
 * background loop. For each incoming message the loop stores it in lastPipeMessage, raises the
 * external event so EventStarter runs on Revit's thread, blocks on the semaphore and writes
 * starter.response back to the pipe. Messages are therefore handled one at a time.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using Microsoft.Win32;

using System;
using System.Reflection;
using Autodesk.Revit.Attributes;
using System.Threading;

namespace PluginRevit {
    [Transaction(TransactionMode.Manual)]
    class Browser : IExternalCommand {
        public ExternalCommandData commandData;
        public EventHandler evHandler;
        private ProcessHost process;
        private bool running = true;
        private Semaphore semaphore;
        private EventStarter starter;
        private ExternalEvent externalEvent;

        /// <summary>
        /// The last message read from the pipe; EventStarter answers it on Revit's thread.
        /// </summary>
        public string lastPipeMessage;

        public static string browserPath;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            this.commandData = commandData;
            evHandler = new EventHandler();
            evHandler.on("sendPipeMessage", onSendPipeMessage);
            evHandler.on("error", onError);

            // Initial count 0 and maximum 1, so each WaitOne in the loop blocks until a single
            // Release. The semaphore is passed to the starter so the two threads can hand off.
            semaphore = new Semaphore(0, 1);
            starter = new EventStarter(semaphore);
            starter.setCommandData(commandData);
            starter.setBrowserReference(this);
            externalEvent = ExternalEvent.Create(starter);

            process = new ProcessHost();

            string libPath = Assembly.GetExecutingAssembly().Location;
            // Strips the extension, so a location of C:\x\Plugin.dll becomes C:\x\Plugin, the
            // folder that cefsimple.exe is started from.
            libPath = libPath.Substring(0, libPath.LastIndexOf("."));
            browserPath = libPath;
            var parameters = "https://catalogue.example/www/bimplugin/?os=win&build=1.001&defaultlang=" + Main.lastPressedLang;
            // The groups parameter is appended only when the last pressed entry carried it.
            if (Main.lastPressed.ContainsKey("groups")) {
                parameters += "&groups=" + Main.lastPressed["groups"];
            }
            // A failed Start is only logged. The loop below checks process.validConnection before
            // it reads anything.
            if (!process.Start("BrowserPipeName", browserPath + "\\cefsimple.exe", "--url=\"" + parameters + "\"")) {
                Logger.Error("process.Start, probably CreatePipe.");
            }
            // The loop waits for Revit to run each message, so it must not hold Revit's thread.
            new Thread(BrowserMessageCommunicationLoop).Start();
            return Result.Succeeded;
        }

        /// <summary>
        /// Polls the child every 500 ms and clears running once the process handle is null or the
        /// process has exited. It also returns if running is cleared elsewhere.
        /// </summary>
        public void CheckIfBrowserIsRunning() {
            while (running) {
                if (process.childProcess == null || (process.childProcess != null && process.childProcess.HasExited)) {
                    Logger.Info("process failed");
                    running = false;
                    break;
                }
                Thread.Sleep(500);
            }
        }

        public void BrowserMessageCommunicationLoop() {
            Logger.Info("message loop started");
            if (!process.validConnection) {
                Logger.Info("message loop ended - invalid connection");
                return;
            }
            string received = null;
            running = true;
            // Runs until a read from the pipe fails.
            while (process.RecieveMessageFromPipe(ref received)) {
                Logger.Info("Message of " + received.Length + " chars incomming.");
                lastPipeMessage = received;
                // Raise queues the starter for Revit. WaitOne then parks this thread until the
                // semaphore is released, so starter.response is not read before that handoff.
                externalEvent.Raise();
                semaphore.WaitOne();
                process.SendMessageToPipe(starter.response);
            }
            Logger.Info("message loop ended");
        }

        /// <summary>
        /// Sends msg in purejson form and returns the first reply read. If that read fails, the
        /// PipeMessage is built from whatever received holds after the call.
        /// </summary>
        public PipeMessage getBrowserResponse(PipeMessage msg) {
            process.SendMessageToPipe(msg.createPipeString("purejson"));
            string received = null;
            while (process.RecieveMessageFromPipe(ref received)) {
                Logger.Info("getBrowserResponse");
                Logger.Info(received);
                return new PipeMessage(received);
            }
            return new PipeMessage(received);
        }

        /// <summary>
        /// Title and message keep their defaults when the event lacks the key or get throws.
        /// </summary>
        public void onError(Event ev) {
            var title = "Chyba";
            var message = "Došlo k neočekávané chybě";
            try { title = ev.get("title"); } catch { }
            try { message = ev.get("message"); } catch { }
            TaskDialog.Show(title, message);
        }

        public void onSendPipeMessage(Event ev) {
            process.SendMessageToPipe(ev.get("message"));
        }
    }
}
