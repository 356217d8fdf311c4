/*
 * Starts built programs of the repository as child processes and talks to them for the tests. Proc
 * works out the repository root and the build configuration from the test binary's location,
 * launches "dotnet <dll>" with both output streams collected into Output, and kills the whole
 * process tree on Stop. PrivatTerminal and Server each reserve loopback ports, start their
 * program, and poll until it accepts connections, throwing with the captured output if it never
 * does. Server also prepares a temporary working directory, wraps HTTP calls so each returns the
 * status and parsed JSON, and offers a one-message WebSocket exchange.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace POSServer.Tests
{
    // Starts a built program of the repository as a process, the way the README does.
    public class Proc : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binary directory until src/POSServer.csproj appears,
        /// so the depth of the build output does not matter.
        /// </summary>
        public static readonly string Root = FindRoot();
        /// <summary>
        /// AppContext.BaseDirectory looks like ".../bin/Release/net10.0/", whose parent's name
        /// "Release" is reused to find the program builds of the same configuration.
        /// </summary>
        public static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        private Process process;
        public readonly StringBuilder Output = new StringBuilder();

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "src", "POSServer.csproj"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>
        /// Port 0 lets the operating system choose a free port; the listener is closed again so the
        /// started program can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Start(string project, string dll, string arguments, string workDir)
        {
            // For project "src" and dll "POSServer.dll" this runs
            // Root/src/bin/<Configuration>/net10.0/POSServer.dll; the path is quoted so spaces in
            // Root keep it one argument.
            var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(Root, project, "bin", Configuration, "net10.0", dll)}\" {arguments}")
            {
                WorkingDirectory = workDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // The statistics that a purchase sends go to a closed loopback port, not out of the machine.
            info.Environment["HTTPS_PROXY"] = "http://127.0.0.1:9";
            // The culture of the program's users, whose decimal separator is a comma.
            info.Environment["LANG"] = "uk_UA.UTF-8";
            process = Process.Start(info);
            // Output events arrive on pool threads, so Output is locked both here and by every
            // reader.
            process.OutputDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
            // Asynchronous reading starts only after both handlers are attached, so no early line
            // goes unhandled.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Stop()
        {
            // Does nothing when no process runs, so a second Stop and a Restart before the first
            // start both pass through.
            if (process == null) return;
            // Kill(true) ends the whole process tree, and WaitForExit then lets its ports and
            // files be released before any restart.
            if (!process.HasExited) process.Kill(true);
            process.WaitForExit();
            process = null;
        }

        public virtual void Dispose() => Stop();
    }

    // The PrivatBank JSON terminal stand-in on a free loopback port.
    public class PrivatTerminal : Proc
    {
        /// <summary>
        /// Set before the constructor body runs, so Start can pass the port as the program's only
        /// argument.
        /// </summary>
        public readonly int Port = FreePort();

        public PrivatTerminal()
        {
            Start("stubs/PrivatTerminal", "PrivatTerminal.dll", Port.ToString(), Root);
            // Up to 100 tries 100 ms apart, about 10 s; the first connection that succeeds is
            // disposed at once and the constructor returns.
            for (int i = 0; i < 100; i++)
            {
                try { using var client = new TcpClient("127.0.0.1", Port); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("PrivatTerminal did not start: " + Output);
        }
    }

    // The POS server in a fresh working directory, Kestrel and its WebSocket server on free loopback ports.
    public class Server : Proc
    {
        /// <summary>
        /// Each Server gets its own temporary directory, which becomes the program's working
        /// directory holding config.json and later devices.json.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("posserver-").FullName;
        public readonly int HttpPort = FreePort(), WsPort = FreePort();
        public readonly HttpClient Http;

        public Server()
        {
            // The program's WebSocket server takes its port from this file, while HTTP goes to
            // HttpPort through --urls.
            File.WriteAllText(Path.Combine(Dir, "config.json"), $"{{\"server\":\"127.0.0.1\",\"port\":{WsPort}}}");
            File.Copy(Path.Combine(Root, "stubs", "bpos", "libcBPOSLib.so"), Path.Combine(Dir, "libcBPOSLib.so"));
            Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{HttpPort}"), Timeout = TimeSpan.FromSeconds(60) };
            Restart();
        }

        public void Restart()
        {
            // Stopping first lets Restart reuse the same ports and directory, so a saved
            // devices.json is read again.
            Stop();
            Start("src", "POSServer.dll", $"--urls http://127.0.0.1:{HttpPort}", Dir);
            // Up to 200 polls of /api/test 100 ms apart, about 20 s; .Result wraps connection
            // failures in an AggregateException, which is swallowed while the program is still
            // starting.
            for (int i = 0; i < 200; i++)
            {
                try { if (Http.GetAsync("/api/test").Result.IsSuccessStatusCode) return; }
                catch (AggregateException) { }
                Thread.Sleep(100);
            }
            throw new Exception("POSServer did not start: " + Output);
        }

        public async Task<(int status, JsonElement body)> Send(HttpMethod method, string path, string json = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (json != null) request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await Http.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            // An empty body yields default JsonElement (ValueKind Undefined); Clone detaches the
            // element from its JsonDocument so it stays readable afterwards. A body that is not
            // JSON throws.
            return ((int)response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
        }

        public Task<(int status, JsonElement body)> Get(string path) => Send(HttpMethod.Get, path);

        public Task<(int status, JsonElement body)> Post(string path, string json = null) => Send(HttpMethod.Post, path, json);

        public async Task<string> Register(string id, string protocol, string properties, string model = "Ingenico_All", string type = "privatbank")
        {
            // Values are inserted without escaping, so id, type, model and protocol must contain
            // no quotes, and properties must already be JSON object text.
            var (status, body) = await Post("/api/devices/register", $"{{\"id\":\"{id}\",\"name\":\"{id}\",\"type\":\"{type}\",\"model\":\"{model}\",\"protocol\":\"{protocol}\",\"properties\":{properties}}}");
            Assert.Equal(200, status);
            // Returns the id the server echoes back.
            return body.GetProperty("id").GetString();
        }

        // Sends one message over a WebSocket and returns the first answer.
        public static async Task<string> Ask(string url, string message)
        {
            using var ws = new ClientWebSocket();
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await ws.ConnectAsync(new Uri(url), cts.Token);
            // websocket-sharp fails a message that arrives before its server side has finished opening
            await Task.Delay(200);
            await ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, cts.Token);
            var answer = new MemoryStream();
            var buffer = new byte[8192];
            WebSocketReceiveResult result;
            do
            {
                // Frames are appended until EndOfMessage, so an answer longer than the 8192-byte
                // buffer is returned whole; the 30 s token bounds the connect, the send and every
                // receive.
                result = await ws.ReceiveAsync(buffer, cts.Token);
                answer.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(answer.ToArray());
        }

        public override void Dispose()
        {
            // The process is stopped before Dir is deleted so that none of its files are still
            // open; a failed delete is ignored.
            base.Dispose();
            Http.Dispose();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
