/*
 * Runs a message-mode named pipe server for one child process. CreatePipe opens the server end.
 * WaitForClient then blocks until a client connects, while a watcher thread polls childProcess.
 * After that, SendMessageToPipe and RecieveMessageFromPipe exchange UTF-8 text. If the watcher
 * decides the child is gone or time has run out, it clears validConnection and connects a
 * short-lived client to the pipe itself so the blocked wait returns. Receives then fail at once.
 * The fields running, checkRunningTime and validConnection are shared between the waiting thread
 * and the watcher, and none of them is reset between calls.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;

namespace PluginRevit
{
    class IPCHost
    {
        NamedPipeServerStream namedPipe;
        string pipeId;
        public Process childProcess;
        public string PipeId { get { return pipeId; } }

        /// <summary>
        /// Counts what the watcher has seen of the child. The watcher loop only runs while running
        /// is at most 2.
        /// </summary>
        public int running = 0;
        /// <summary>
        /// Milliseconds the watcher has slept, in steps of 500. It is compared against 30000.
        /// </summary>
        public int checkRunningTime = 0;
        private static int BUFFER_SIZE = 32 * 1024;
        /// <summary>
        /// Set to false just before the watcher's self-connect, so a connection made that way is
        /// never read from.
        /// </summary>
        public bool validConnection = true;


        public IPCHost() { }
        /// <summary>
        /// Disposes the pipe when the object is collected, if DestroyPipe was not already called.
        /// </summary>
        ~IPCHost()
        {
            DestroyPipe();
        }

        public bool CreatePipe(string pipeId)
        {
            this.pipeId = pipeId;
            // Message mode lets the reader use IsMessageComplete to find message boundaries.
            this.namedPipe = new NamedPipeServerStream(pipeId, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.WriteThrough, BUFFER_SIZE, BUFFER_SIZE);
            return true;
        }

        public bool WaitForClient()
        {
            try
            {
                validConnection = true;
                var thread = new Thread(new ThreadStart(CheckIfBrowserIsRunning));
                thread.Start();
                // Returns either when the real client connects or when the watcher connects its
                // own client.
                namedPipe.WaitForConnection();
                thread.Abort();
                thread.Join();
                Console.WriteLine(string.Format("Guest {0} is connected.", pipeId));
            }
            catch (Exception e)
            {
                Console.WriteLine(string.Format("createPipe error: {0}", e.Message));
                return false;
            }
            return true;
        }

        public void CheckIfBrowserIsRunning()
        {
            bool finish = false;
            // Polls every 500 ms until a client connects or running passes 2.
            while (running <= 2 && !this.namedPipe.IsConnected)
            {
                // After 60 sleeps of 500 ms the budget of 30000 ms is used up, so the pipe is
                // released even if the child was never set.
                if (checkRunningTime >= 30000)
                {
                    finish = true;
                }
                // On the first pass, a live child moves running to 1. A child that has already
                // exited moves it to 2 and stops the wait. A null child changes nothing, so only
                // the time budget can end the wait.
                if (this.running == 0)
                {
                    if (this.childProcess != null && !this.childProcess.HasExited)
                        this.running++;
                    else if (this.childProcess != null && this.childProcess.HasExited)
                    {
                        this.running += 2;
                        finish = true;
                    }
                }
                else if (this.childProcess == null || this.childProcess != null && this.childProcess.HasExited)
                {
                    finish = true;
                    this.running++;
                }
                if (finish)
                {
                    // Connecting to our own pipe unblocks WaitForConnection. The client is
                    // disposed right away, and Connect waits at most 100 ms.
                    using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(this.pipeId))
                    {
                        validConnection = false;
                        pipeClient.Connect(100);
                    }
                    break;
                }
                Thread.Sleep(500);
                checkRunningTime += 500;
            }
        }

        /// <summary>
        /// Uses the same self-connect trick, but after a fixed 10 seconds and with no check of the
        /// child.
        /// </summary>
        public void PipeWaitForConnectionTimeout()
        {
            Thread.Sleep(10000);
            if (!namedPipe.IsConnected)
            {
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(pipeId))
                {
                    validConnection = false;
                    pipeClient.Connect(100);
                }
            }
        }
        /// <summary>
        /// Sets the field to null so repeated calls and the finalizer skip it. Returns false only
        /// if Dispose throws.
        /// </summary>
        public bool DestroyPipe()
        {
            if (namedPipe != null)
            {
                try
                {
                    this.namedPipe.Dispose();
                    this.namedPipe = null;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        public bool SendMessageToPipe(string toSend)
        {
            try
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(toSend);
                // The whole string goes out as one write, which the reader sees as one message.
                this.namedPipe.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool RecieveMessageFromPipe(ref String message)
        {
            bool clientDown = false;
            if (!validConnection)
            {
                return false;
            }
            try
            {
                int MESSAGE_SIZE = 1024;
                var messageBytes = new byte[MESSAGE_SIZE];
                byte[] allBytes = new byte[0];
                // Reads 1024-byte chunks until the message is complete. For example, a 2500-byte
                // message arrives as 1024 + 1024 + 452 bytes.
                do
                {
                    var bytesReceived = this.namedPipe.Read(messageBytes, 0, MESSAGE_SIZE);
                    if (bytesReceived < MESSAGE_SIZE)
                        messageBytes = messageBytes.Take(bytesReceived).ToArray();
                    allBytes = allBytes.Concat(messageBytes).ToArray();
                    // If the message is incomplete while the child is still alive, reading
                    // continues. If the child is gone, the bytes so far are kept but the call
                    // reports failure.
                    if (!this.namedPipe.IsMessageComplete)
                    {
                        if (this.childProcess != null && !this.childProcess.HasExited)
                        {
                            continue;
                        }
                        clientDown = true;
                    }
                    break;
                } while (true);
                message = Encoding.UTF8.GetString(allBytes);
                // An empty message counts as failure.
                if (string.IsNullOrEmpty(message))
                {
                    return false;
                }
                Console.WriteLine(string.Format("{0}: Received: {1}.", PipeId, message));
            }
            catch (Exception ex)
            {
                Console.WriteLine("AsyncReceive ERROR: {0}", ex.Message);
                return false;
            }
            if (clientDown)
            {
                Logger.Info("client down");
                return false;
            }
            return true;
        }

    }
}
