// Stand-in for a Bloomberg API server: serves a JSON data file { serviceUri: { security: { field: value } } }
// on the loopback address, over the line protocol of the stand-in client library in stubs/Blpapi.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BlpServer
{
    public class Server : IDisposable
    {
        #region Private fields
        private readonly JObject data;
        private readonly TcpListener listener;
        #endregion

        /// <summary>
        /// Starts listening at once; port 0 picks a free one.
        /// </summary>
        public Server(int port, string dataFilePath)
        {
            data = Parse(File.ReadAllText(dataFilePath));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Task.Run(AcceptClients);
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Dispose()
        {
            listener.Stop();
        }

        #region Private methods
        private static JObject Parse(string text)
        {
            return JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
        }

        private async Task AcceptClients()
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var message = Parse(line);
                    if (message["open"] != null)
                    {
                        writer.WriteLine(new JObject { ["opened"] = data[(string)message["open"]] != null }.ToString(Formatting.None));
                        continue;
                    }

                    Answer(message, writer);
                }
            }
        }

        /// <summary>
        /// Writes one event per listed security, every one but the last a partial response.
        /// </summary>
        private void Answer(JObject request, StreamWriter writer)
        {
            var service = data[(string)request["service"]];
            var securities = (request["body"]["securities"] ?? new JArray()).ToList();
            var fields = request["body"]["fields"] ?? new JArray();
            var responseType = ((string)request["request"]).Replace("Request", "Response");

            for (int index = 0; index < securities.Count; index++)
            {
                var security = (string)securities[index];
                var fieldData = new JObject();
                foreach (string field in fields)
                {
                    var value = service?[security]?[field];
                    if (value != null)
                    {
                        fieldData[field] = value.DeepClone();
                    }
                }

                var securityData = new JObject { ["security"] = security, ["fieldData"] = fieldData };
                var body = new JObject { ["securityData"] = new JArray(securityData) };
                var evt = new JObject
                {
                    ["type"] = (index < securities.Count - 1) ? "PARTIAL_RESPONSE" : "RESPONSE",
                    ["messages"] = new JArray(new JObject { ["type"] = responseType, ["body"] = body }),
                };

                writer.WriteLine(evt.ToString(Formatting.None));
            }
        }
        #endregion
    }

    public static class Program
    {
        /// <summary>
        /// Arguments: the port (0 picks a free one) and the data file. Runs until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            using var server = new Server(int.Parse(args[0]), args[1]);
            Console.WriteLine($"Serving {args[1]} on port {server.Port}; Ctrl+C stops.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
