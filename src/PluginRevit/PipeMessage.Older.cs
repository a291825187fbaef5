/*
 * Reads and writes the text frames sent over the pipe. The first 8 characters choose one of three
 * formats. "pipetext" and "pipejson" carry five 8-character header fields separated by '|',
 * followed by a payload. "purejson" carries one JSON object after "purejson|". The constructor
 * fills the public fields from a frame, and createPipeString writes them back in a chosen format.
 * With no argument, the constructor gives empty JSON data and options plus a fresh random
 * messageId.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace PluginRevit
{
    public class PipeMessage
    {
        private static Random random = new Random();

        public string type;
        public string subtype;
        public string command;
        public string id;
        public dynamic data;
        public dynamic options;
        public string messageId;
        /// <summary>
        /// Builds a string of the given length, with each character picked from 62 letters and
        /// digits by the shared Random.
        /// </summary>
        public static string generateId(int length)
        {
            return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
                  .Select(s => s[random.Next(s.Length)]).ToArray());
        }
        public string responseId = "";

        /// <summary>
        /// A frame whose prefix is not recognised leaves everything but type and the generated
        /// messageId unset.
        /// </summary>
        public PipeMessage(string message = null)
        {
            messageId = generateId(8);
            if (message == null)
            {
                data = new JObject();
                options = new JObject();
                return;
            }
            type = message.Substring(0, 8);

            if (type == "pipetext" || type == "pipejson")
            {
                id = message.Substring(9, 8);
                subtype = message.Substring(18, 8);
                command = message.Substring(27, 8);
                messageId = message.Substring(36, 8);
                responseId = message.Substring(45, 8);
                // For "pipetext", data stays the raw payload string.
                data = message.Substring(54);
                if (type == "pipejson")
                {
                    // For "pipejson", the payload is a JSON object whose "data" and "options"
                    // properties replace the raw string.
                    dynamic dataFromString = JsonConvert.DeserializeObject(data);
                    data = dataFromString.data;
                    options = dataFromString.options;
                }
            }
            else if (type == "purejson")
            {
                // Skips "purejson|" and reads every field from the JSON, with "type" mapping to
                // subtype.
                dynamic dataFromString = JsonConvert.DeserializeObject(message.Substring(9));
                data = dataFromString.data;
                options = dataFromString.options;
                subtype = dataFromString.type;
                command = dataFromString.command;
                messageId = dataFromString.messageId;
                responseId = dataFromString.responseId;
                id = dataFromString.id;
            }
        }
        public string createPipeString(string type = "pipetext")
        {
            if (type == "pipetext")
            {
                // PadLeft fills each field to at least 8 characters but never shortens it, so only
                // values of 8 characters or fewer land at the offsets the constructor reads.
                return type + "|" + id.PadLeft(8) + "|" + subtype.PadLeft(8) + "|" + command.PadLeft(8) + "|" + messageId.PadLeft(8) + "|" + responseId.PadLeft(8) + "|" + data.ToString();
            }
            else if (type == "pipejson")
            {
                JObject dataObject = new JObject();
                dataObject["data"] = data;
                dataObject["options"] = options;

                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
                };
                string dataToSend = JsonConvert.SerializeObject(dataObject, settings);
                return type + "|" + id.PadLeft(8) + "|" + subtype.PadLeft(8) + "|" + command.PadLeft(8) + "|" + messageId.PadLeft(8) + "|" + responseId.PadLeft(8) + "|" + dataToSend;
            }
            else if (type == "purejson")
            {
                JObject result = new JObject();
                result["data"] = data;
                result["id"] = id;
                result["type"] = subtype;
                result["options"] = options;
                result["command"] = command;
                result["messageId"] = messageId;
                result["responseId"] = responseId;
                JsonSerializerSettings settings = new JsonSerializerSettings
                {
                    StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
                };
                string dataToSend = JsonConvert.SerializeObject(result, settings);
                return type + "|" + dataToSend;
            }
            // An unrecognised format gives an empty string.
            return "";
        }
    }
}
