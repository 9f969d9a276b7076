using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveDex.Plugin.VelneMex.iSMP
{
    /// <summary>
    /// Carries requests to the terminal and brings back its replies.
    /// </summary>
    public interface IDAL
    {
        Task Init(ISettingsService settingsService);

        Task<string> ProcessTransactionAsync(string request, Action<string> onProgressUpdate);

        void CloseConnection();
    }

    /// <summary>
    /// Builds the requests sent to the terminal, one JSON object a line.
    /// </summary>
    public static class RequestBuilder
    {
        public static string CreatePingRequest()
        {
            return JsonConvert.SerializeObject(new { Command = "Ping" });
        }
    }

    /// <summary>
    /// Reads the terminal's replies.
    /// </summary>
    public static class ResponseBuilder
    {
        public static bool IsConnected(string response)
        {
            JObject reply = JObject.Parse(response);
            return (string)reply["Command"] == "Ping" && (string)reply["Status"] == "Connected";
        }
    }
}

namespace MelveDex.Plugin.VelneMex.iSMP.Droid.Communcation
{
    /// <summary>
    /// Talks to the terminal over TCP/IP: one request line out, one reply line back. The connection
    /// opens on the first request and stays open until CloseConnection.
    /// </summary>
    public class DAL : IDAL
    {
        private string address;
        private int port;
        private TcpClient client;
        private StreamReader reader;
        private StreamWriter writer;

        public Task Init(ISettingsService settingsService)
        {
            // Reads only, without connecting: Init runs on the Bluetooth path too, where an unset port reads as 0.
            address = settingsService.GetValue(SettingType.TerminalIPAddress);
            port = Convert.ToInt32(settingsService.GetValue(SettingType.TerminalPort));
            return Task.CompletedTask;
        }

        public async Task<string> ProcessTransactionAsync(string request, Action<string> onProgressUpdate)
        {
            if (client == null)
            {
                onProgressUpdate($"Connecting to the terminal at {address}:{port}");
                TcpClient connecting = new TcpClient();
                await connecting.ConnectAsync(address, port);
                client = connecting;
                reader = new StreamReader(client.GetStream());
                writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
            }
            onProgressUpdate("Sending request to the terminal");
            await writer.WriteLineAsync(request);
            string response = await reader.ReadLineAsync();
            onProgressUpdate("Reply received from the terminal");
            return response;
        }

        public void CloseConnection()
        {
            client?.Close();
            client = null;
        }
    }
}
