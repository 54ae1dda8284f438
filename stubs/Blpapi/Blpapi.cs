// Stand-in for Bloomberg's client library: only the members that Bloomberg.ApiService calls. It speaks
// to the stand-in server of stubs/BlpServer over TCP, one JSON object a line both ways.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Bloomberglp.Blpapi
{
    public class SessionOptions
    {
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
    }

    public class Session
    {
        #region Private fields
        private readonly SessionOptions options;
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;
        private Task<string> pendingLine;
        #endregion

        public Session(SessionOptions sessionOptions)
        {
            options = sessionOptions;
        }

        #region Public methods
        public bool Start()
        {
            try
            {
                client = new TcpClient(options.ServerHost, options.ServerPort);
            }
            catch (SocketException)
            {
                return false;
            }

            reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            return true;
        }

        public bool OpenService(string uri)
        {
            writer.WriteLine(new JObject { ["open"] = uri }.ToString(Formatting.None));

            var answer = reader.ReadLine();
            return (answer != null) && (bool)Parse(answer)["opened"];
        }

        public Service GetService(string uri)
        {
            // Unlike the real library, which throws for a service that has not been opened, this
            // stub returns a Service for any URI.
            return new Service(uri);
        }

        /// <summary>
        /// The correlation ID is ignored here, whereas the real library attaches it to the messages
        /// of the response.
        /// </summary>
        public void SendRequest(Request request, CorrelationID correlationId)
        {
            writer.WriteLine(request.Json.ToString(Formatting.None));
        }

        /// <summary>
        /// Waits up to 5 seconds for the next event; a closed connection gives SessionTerminated.
        /// </summary>
        public Event NextEvent()
        {
            pendingLine ??= reader.ReadLineAsync();

            // The real parameterless NextEvent blocks until an event arrives. This stub instead
            // gives a TIMEOUT event after its fixed wait.
            if (Task.WaitAny(new Task[] { pendingLine }, TimeSpan.FromSeconds(5)) < 0)
            {
                return new Event(Event.EventType.TIMEOUT, new Message[0]);
            }

            var line = pendingLine.IsCompletedSuccessfully ? pendingLine.Result : null;
            pendingLine = null;

            if (line == null)
            {
                return new Event(Event.EventType.SESSION_STATUS,
                                 new[] { new Message("SessionTerminated", new JObject()) });
            }

            var evt = Parse(line);
            return new Event(Enum.Parse<Event.EventType>((string)evt["type"]),
                             evt["messages"].Select(m => new Message((string)m["type"], m["body"])));
        }

        public void Stop()
        {
            client.Dispose();
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Reads a line as it is written, leaving date-like strings as strings.
        /// </summary>
        private static JObject Parse(string line)
        {
            return JsonConvert.DeserializeObject<JObject>(line, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }
        #endregion
    }

    public class Service
    {
        private readonly string uri;

        internal Service(string serviceUri)
        {
            uri = serviceUri;
        }

        public Request CreateRequest(string operationName)
        {
            return new Request(uri, operationName);
        }
    }

    public class Request
    {
        internal Request(string serviceUri, string operationName)
        {
            Json = new JObject { ["service"] = serviceUri, ["request"] = operationName, ["body"] = new JObject() };
        }

        internal JObject Json { get; }

        /// <summary>
        /// Appends value to the array element name, creating it when absent.
        /// </summary>
        public void Append(string name, string value)
        {
            var body = (JObject)Json["body"];
            if (!(body[name] is JArray values))
            {
                body[name] = values = new JArray();
            }

            values.Add(value);
        }
    }

    public class CorrelationID
    {
    }

    public class Event : IEnumerable<Message>
    {
        public enum EventType
        {
            PARTIAL_RESPONSE,
            RESPONSE,
            TIMEOUT,
            SESSION_STATUS
        }

        private readonly List<Message> messages;

        internal Event(EventType type, IEnumerable<Message> eventMessages)
        {
            Type = type;
            messages = eventMessages.ToList();
        }

        public EventType Type { get; }

        public IEnumerator<Message> GetEnumerator()
        {
            return messages.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Name
    {
        private readonly string name;

        public Name(string nameString)
        {
            name = nameString;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public class Message
    {
        private readonly JToken body;

        internal Message(string messageType, JToken messageBody)
        {
            MessageType = new Name(messageType);
            body = messageBody;
        }

        public Name MessageType { get; }

        public Element AsElement => new Element(MessageType.ToString(), body);

        public override string ToString()
        {
            return MessageType + " = " + body.ToString(Formatting.Indented);
        }
    }

    public static class Schema
    {
        public enum Datatype
        {
            BOOL,
            FLOAT32,
            FLOAT64,
            INT32,
            INT64,
            STRING,
            SEQUENCE,
            CHOICE
        }
    }

    /// <summary>
    /// A named JSON value: an object's properties are its elements, an array's items its values.
    /// </summary>
    public class Element
    {
        private readonly JToken value;

        internal Element(string elementName, JToken elementValue)
        {
            Name = new Name(elementName);
            value = elementValue;
        }

        #region Public properties
        public Name Name { get; }

        public bool IsArray => value is JArray;

        public IEnumerable<Element> Elements => (value as JObject)?.Properties().Select(p => new Element(p.Name, p.Value))
                                                ?? Enumerable.Empty<Element>();

        public int NumElements => Elements.Count();

        public int NumValues => (value as JArray)?.Count ?? 1;

        public Schema.Datatype Datatype
        {
            get
            {
                switch ((IsArray ? value.First : value)?.Type)
                {
                    case JTokenType.Object:
                        return Schema.Datatype.SEQUENCE;
                    case JTokenType.Boolean:
                        return Schema.Datatype.BOOL;
                    case JTokenType.Integer:
                        return Schema.Datatype.INT64;
                    case JTokenType.Float:
                        return Schema.Datatype.FLOAT64;
                    default:
                        return Schema.Datatype.STRING;
                }
            }
        }
        #endregion

        #region Public methods
        /// <summary>
        /// An object or array comes back as an Element carrying this element's name, a scalar as
        /// its plain value.
        /// </summary>
        public object GetValue(int index)
        {
            var item = IsArray ? value[index] : value;
            return (item is JContainer) ? new Element(Name.ToString(), item) : ((JValue)item).Value;
        }

        public bool GetValueAsBool() => Convert.ToBoolean(GetValue(0));

        public float GetValueAsFloat32() => Convert.ToSingle(GetValue(0));

        public double GetValueAsFloat64() => Convert.ToDouble(GetValue(0));

        public int GetValueAsInt32() => Convert.ToInt32(GetValue(0));

        public long GetValueAsInt64() => Convert.ToInt64(GetValue(0));

        public string GetValueAsString() => Convert.ToString(GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
        #endregion
    }
}
