/*
 * Runs the server end of a named pipe for one child process and exchanges UTF-8 text with it as
 * whole pipe messages. CreatePipe must run first, since WaitForClient, SendMessageToPipe and
 * RecieveMessageFromPipe all use the stream it creates. WaitForClient blocks until a client
 * connects while a second thread polls childProcess. When the child exits or about 30 seconds of
 * polling pass, that thread connects a throwaway client to end the wait and leaves validConnection
 * false, which makes later receives return false. The fields running, checkRunningTime and
 * childProcess are set before waiting and shared with the polling thread.
 */
using System;
using System.IO.Pipes;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace PluginRevit
{
    class IPCHost
    {
        private NamedPipeServerStream namedPipe;
        private string pipeId;
        public Process childProcess;
        /// <summary>
        /// Polling stage for the watcher: 0 until the child is first seen, then raised on the
        /// alive, exit and release steps; the polling loop only continues while it is at most 2.
        /// </summary>
        public int running;
        /// <summary>
        /// Milliseconds the watcher has polled, grown by 500 per pass; nothing here resets it, and
        /// ProcessHost.Start zeroes it before each wait.
        /// </summary>
        public int checkRunningTime;

        public String PipeId
        {
            get
            {
                return pipeId;
            }
        }

        /// <summary>
        /// Cleared while the watcher makes its own dummy connection, so a receive on that
        /// connection returns false at once; WaitForClient sets it back to true before each wait.
        /// </summary>
        public bool validConnection = true;

        public IPCHost()
        {

        }

        /// <summary>
        /// The finalizer releases the pipe if it was not already destroyed.
        /// </summary>
        ~IPCHost()
        {
            DestroyPipe();
        }
        static int BUFFER_SIZE = 32768;
        public bool CreatePipe(string pipeId)
        {
            this.pipeId = pipeId;
            // Message mode is what lets the receive loop use IsMessageComplete to join a message
            // that spans several reads; both buffers are 32768 bytes.
            namedPipe = new NamedPipeServerStream(pipeId,
                                   PipeDirection.InOut,
                                   NamedPipeServerStream.MaxAllowedServerInstances,
                                   PipeTransmissionMode.Message,
                                   PipeOptions.WriteThrough,
                                   inBufferSize: BUFFER_SIZE,
                                   outBufferSize: BUFFER_SIZE);
            return true;
        }

        public bool WaitForClient()
        {
            try
            {
                validConnection = true;
                // The watcher runs beside the blocking WaitForConnection so that an exited or
                // silent child does not leave this call blocked.
                System.Threading.Thread thread = new System.Threading.Thread(CheckIfBrowserIsRunning);
                thread.Start();
                namedPipe.WaitForConnection();
                // Join waits for the watcher, whose loop stops once IsConnected is true, before
                // reporting the guest as connected; a dummy connection also counts as connected,
                // which is why validConnection is checked on receive.
                thread.Join();
                Console.WriteLine(string.Format("Guest {0} is connected.", this.pipeId));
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
            bool releaseWait = false;
            while (this.running <= 2 && !this.namedPipe.IsConnected)
            {
                // Sixty passes of 500 ms reach the 30000 ms limit and force a release even if the
                // child is still running.
                if (this.checkRunningTime >= 30000)
                {
                    releaseWait = true;
                }
                // First sighting: a live child moves to stage 1 and keeps waiting, while an
                // already exited child jumps to stage 2 and releases; with no childProcess at all,
                // only the timeout can release.
                if (this.running == 0)
                {
                    if (this.childProcess != null && !this.childProcess.HasExited)
                    {
                        this.running++;
                    }
                    else if (this.childProcess != null && this.childProcess.HasExited)
                    {
                        this.running += 2;
                        releaseWait = true;
                    }
                }
                else if (this.childProcess == null || (this.childProcess != null && this.childProcess.HasExited))
                {
                    // From stage 1 on, a missing or exited child releases the wait.
                    releaseWait = true;
                    this.running++;
                }
                if (releaseWait)
                {
                    // validConnection is cleared before connecting so that the receive side
                    // rejects this dummy connection. Connect waits at most 100 ms; it times out
                    // when the real client took the pipe first, whose connection stays valid.
                    using (var client = new NamedPipeClientStream(this.pipeId))
                    {
                        this.validConnection = false;
                        try
                        {
                            client.Connect(100);
                        }
                        catch (TimeoutException)
                        {
                            this.validConnection = true;
                        }
                    }
                    // The loop ends after any release, whether the dummy client or the real one
                    // holds the pipe.
                    break;
                }
                System.Threading.Thread.Sleep(500);
                this.checkRunningTime += 500;
            }
        }

        /// <summary>
        /// Fixed-timeout variant: after 10 seconds without a client it makes the same dummy
        /// connection to free a blocked WaitForConnection.
        /// </summary>
        public void PipeWaitForConnectionTimeout()
        {
            System.Threading.Thread.Sleep(10000);
            if (!this.namedPipe.IsConnected)
            {
                using (var client = new NamedPipeClientStream(this.pipeId))
                {
                    this.validConnection = false;
                    try
                    {
                        client.Connect(100);
                    }
                    catch (TimeoutException)
                    {
                        this.validConnection = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when there was no pipe or it was disposed; the field is set to null only
        /// when Dispose succeeds.
        /// </summary>
        public bool DestroyPipe()
        {
            if (namedPipe != null)
            {
                try
                {
                    namedPipe.Dispose();
                    namedPipe = null;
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
                // The whole string goes out in one Write, which message mode delivers to the
                // reader as a single message; any failure returns false instead of throwing.
                byte[] outData = Encoding.UTF8.GetBytes(toSend);
                namedPipe.Write(outData, 0, outData.Length);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public bool RecieveMessageFromPipe(ref string message)
        {
            bool clientDown = false;
            if (!validConnection) { return false; }
            try
            {

                int bufferSize = 1024;
                byte[] messageBytes = new byte[bufferSize];
                byte[] result = new byte[0];

                // Reads 1024-byte chunks until the message is complete: for a 1500-byte message
                // the first read returns 1024 with IsMessageComplete false, and the second returns
                // 476, which is trimmed and appended, giving 1500 bytes.
                while (true)
                {
                    int bytesReceived = namedPipe.Read(messageBytes, 0, bufferSize);
                    if (bytesReceived < bufferSize)
                    {
                        messageBytes = messageBytes.Take(bytesReceived).ToArray();
                    }
                    result = result.Concat(messageBytes).ToArray();
                    if (!namedPipe.IsMessageComplete)
                    {
                        // A partial message is read further only while the child is running;
                        // otherwise the bytes received so far are kept and clientDown is set.
                        if (childProcess != null && !childProcess.HasExited)
                        {
                            continue;
                        } else
                        {
                            clientDown = true;
                        }
                    }
                    break;
                }

                message = Encoding.UTF8.GetString(result);
                // An empty result, such as from a read of 0 bytes, returns false after message has
                // been set to an empty string.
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
            // message already holds the partial text here, but false tells the caller that the
            // client is gone.
            if (clientDown)
            {
                Logger.Info("client down");
                return false;
            }

            return true;
        }
    }
}
