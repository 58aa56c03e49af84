// Stands in for the BRALEVEX desktop phone app: writes <LocalApplicationData>/BRALEVEX/ipc.json, serves
// ws://127.0.0.1:<port>/v1/outlook for the add-in's BralevexIpcClient and reads typed commands on stdin
// that play the world outside (callers, colleagues). Every message in and out is printed as one line.
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace BRALEVEX.DesktopApp
{
    internal static class Program
    {
        internal static readonly JsonSerializerOptions Json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly object PrintGate = new object();

        private static int Main(string[] args)
        {
            int port = 0;
            string dataPath = Path.Combine(AppContext.BaseDirectory, "desktop-data.json");
            for (int index = 0; index + 1 < args.Length; index += 2)
            {
                if (args[index] == "--port")
                {
                    port = int.Parse(args[index + 1]);
                }
                else if (args[index] == "--data")
                {
                    dataPath = args[index + 1];
                }
            }

            var state = new DesktopState(JsonNode.Parse(File.ReadAllText(dataPath)).AsObject());
            HttpListener listener = Listen(ref port);
            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(33)).Replace('+', '-').Replace('/', '_');
            string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRALEVEX", "ipc.json");
            Directory.CreateDirectory(Path.GetDirectoryName(configPath));
            var config = new JsonObject
            {
                ["version"] = 1, ["transport"] = "websocket", ["host"] = "127.0.0.1", ["port"] = port, ["token"] = token, ["path"] = "/v1/outlook"
            };
            File.WriteAllText(configPath, config.ToJsonString());
            using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => DeleteConfig(configPath, token));
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => DeleteConfig(configPath, token));
            Print("BRALEVEX Desktop-App (Stand-in) wartet auf ws://127.0.0.1:" + port + "/v1/outlook; " + configPath + " geschrieben.");
            _ = AcceptLoopAsync(listener, token, state);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                state.RunTyped(line.Trim());
            }

            listener.Stop();
            DeleteConfig(configPath, token);
            Print("Beendet; ipc.json gelöscht.");
            return 0;
        }

        internal static void Print(string line)
        {
            lock (PrintGate)
            {
                Console.WriteLine(line);
            }
        }

        internal static void PrintMessage(string direction, string type, JsonObject payload)
        {
            string text = payload.ToJsonString(Json);
            Print(direction + " " + type + " " + (text.Length > 300 ? text.Substring(0, 300) + "…" : text));
        }

        private static HttpListener Listen(ref int port)
        {
            for (int attempt = 0; ; attempt++)
            {
                int candidate = port != 0 ? port : Random.Shared.Next(49152, 65536);
                var listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + candidate + "/");
                try
                {
                    listener.Start();
                    port = candidate;
                    return listener;
                }
                catch (HttpListenerException) when (port == 0 && attempt < 20)
                {
                }
            }
        }

        private static void DeleteConfig(string path, string token)
        {
            try
            {
                if (File.Exists(path) && File.ReadAllText(path).Contains(token))
                {
                    File.Delete(path);
                }
            }
            catch (IOException)
            {
            }
        }

        private static async Task AcceptLoopAsync(HttpListener listener, string token, DesktopState state)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => ServeAsync(context, token, state));
            }
        }

        private static async Task ServeAsync(HttpListenerContext context, string token, DesktopState state)
        {
            if (context.Request.Url.AbsolutePath != "/v1/outlook" || !context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                Print("Anfrage an " + context.Request.Url.AbsolutePath + " abgewiesen (404).");
                return;
            }

            if (context.Request.Headers["Authorization"] != "Bearer " + token)
            {
                context.Response.StatusCode = 401;
                context.Response.Close();
                Print("Verbindung ohne gültiges Token abgewiesen (401).");
                return;
            }

            WebSocketContext socketContext = await context.AcceptWebSocketAsync(null);
            var session = new Session(socketContext.WebSocket);
            Print("Add-in verbunden (" + context.Request.Headers["X-BRALEVEX-Client"] + ").");
            try
            {
                await session.ReceiveAsync(state);
            }
            catch (Exception error)
            {
                Print("Verbindung abgebrochen: " + error.Message);
            }
            finally
            {
                state.Remove(session);
                session.Close();
                Print("Add-in getrennt.");
            }
        }
    }

    // One WebSocket connection of the add-in; messages leave in the order they were posted.
    internal sealed class Session
    {
        private readonly WebSocket _socket;
        private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>();

        internal Session(WebSocket socket)
        {
            _socket = socket;
            _ = Task.Run(WriteLoopAsync);
        }

        internal void Post(string type, JsonObject payload)
        {
            var envelope = new JsonObject
            {
                ["version"] = 2, ["id"] = Guid.NewGuid().ToString("D"), ["type"] = type,
                ["timestamp"] = DateTime.UtcNow.ToString("O"), ["payload"] = payload
            };
            string json = envelope.ToJsonString(Program.Json);
            Program.PrintMessage("->", type, payload);
            _outbox.Writer.TryWrite(json);
        }

        internal void Close()
        {
            _outbox.Writer.TryComplete();
        }

        internal async Task ReceiveAsync(DesktopState state)
        {
            var buffer = new byte[65536];
            while (_socket.State == WebSocketState.Open)
            {
                int count = 0;
                WebSocketReceiveResult result;
                do
                {
                    if (count == buffer.Length)
                    {
                        await _socket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "64 KiB", CancellationToken.None);
                        return;
                    }

                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        return;
                    }

                    count += result.Count;
                }
                while (!result.EndOfMessage);

                state.Handle(this, Encoding.UTF8.GetString(buffer, 0, count));
            }
        }

        private async Task WriteLoopAsync()
        {
            await foreach (string json in _outbox.Reader.ReadAllAsync())
            {
                try
                {
                    await _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }
}
