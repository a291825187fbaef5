/*
 * Sends and receives text messages over a named pipe between this process and one client, usually
 * a child process that the host watches. PipeMessage turns a message into a fixed-offset string
 * ("pipetext"/"pipejson") or a JSON envelope ("purejson"), and parses it back. IPCHost creates the
 * server pipe with CreatePipe, blocks in WaitForClient, then exchanges bytes through
 * SendMessageToPipe and RecieveMessageFromPipe. A watchdog thread, CheckIfBrowserIsRunning, shares
 * the running, checkRunningTime and validConnection fields with the waiting thread. If the child
 * exits or 30 s pass, it unblocks the wait with a dummy connection.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.IO.Pipes;
using System.Threading;
using System.Linq;


namespace PluginQuabevan
{
    /// <summary>
    /// A message has five header fields (id, subtype, command, messageId, responseId) plus data and
    /// options, which are JSON tokens or plain text.
    /// </summary>
    public class PipeMessage
    {
        public string type = null;
        public string subtype = null;
        public string command = null;
        public string id = null;
        public dynamic data = null;
        public dynamic options = null;
        public string messageId = null;

        /// <summary>
        /// A single static Random shared by every id generated in this process.
        /// </summary>
        static private Random random = new Random();

        /// <summary>
        /// Each character is drawn on its own from the 62-character alphabet, so generateId(8)
        /// gives strings such as "a9Xk03Qz".
        /// </summary>
        public static string generateId(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        public string responseId = "";

        /// <summary>
        /// With no argument this builds an empty outgoing message with a fresh messageId and empty
        /// data/options objects. Given a string, it parses by the leading 8-character type. An
        /// unknown type leaves only type and the random messageId set.
        /// </summary>
        public PipeMessage(string message = null)
        {
            messageId = generateId(8);
            if (message == null)
            {
                data = new Newtonsoft.Json.Linq.JObject();
                options = new Newtonsoft.Json.Linq.JObject();
                return;
            }

            // The text formats depend on fixed offsets. Each header field is 8 characters followed
            // by "|", so fields start at 9, 18, 27, 36 and 45, and the payload starts at 54.
            type = message.Substring(0, 8); // récupérer le type du message
            if (type == "pipetext" || type == "pipejson")
            {
                id = message.Substring(9, 8); // récupérer id du client
                subtype = message.Substring(18, 8); // récupérer le type de sous message (réponse, demande)
                command = message.Substring(27, 8); // récupérer la commande
                messageId = message.Substring(36, 8); // récupérer l'id du message
                responseId = message.Substring(45, 8); // récupérer l'id du message 
                data = message.Substring(54);

                // For "pipejson" the payload is itself JSON, and only its data and options
                // properties are kept.
                if (type == "pipejson") // Si le message est de type json
                {
                    dynamic parsed = Newtonsoft.Json.JsonConvert.DeserializeObject(data);
                    this.data = parsed.data;
                    this.options = parsed.options;
                }
            }
            else if (type == "purejson") // Si le message est de type json
            {
                // "purejson|" is 9 characters, so everything after it is a single JSON object
                // carrying all the header fields by name.
                dynamic parsed = Newtonsoft.Json.JsonConvert.DeserializeObject(message.Substring(9));
                this.data = parsed.data;
                this.options = parsed.options;

                this.subtype = parsed.type;
                this.command = parsed.command;
                this.messageId = parsed.messageId;
                this.responseId = parsed.responseId;
                this.id = parsed.id;
            }
        }

        /// <summary>
        /// The parameter type shadows the field, so the output prefix is the requested format, not
        /// the type this message was parsed with. An unknown format yields "".
        /// </summary>
        public string createPipeString(string type = "pipetext")
        {
            if (type == "pipetext") // Créer un message au format string
            {
                // PadLeft only widens. For example, id "ab" becomes six spaces plus "ab". A value
                // longer than 8 characters is kept whole and moves every later offset that the
                // constructor reads.
                return type + "|" + id.PadLeft(8) + "|" + subtype.PadLeft(8) + "|" + command.PadLeft(8) + "|" + messageId.PadLeft(8) + "|" + responseId.PadLeft(8) + "|" + data.ToString();
            }
            else if (type == "pipejson") // Créer un message au format json dans le data
            {
                var payload = new Newtonsoft.Json.Linq.JObject();


                // The casts require data and options to hold JToken values here, as they do after
                // the no-argument constructor or a JSON parse.
                payload["data"] = (Newtonsoft.Json.Linq.JToken)data;
                payload["options"] = (Newtonsoft.Json.Linq.JToken)options;
                Newtonsoft.Json.JsonSerializerSettings setting = new Newtonsoft.Json.JsonSerializerSettings();
                setting.StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeNonAscii;
                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(payload, setting);

                return type + "|" + id.PadLeft(8) + "|" + subtype.PadLeft(8) + "|" + command.PadLeft(8) + "|" + messageId.PadLeft(8) + "|" + responseId.PadLeft(8) + "|" + jsonString;
            }
            else if (type == "purejson") // Créer un message au format json dans le data
            {
                var payload = new Newtonsoft.Json.Linq.JObject();

                payload["data"] = (Newtonsoft.Json.Linq.JToken)data;
                payload["id"] = id;
                payload["type"] = subtype;
                payload["options"] = (Newtonsoft.Json.Linq.JToken)options;
                payload["command"] = command;
                payload["messageId"] = messageId;
                payload["responseId"] = responseId;
                Newtonsoft.Json.JsonSerializerSettings setting = new Newtonsoft.Json.JsonSerializerSettings();
                setting.StringEscapeHandling = Newtonsoft.Json.StringEscapeHandling.EscapeNonAscii;
                string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(payload, setting);

                return type + "|" + jsonString;
            }
            return "";
        }
    }
    /// <summary>
    /// Owns one server pipe instance and the state used to decide whether the watched child process
    /// is still alive while waiting and reading.
    /// </summary>
    internal class IPCHost
    {
        // Pipe vars
        private NamedPipeServerStream namedPipe;
        private static int BUFFER_SIZE = 32768;

        public string PipeId
        {
            get
            {
                return pipeId;
            }
        }
        private string pipeId;

        public Process childProcess = null;
        /// <summary>
        /// Watchdog state: 0 means the child has not been seen running yet, and 1 or more means it
        /// was seen running or has exited. The loop stops once this exceeds 2.
        /// </summary>
        public int running = 0;
        /// <summary>
        /// Milliseconds the watchdog has waited, in 500 ms steps. WaitForClient does not reset it
        /// or running.
        /// </summary>
        public int checkRunningTime = 0;

        /// <summary>
        /// Set false whenever a dummy client connects to release the wait. After that,
        /// RecieveMessageFromPipe refuses to read.
        /// </summary>
        public bool validConnection = true;

        // default constructor
        public IPCHost()
        {
        }

        // destructor
        ~IPCHost()
        {
            DestroyPipe();
        }

        /// <summary>
        /// Message transmission mode lets the receiver use IsMessageComplete to find message
        /// boundaries. Constructor exceptions are not caught here.
        /// </summary>
        public bool CreatePipe(string pipeId)
        {
            this.pipeId = pipeId;
            namedPipe = new NamedPipeServerStream(pipeId,
              PipeDirection.InOut,
              NamedPipeServerStream.MaxAllowedServerInstances,
              PipeTransmissionMode.Message,
              PipeOptions.WriteThrough,
              BUFFER_SIZE,
              BUFFER_SIZE);

            return true;
        }

        /// <summary>
        /// Returns true after any connection, including the watchdog's dummy one, so callers must
        /// also check validConnection.
        /// </summary>
        public bool WaitForClient()
        {
            try
            {
                validConnection = true;
                Thread t = new Thread(CheckIfBrowserIsRunning);
                t.Start();

                // Blocks until a client connects, whether the real client or the dummy client
                // opened by the watchdog.
                namedPipe.WaitForConnection();
                t.Abort();
                t.Join();
                Console.WriteLine(string.Format("Guest {0} is connected.", pipeId));
            }
            catch (System.Exception e)
            {
                System.Console.WriteLine(string.Format("createPipe error: {0}", e.Message));
                return false;
            }
            return true;
        }

        public void CheckIfBrowserIsRunning()
        {
            bool releaseWait = false;
            // Polls every 500 ms until the client connects or the child process is judged gone.
            // Once releaseWait is set the loop ends via break after one dummy connect.
            while (running <= 2 && !namedPipe.IsConnected)
            {
                // 60 loops of 500 ms reach 30000, which forces a release even if childProcess is
                // never set.
                if (checkRunningTime >= 30000)
                {
                    releaseWait = true;
                }
                // At 0 a running child moves running to 1. A child that has already exited jumps
                // running straight to 2 and forces a release. A null child changes nothing.
                if (running == 0)
                {
                    if (!(childProcess == null) && !childProcess.HasExited)
                        running++;

                    else if (!(childProcess == null) && childProcess.HasExited)
                    {
                        running += 2; // go direct to false when childprocess start but quit
                        releaseWait = true;
                    }
                }
                else if (childProcess == null || (!(childProcess == null) && childProcess.HasExited))
                {
                    // After the child has been seen running, a null or exited child releases the
                    // wait.
                    releaseWait = true;
                    running++;
                }
                if (releaseWait)
                {
                    // Connecting a throwaway client is what makes the blocked WaitForConnection
                    // return. validConnection is cleared first so the connection is treated as
                    // invalid.
                    using (var client = new NamedPipeClientStream(pipeId))
                    {
                        validConnection = false;
                        client.Connect(100);
                    }
                    break;
                }
                Thread.Sleep(500);
                checkRunningTime += 500;
            }
        }

        /// <summary>
        /// Alternative watchdog with a fixed 10 s limit that uses the same dummy-connect release.
        /// </summary>
        public void PipeWaitForConnectionTimeout()
        {
            Thread.Sleep(10000);
            if (!namedPipe.IsConnected)
            {
                using (var client = new NamedPipeClientStream(pipeId))
                {
                    validConnection = false;
                    client.Connect(100);
                }
            }
        }

        /// <summary>
        /// Can be called more than once, since the field is set to null after disposal. The
        /// finalizer also calls it.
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

        /// <summary>
        /// Returns false when the write throws, for example once the pipe has been destroyed.
        /// </summary>
        public bool SendMessageToPipe(string toSend)
        {
            try
            {
                // encode the string in the correct format and pass the message along
                byte[] bytes = Encoding.GetEncoding("windows-1250").GetBytes(toSend);
                namedPipe.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads one pipe message in 1024-byte chunks until IsMessageComplete. Returns false for an
        /// invalid connection, an empty message, an exception, or a child that is gone in the
        /// middle of a message. In that last case message still holds the partial text.
        /// </summary>
        public bool RecieveMessageFromPipe(ref string message)
        {
            bool clientDown = false;
            if (!validConnection)
            {
                return false;
            }
            try
            {
                int bufferSize = 1024;
                byte[] buffer = new byte[bufferSize];
                byte[] bytes = new byte[0];
                do
                {
                    // read bytes
                    int numBytes = namedPipe.Read(buffer, 0, bufferSize);
                    // A short read trims the buffer so that only the received bytes are appended.
                    if (numBytes < bufferSize)
                        buffer = buffer.Take(numBytes).ToArray();
                    bytes = bytes.Concat(buffer).ToArray();

                    if (!namedPipe.IsMessageComplete)
                    {
                        // An incomplete message is read further only while a child process exists
                        // and is running.
                        if (childProcess == null || (childProcess != null && childProcess.HasExited))
                        {
                            clientDown = true;
                            break;
                        }
                    }
                    else
                        break;
                }
                while (true);
                // The received bytes are decoded as UTF-8.
                message = Encoding.UTF8.GetString(bytes);
                if (String.IsNullOrEmpty(message))
                {
                    return false;
                }
                System.Console.WriteLine(string.Format("{0}: Received: {1}.", PipeId, message));
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("AsyncReceive ERROR: {0}", ex.Message);
                return false;
            }

            if (clientDown)
            {   
                Logger.Info("client down");
                return false;
            }

            return true;
        }// end ReceiveMessageFromPipe
    }
}
