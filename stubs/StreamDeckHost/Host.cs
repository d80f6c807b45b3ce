// Stand-in for the Stream Deck application, which these machines lack, and no more of it than the
// plug-in talks to: it launches the plug-in as the application does, serves its WebSocket on
// 127.0.0.1, sends it the events read as JSON lines from standard input, and prints what it sends
// back, one line each.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace StreamDeckHost
{
    public sealed class Host
    {
        /// <summary>
        /// The host's one device, made fresh for each run.
        /// </summary>
        public string DeviceId { get; } = Guid.NewGuid().ToString("N");

        /// <summary>
        /// An empty UUID leaves -pluginUUID out of the plug-in's arguments.
        /// </summary>
        public string PluginUuid { get; set; } = Guid.NewGuid().ToString("N").ToUpperInvariant();

        public string RegisterEvent { get; set; } = "registerPlugin";

        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: StreamDeckHost <plug-in executable> < events.jsonl");
                return 2;
            }
            return await new Host().RunAsync(args[0], Console.In, Console.Out);
        }

        public async Task<int> RunAsync(string pluginPath, TextReader events, TextWriter output)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();

            var start = new ProcessStartInfo(pluginPath) { ArgumentList = { "-port", port.ToString() } };
            if (PluginUuid != "")
            {
                start.ArgumentList.Add("-pluginUUID");
                start.ArgumentList.Add(PluginUuid);
            }
            start.ArgumentList.Add("-registerEvent");
            start.ArgumentList.Add(RegisterEvent);
            start.ArgumentList.Add("-info");
            start.ArgumentList.Add(JsonSerializer.Serialize(new { devices = new[] { new { id = DeviceId } } }));
            using var plugin = Process.Start(start)!;

            var connection = listener.GetContextAsync();
            if (await Task.WhenAny(connection, plugin.WaitForExitAsync()) != connection)
            {
                output.WriteLine($"host: the plug-in exited with code {plugin.ExitCode} without connecting");
                return 1;
            }
            var socket = (await (await connection).AcceptWebSocketAsync(null)).WebSocket;

            output.WriteLine(await ReceiveAsync(socket)); // the registration
            var replies = Task.Run(async () =>
            {
                for (string? reply; (reply = await ReceiveAsync(socket)) != null;)
                    output.WriteLine(reply);
            });

            for (string? line; (line = await events.ReadLineAsync()) != null;)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var ev = JsonNode.Parse(line)!.AsObject();
                ev["device"] = DeviceId;
                await socket.SendAsync(Encoding.UTF8.GetBytes(ev.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }

            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
            await replies;
            await plugin.WaitForExitAsync();
            return plugin.ExitCode;
        }

        /// <summary>
        /// One whole text message, or null once the plug-in closes the connection.
        /// </summary>
        private static async Task<string?> ReceiveAsync(WebSocket socket)
        {
            var buffer = new byte[8192];
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
