using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Linq;

namespace PluginRevit
{
    /**
     * Contains enumerations for PipeMessage objects and methods for (de)serialization and creating answers
     */
    public class PipeMessage
    {
        /**
         * Possible commands for evaluation and response - informs what action should or did Revit / Dekstop App commit with this message
         */
        public enum ECommand
        {
            INSERT,
            REPLACE,
            APPLY,
            EXIST_ASK,
            OK,
            FAILED
        }

        /**
         * Possible types for construction objects - informs what kind of Data does this message hold
         */
        public enum EType
        {
            COMPOSITION,
            MATERIAL
        }

        // type created for message sending, subtype BIM Object type, data holds object information transferred in Big API format, options are empty as in MVP there are no options
        // command describes the action that should be done / was done with the object
        // id holds the unique id of the element
        public string type;
        public EType subtype;
        public ECommand command;
        public string id;
        public dynamic data;
        public dynamic options;
        // unique id used for each message created during a session
        public string messageId;
        // informs if the message is intended as an answer to another message (by providing the id of the message being answered) or not (string is "0")
        public string responseId = "";

        /// <summary>
        /// With no argument this builds an outgoing message with empty data and options; id, type
        /// and responseId must be set by the caller before serializing. A string shorter than eight
        /// characters throws in Substring.
        /// </summary>
        public PipeMessage(string message = null)
        {
            messageId = generateId(8);
            if (message == null)
            {
                data = new JObject();
                options = new JObject();
            }
            else
            {
                // Text format specification:
                // type|id|subtype|command|data

                type = message.Substring(0, 8);
                // Both prefixed formats share a fixed-width header: each field is eight characters
                // and followed by one separator, so the offsets are 0, 9, 18, 27, 36, 45 and the
                // payload starts at 54. An unknown prefix leaves every field at its default and
                // data and options null.
                if (type == "pipetext" || type == "pipejson")
                {
                    // copy data to message structure
                    id = message.Substring(9, 8).Trim();
                    subtype = parseType(message.Substring(18, 8).Trim());
                    command = parseCommand(message.Substring(27, 8).Trim());
                    messageId = message.Substring(36, 8).Trim();
                    responseId = message.Substring(45, 8).Trim();
                    // The raw payload is kept first so that, for pipejson, it can be parsed and
                    // then replaced by its inner data field.
                    data = message.Substring(54);

                    if (type == "pipejson")
                    {
                        // parse json strings to json object
                        dynamic jsonRootObject = JsonConvert.DeserializeObject(data);
                        data = jsonRootObject.data;
                        options = jsonRootObject.options;
                    }
                } else if (type == "purejson")
                {
                    // Skips the eight-character prefix and its separator. Everything, including
                    // the ids, comes from the JSON body.
                    dynamic jsonRootObject = JsonConvert.DeserializeObject(message.Substring(9));
                    data = jsonRootObject.data;
                    options = jsonRootObject.options;
                    // A missing type or command yields a null key, and the dictionary lookup
                    // throws.
                    subtype = parseType((string)jsonRootObject.type);
                    command = parseCommand((string)jsonRootObject.command);
                    // This overwrites the generated id. If the sender omitted it, the result is
                    // null, which createAnswerObject treats as "no response".
                    messageId = jsonRootObject.messageId;
                    responseId = jsonRootObject.responseId;
                    id = jsonRootObject.id;
                }
            }
        }

        /// <summary>
        /// The type must be one of the three prefixes; anything else yields an empty string. The
        /// two prefixed formats call id.PadLeft, so id must not be null.
        /// </summary>
        public string createPipeString(string type = "pipetext")
        {
            if (type == "pipetext")
            {
                // create padded strings for command and type
                string sType = serializeType(subtype).PadLeft(8);

                string sCommand = serializeCommand(command).PadLeft(8);

                // PadLeft only pads and never truncates. A field longer than eight characters
                // shifts every later offset the receiver reads.
                return type + "|" + id.PadLeft(8) + "|" + sType + "|" + sCommand + "|" + messageId.PadLeft(8) + "|" + responseId.PadLeft(8) + "|" + data.ToString();
            }
            else if (type == "pipejson")
            {
                // Create a JObject
                JObject obj = new JObject();

                // Add fields to the JObject
                obj["data"] = data;
                obj["options"] = options;
                
                // create padded strings for command and type
                string sType = serializeType(subtype).PadLeft(8);

                string sCommand = serializeCommand(command).PadLeft(8);

                // Serialize the dynamic object to JSON

                var settings = new JsonSerializerSettings
                {
                    StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
                };

                string jsonData = JsonConvert.SerializeObject(obj, settings);

                return type + "|" + id.PadLeft(8) + "|" + sType + "|" + sCommand + "|" + messageId.PadLeft(8) + "|" + responseId.PadLeft(8) + "|" + jsonData;
            }
            else if (type == "purejson")
            {
                JObject obj = new JObject();

                // Add fields to the JObject
                obj["data"] = data;
                obj["id"] = id;
                obj["type"] = serializeType(subtype);
                obj["options"] = options;
                obj["command"] = serializeCommand(command);
                obj["messageId"] = messageId;
                obj["responseId"] = responseId;

                var settings = new JsonSerializerSettings
                {
                    StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
                };

                string jsonData = JsonConvert.SerializeObject(obj, settings);

                return type + "|" + jsonData;
            }
            else
            {
                return "";
            }
        }

        // Create a message object that is an answer to the current one (has the current message id as the responseId), or with an empty responseId if current message id is "0".
        // This is to shortcut the necessity to complete 2 steps after creation of the first message. (message creation and update of the response object)
        public PipeMessage createAnswerObject()
        {
            // Only the response link is set. Id, subtype, command and data start empty and must be
            // filled by the caller.
            PipeMessage answer = new PipeMessage();
            if (this.messageId != null && this.messageId != "0")
            {
                answer.responseId = this.messageId;
            }
            return answer;
        }

        public static string generateId(int length)
        {
            // Each character is drawn from 62 symbols, so an eight-character id has 62^8, about
            // 2.2e14, possible values.
            return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }
        private static PipeMessage.ECommand parseCommand(string command)
        {
            // The lookup is case-sensitive and uses the exact wire spelling, e.g. "insert" but
            // "OK".
            if (commandMapper.ContainsKey(command))
            {
                return commandMapper[command];
            } 
            else
            {
                throw new InvalidCastException("Invalid command");
            }
        }

        private static string serializeCommand(PipeMessage.ECommand command)
        {
            if (commandMapper.ContainsValue(command))
            {
                // This is a reverse lookup; it returns a unique key because each enum value
                // appears only once in the mapper.
                return commandMapper.FirstOrDefault(pair => pair.Value == command).Key;
            }
            else
            {
                throw new InvalidCastException("serializeCommand - Invalid command");
            }
        }

        private static PipeMessage.EType parseType(string type)
        {
            if (typeMapper.ContainsKey(type))
            {
                return typeMapper[type];
            } else
            {
                throw new InvalidCastException("Invalid type");
            }
        }

        private static string serializeType(PipeMessage.EType type)
        {
            if (typeMapper.ContainsValue(type))
            {
                return typeMapper.FirstOrDefault(pair => pair.Value == type).Key;
            }
            else
            {
                throw new InvalidCastException("serializeType - Invalid type");
            }
        }

        /// <summary>
        /// These keys are the wire spellings of the commands and must match the companion app
        /// exactly.
        /// </summary>
        private static Dictionary<string, PipeMessage.ECommand> commandMapper = new Dictionary<string, PipeMessage.ECommand>()
        {
            { "insert", PipeMessage.ECommand.INSERT },
            { "replace", PipeMessage.ECommand.REPLACE },
            { "apply", PipeMessage.ECommand.APPLY },
            { "EXISTASK", PipeMessage.ECommand.EXIST_ASK },
            { "OK", PipeMessage.ECommand.OK },
            { "FAILED", PipeMessage.ECommand.FAILED }
        };

        private static Dictionary<string, PipeMessage.EType> typeMapper = new Dictionary<string, PipeMessage.EType>()
        {
            { "skladby", PipeMessage.EType.COMPOSITION },
            { "materialy", PipeMessage.EType.MATERIAL }
        };

        private static Random random = new Random();
    }
}
