// Stand-in for the payment terminal on TCP/IP: a listener on this machine that answers each ping
// line with the connected reply, one JSON object a line.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Stubs
{
    /// <summary>
    /// Listens on the loopback address, at the given port or a free one.
    /// </summary>
    public sealed class TcpTerminal : IDisposable
    {
        private readonly TcpListener listener;

        public TcpTerminal(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _ = AcceptAsync();
        }

        public string Address => ((IPEndPoint)listener.LocalEndpoint).Address.ToString();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        // Ends when the listener stops.
        private async Task AcceptAsync()
        {
            while (true)
            {
                _ = AnswerAsync(await listener.AcceptTcpClientAsync());
            }
        }

        private static async Task AnswerAsync(TcpClient client)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    if ((string)JsonNode.Parse(line)["Command"] == "Ping")
                    {
                        await writer.WriteLineAsync(new JsonObject { ["Command"] = "Ping", ["Status"] = "Connected" }.ToJsonString());
                    }
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
