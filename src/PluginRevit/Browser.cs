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
        private int ok = -1;
        private bool running = true;

        public static string browserPath;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
            this.commandData = commandData;
            evHandler = new EventHandler();
            evHandler.on("sendPipeMessage", onSendPipeMessage);
            evHandler.on("error", onError);

            process = new ProcessHost();

            string libPath = Assembly.GetExecutingAssembly().Location;
            libPath = libPath.Substring(0, libPath.LastIndexOf("."));
            browserPath = libPath;
            var parameters = "https://catalogue.example/www/bimplugin/?os=win&build=1.001&defaultlang=" + Main.lastPressedLang;
            if (Main.lastPressed.ContainsKey("groups")) {
                parameters += "&groups=" + Main.lastPressed["groups"];
            }
            if (!process.Start("BrowserPipeName", browserPath + "\\cefsimple.exe", "--url=\"" + parameters + "\"")) {
                Logger.Error("process.Start, probably CreatePipe.");
            }
            BrowserMessageCommunicationLoop();
            return Result.Succeeded;
        }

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
            while (process.RecieveMessageFromPipe(ref received)) {
                Logger.Info("Message of " + received.Length + " chars incomming.");
                var req = new PipeMessage(received);
                var response = DoAction(req);
                if (response.id == -1) {
                    process.SendMessageToPipe("");
                    continue;
                }
                var res = new PipeMessage(null);
                if (req.messageId != null && req.messageId != "0") {
                    res.responseId = req.messageId;
                }
                dynamic data = res.data;
                data.messages = response.messages;
                res.command = "FAILED";
                if (response.id > 0) {
                    res.command = "OK";
                }
                process.SendMessageToPipe(res.createPipeString("purejson"));
            }
            Logger.Info("message loop ended");
        }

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

        public ActionResponse DoAction(PipeMessage message) {
            ActionResponse response = new ActionResponse();
            try {
                if (message.command != null) {
                    if (message.command == "insert" || message.command == "replace" || message.command == "apply") {
                        if (message.subtype != null && message.data != null) {
                            var doc = commandData.Application.Application.OpenDocumentFile(browserPath + "\\sample" + Main.version + ".rvt");
                            var cmd = message.command.Substring(0, 1).ToUpper() + message.command.Substring(1);
                            Controller cnt = null;
                            switch (message.subtype) {
                                case "skladby": cnt = new Compositions(this, commandData, evHandler, doc); break;
                                case "materialy": cnt = new Materials(this, commandData, evHandler, doc); break;
                            }
                            if (cnt != null) {
                                Logger.Info("Starting transactions");
                                var transaction = new Transaction(cnt.document, "controllerProcess");
                                transaction.Start();
                                try {
                                    var method = cnt.GetType().GetMethod(cmd);
                                    if (method != null) {
                                        response = (ActionResponse)method.Invoke(cnt, new object[] { message.data, message.options });
                                    }
                                    if (response.id > 0) {
                                        transaction.Commit();
                                    } else {
                                        transaction.RollBack();
                                    }
                                } catch (Exception e) {
                                    transaction.RollBack();
                                    throw e;
                                }
                            }
                        }
                    }
                }
            } catch (Exception e) {
                Logger.Error(e.Message);
            }
            if (response.id > 0) {
                Logger.Info("Success!");
            } else if (response.id == -1) {
                Logger.Info("NO ERROR, NO SUCCESS!");
            } else {
                Logger.Error("Unexpected error happend (ok = false)");
            }
            return response;
        }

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
