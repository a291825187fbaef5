/*
 * Launches a browser child process over a named pipe and answers its messages by running plugin
 * controllers. Execute registers the handlers on an EventHandler, starts the process, then blocks
 * in BrowserMessageCommunicationLoop. That loop wraps each incoming string in a PipeMessage and
 * triggers receivePipeMessage. The handler picks a controller from the message subtype, calls its
 * Insert, Apply or Replace method by reflection, and records the outcome in the shared ok field.
 * The loop reads ok after the trigger returns to choose between an empty reply and an OK/FAILED
 * reply, so the handler must finish before the loop replies.
 */
using System;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Ck2dMgd;
using Newtonsoft.Json;

namespace PluginQuabevan
{
    internal class Browser
    {
        public EventHandler evHandler;
        private ProcessHost process;
        /// <summary>
        /// Outcome of the last handled message: -1 sends an empty string, 1 sends OK and 0 sends
        /// FAILED.
        /// </summary>
        private int ok = -1;
        /// <summary>
        /// CheckIfBrowserIsRunning clears this once the child process is gone, and the message loop
        /// sets it back to true when it starts.
        /// </summary>
        private bool running = true;
        /// <summary>
        /// Passed to every controller method as its second argument.
        /// </summary>
        public ResponseData response;

        public Browser(ResponseData response)
        {
            this.response = response;
        }

        public Boolean Execute()
        {
            evHandler = new EventHandler();
            evHandler.on("receivePipeMessage", receivePipeMessage);
            evHandler.on("sendPipeMessage", onSendPipeMessage);
            evHandler.on("error", onError);

            process = new ProcessHost();
            string path = Assembly.GetExecutingAssembly().Location;
            // Drops the extension from the assembly path, so C:\p\Plugin.dll becomes C:\p\Plugin
            // and the executable is looked for at C:\p\Plugin\cefsimple.exe.
            path = path.Substring(0, path.LastIndexOf("."));

            string url = "https://bimplugin-host.example/www/bimplugin/?os=win&build=1.000";

            // A failed start is only logged; the loop below returns at once if
            // process.validConnection is false, and Execute still returns true.
            if (!process.Start("BrowserPipeName", path + "\\cefsimple.exe", "--url=\"" + url + "\""))
            {
                Logger.Error("process.Start, probably CreatePipe.");
            }
            BrowserMessageCommunicationLoop();
            return true;
        }

        /// <summary>
        /// Polls every 500 ms and returns once the child process is null or has exited, leaving
        /// running false.
        /// </summary>
        public void CheckIfBrowserIsRunning()
        {
            while (running)
            {
                if (process.childProcess == null || process.childProcess != null && process.childProcess.HasExited)
                {
                    Logger.Info("process failed");
                    running = false;
                    break;
                }
                Thread.Sleep(500);
            }
        }

        public void BrowserMessageCommunicationLoop()
        {
            Logger.Info("message loop started");
            if (!process.validConnection)
            {
                Logger.Info("message loop ended - invalid connection");
                return;
            }
            string data = null;
            running = true;
            // Runs until RecieveMessageFromPipe returns false; each pass handles one message and
            // writes exactly one reply before the next read.
            while (process.RecieveMessageFromPipe(ref data))
            {
                Logger.Info($"Message of {data.Length} chars incomming.");

                // Reset before triggering, so a message the handler ignores, such as an
                // unrecognised command, gets the empty reply.
                ok = -1;
                Event ev = new Event("receivePipeMessage");
                PipeMessage message = new PipeMessage(data);
                ev.set("message", message);

                evHandler.trigger(ev);
                if (ok == -1)
                {
                    process.SendMessageToPipe("");
                }
                else
                {
                    PipeMessage reply = new PipeMessage(null);
                    // A message id of "0" is treated like no id, so the reply then carries no
                    // responseId.
                    if (message.messageId != null && message.messageId != "0")
                    {
                        reply.responseId = message.messageId;
                    }
                    reply.command = "FAILED";
                    if (ok == 1)
                    {
                        reply.command = "OK";
                    }
                    process.SendMessageToPipe(reply.createPipeString("purejson"));
                }
            }
            Logger.Info("message loop ended");
        }

        /// <summary>
        /// Sends msg and blocks for a single reply; the loop returns on its first pass, and if the
        /// read fails the result wraps data as the failed read left it.
        /// </summary>
        public PipeMessage getBrowserResponse(PipeMessage msg)
        {
            process.SendMessageToPipe(msg.createPipeString("purejson"));
            string data = null;
            while (process.RecieveMessageFromPipe(ref data))
            {
                Logger.Info("getBrowserResponse");
                Logger.Info(data);
                return new PipeMessage(data);
            }

            return new PipeMessage(data);
        }

        public void receivePipeMessage(Event ev)
        {
            int success = 0;
            PipeMessage message = ev.get("message");

            try
            {
                if (message.command != null)
                {
                    // Only these three commands produce a status; any other command leaves ok at
                    // the -1 the loop set.
                    if (message.command == "insert" || message.command == "replace" || message.command == "apply")
                    {
                        if (message.subtype != null && message.data != null)
                        {
                            string path = Assembly.GetExecutingAssembly().Location;
                            path = path.Substring(0, path.LastIndexOf("."));
                            var command = message.command;
                            // Capitalises the command to form the controller method name, so apply
                            // becomes Apply.
                            var methodName = char.ToUpper(command[0]) + command.Substring(1);
                            var subtype = message.subtype;

                            Controller ctrl = null;

                            // An unrecognised subtype leaves ctrl null and success 0, which
                            // reports FAILED; a missing subtype or missing data does the same.
                            if (subtype == "skladby")
                            {
                                ctrl = new Compositions(this, evHandler);
                            }
                            else if (subtype == "materialy")
                            {
                                ctrl = new Materials(this, evHandler);
                            }

                            if (ctrl != null)
                            {
                                Logger.Info("Starting transactions");
                                try
                                {
                                    // A missing method raises no error here; success stays 0 and
                                    // the reply is FAILED.
                                    var method = ctrl.GetType().GetMethod(methodName);
                                    if (method != null)
                                    {
                                        // The invoked method must return an int; any other return
                                        // type makes the cast throw, which ends in the outer catch
                                        // with ok set to 0.
                                        success = (int)method.Invoke(ctrl, new object[] { message.data, response, message.options });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Rethrown exceptions land in the outer catch, which logs
                                    // them and reports FAILED.
                                    throw ex;
                                }
                            }


                        }

                        if (success > 0)
                        {
                            ok = 1;
                            Logger.Info("Success!");
                        }
                        else if (success == -1)
                        {
                            // With -1 the loop sends an empty string instead of an OK/FAILED
                            // reply.
                            ok = -1;
                        }
                        else
                        {
                            Logger.Error("Unexpected error happend (ok = false)");
                            ok = 0;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one rethrown from the controller, is logged by its
                // message only and reported as FAILED.
                Logger.Error(ex.Message);
                ok = 0;
            }
        }


        /// <summary>
        /// Reads the title and message of an error event and ignores any exception those reads
        /// throw.
        /// </summary>
        public void onError(Event ev)
        {
            try
            {
                string title = ev.get("title");
            }
            catch { }
            try
            {
                string msg = ev.get("message");
            }
            catch { }
        }

        /// <summary>
        /// Writes the event's message value to the pipe as given, so any code holding evHandler,
        /// including the controllers built above, can send to the browser.
        /// </summary>
        public void onSendPipeMessage(Event ev)
        {
            dynamic data = ev.get("message");
            process.SendMessageToPipe(data);
        }
    }
}
