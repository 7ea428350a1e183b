/*
 * Builds and parses the JSON messages exchanged as commands. Each message is an object with a
 * numeric CMD member, and some commands add fields: address and port, a PIN, a sub-command, or a
 * value. The Get methods fill an entity, serialize it with DataContractJsonSerializer into a
 * memory stream and return the bytes as UTF-8 text. Parse reverses this in two passes: it first
 * reads CMD alone through the base contract, then rewinds and reads the same bytes again as the
 * subclass for that command. All entities derive from JsonSimpleEntity, so every parse result can
 * be returned as that type.
 */
namespace PipeJson
{
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;

    public class JsonCommand
    {
        /// <summary>
        /// These strings match the JSON member names the entity fields produce, because a
        /// DataMember without an explicit Name uses the field name.
        /// </summary>
        private const string _tagAddress = "ADDRESS";
        private const string _tagCmd = "CMD";
        private const string _tagPin = "PIN";
        private const string _tagPort = "PORT";
        private const string _tagSubCmd = "SUBCMD";

        public static string GetConnectClient(string iAddress, int iPort)
        {
            JsonConnectEntity entity = new JsonConnectEntity();
            // TCP_START_CLIENT matches the connect branch in Parse, so the reply round-trips as
            // JsonConnectEntity.
            entity.CMD = (byte)CMD.TCP_START_CLIENT;
            entity.ADDRESS = iAddress;
            entity.PORT = iPort;
            // The serializer writes UTF-8 JSON by default, so decoding the buffer as UTF-8 gives
            // the exact text. For example, port 8080 appears as the JSON number 8080 and the
            // address as a JSON string.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                new DataContractJsonSerializer(typeof(JsonConnectEntity)).WriteObject(stream, entity);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static string GetInputPinCode(string iPin)
        {
            JsonPinEntity entity = new JsonPinEntity();
            // CHECK_PIN matches the PIN branch in Parse.
            entity.CMD = (byte)CMD.CHECK_PIN;
            entity.PIN = iPin;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                // PIN is serialized as a JSON string, so a PIN such as "0012" keeps its leading
                // zeros.
                new DataContractJsonSerializer(typeof(JsonPinEntity)).WriteObject(stream, entity);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// The output has only the CMD member. For example, a simple SLEEP message fed back into
        /// Parse yields a JsonSubCmdEntity whose SUBCMD is 0, because missing members keep their
        /// default values.
        /// </summary>
        public static string GetSimpleCmd(CMD iCmd)
        {
            JsonSimpleEntity entity = new JsonSimpleEntity();
            // Only enum values within byte range survive this cast unchanged.
            entity.CMD = (byte)iCmd;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                new DataContractJsonSerializer(typeof(JsonSimpleEntity)).WriteObject(stream, entity);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads CMD first, then re-reads the same stream as the subtype that code maps to; callers
        /// downcast the result based on CMD.
        /// </summary>
        public static JsonSimpleEntity Parse(string iJson)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(iJson);
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                stream.Write(buffer, 0, buffer.Length);
                // Writing the buffer leaves the position at its end, so the stream must be rewound
                // before the first read.
                stream.Seek(0L, System.IO.SeekOrigin.Begin);
                // The base contract skips members it does not declare, so a full connect or PIN
                // message still reads here with only CMD set. Malformed or empty JSON throws from
                // this call, and Parse does not catch it.
                object obj2 = new DataContractJsonSerializer(typeof(JsonSimpleEntity)).ReadObject(stream);
                // TCP_START_SERVER, TCP_DISCONNECT, ASK_STATES and any unknown value return the base
                // entity with only CMD filled in.
                switch ((CMD)((JsonSimpleEntity)obj2).CMD)
                {
                    case CMD.TCP_START_SERVER:
                        break;

                    case CMD.TCP_START_CLIENT:
                        {
                            // Rewind needed because the first ReadObject left the stream at its
                            // end.
                            stream.Seek(0L, System.IO.SeekOrigin.Begin);
                            // This second read replaces obj2, so the returned object takes CMD
                            // from the same JSON again, along with ADDRESS and PORT.
                            obj2 = new DataContractJsonSerializer(typeof(JsonConnectEntity)).ReadObject(stream);
                            break;
                        }
                    case CMD.TCP_DISCONNECT:
                        break;

                    // SLEEP and WORKING share the sub-command shape; only SHOW_PIN_INPUT carries VALUE as well.
                    case CMD.SLEEP:
                        {
                            stream.Seek(0L, System.IO.SeekOrigin.Begin);
                            // If the JSON has no SUBCMD member, the field stays 0 rather than
                            // failing, because the member is not marked required.
                            obj2 = new DataContractJsonSerializer(typeof(JsonSubCmdEntity)).ReadObject(stream);
                            break;
                        }
                    case CMD.WORKING:
                        {
                            stream.Seek(0L, System.IO.SeekOrigin.Begin);
                            obj2 = new DataContractJsonSerializer(typeof(JsonSubCmdEntity)).ReadObject(stream);
                            break;
                        }
                    case CMD.ASK_STATES:
                        break;

                    case CMD.SHOW_PIN_INPUT:
                        {
                            stream.Seek(0L, System.IO.SeekOrigin.Begin);
                            // JsonValueEntity derives from JsonSubCmdEntity, so this result
                            // exposes SUBCMD as well as VALUE.
                            obj2 = new DataContractJsonSerializer(typeof(JsonValueEntity)).ReadObject(stream);
                            break;
                        }
                    case CMD.CHECK_PIN:
                        {
                            stream.Seek(0L, System.IO.SeekOrigin.Begin);
                            obj2 = new DataContractJsonSerializer(typeof(JsonPinEntity)).ReadObject(stream);
                            break;
                        }
                    default:
                        break;
                }
                // Every branch yields a JsonSimpleEntity subtype, so this cast does not produce
                // null for parsed input.
                return (obj2 as JsonSimpleEntity);
            }
        }

        /// <summary>
        /// Field names here are the JSON member names, so renaming a field changes the message
        /// format on both the sending and parsing sides.
        /// </summary>
        [DataContract]
        public class JsonConnectEntity : JsonSimpleEntity
        {
            [DataMember]
            public string ADDRESS;
            [DataMember]
            public int PORT;
        }

        [DataContract]
        public class JsonPinEntity : JsonSimpleEntity
        {
            [DataMember]
            public string PIN;
        }

        [DataContract]
        public class JsonSimpleEntity
        {
            /// <summary>
            /// Every message carries this member, and Parse switches on it to choose which subclass
            /// to read.
            /// </summary>
            [DataMember]
            public byte CMD;
        }

        [DataContract]
        public class JsonSubCmdEntity : JsonSimpleEntity
        {
            [DataMember]
            public byte SUBCMD;
        }

        [DataContract]
        public class JsonValueEntity : JsonSubCmdEntity
        {
            [DataMember]
            public string VALUE;
        }
    }
}
