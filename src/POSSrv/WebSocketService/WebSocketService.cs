/*
 * Serves WebSocket endpoints for POS terminal operations. Acceptor accepts upgrades under
 * /api/devices or /api/pos, builds a WebSocketHandler and attaches one OnMessage handler chosen
 * from the lowercased path. Run then receives complete messages until the socket leaves the Open
 * state. Each message handler calls POSWebService or ServiceCommand and sends the serialized
 * payload of the returned Result back on the same socket. WebSocketConnection and
 * WebSocketManagerMiddleware form a separate callback pipeline: the middleware accepts any
 * WebSocket request and passes text, binary and close messages to one shared connection object's
 * callbacks.
 */
using POSSrv.Base;
using POSSrv.Control;
using POSSrv.DTO.Response;
using POSSrv.Interface;
using System;
using System.IO;
using System.Text;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc;
using POSSrv.Models;
using POSSrv.Services.POSWebService;
using Newtonsoft.Json;
using POSSrv.DTO.Request;
using Serilog;

namespace POSSrv.WebSocketService
{
    /// <summary>
    /// Callback holder for the middleware; each callback defaults to a no-op, so invoking one
    /// before assignment does nothing.
    /// </summary>
    public class WebSocketConnection
    {
        public WebSocketConnection()
        {
        }
        /// <summary>
        /// Passes this instance to a configuration delegate so the caller can assign callbacks.
        /// </summary>
        public void Start(Action<WebSocketConnection> connection)
        {
            connection(this);
        }
        /// <summary>
        /// Sends only while the socket is open and silently drops the message otherwise; unlike
        /// WebSocketHandler.SendAsync, it takes no lock.
        /// </summary>
        public async Task SendAsync(WebSocket socket, string message)
        {
            if (socket.State == WebSocketState.Open)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                await socket.SendAsync(new ArraySegment<byte>(bytes, 0, bytes.Length), WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        public Action<WebSocket> OnOpen { get; set; } = new Action<WebSocket>((webSocket) => { });
        public Action<WebSocket> OnClose { get; set; } = new Action<WebSocket>((webSocket) => { });
        public Action<WebSocket, string> OnMessage { get; set; } = new Action<WebSocket, string>((webSocket, message) => { });
        public Action<WebSocket, byte[]> OnBinary { get; set; } = new Action<WebSocket, byte[]>((webSocket, bytes) => { });
    }

    public class WebSocketHandler
    {
        /// <summary>
        /// 10,240 bytes: the size of each receive chunk, also passed as ReceiveBufferSize in Map.
        /// </summary>
        public const int BufferSize = 1024 * 10;
        WebSocket _socket;
        /// <summary>
        /// These start as no-op delegates; Acceptor adds handlers with +=, so the no-op stays first
        /// in each invocation list.
        /// </summary>
        public Action<WebSocket> OnOpen { get; set; } = new Action<WebSocket>((webSocket) => { });
        public Action<WebSocket> OnClose { get; set; } = new Action<WebSocket>((webSocket) => { });
        public Action<WebSocket, string> OnMessage { get; set; } = new Action<WebSocket, string>((webSocket, message) => { });
        /// <summary>
        /// Set only by the two constructors that take a URI source; Acceptor reads AbsolutePath and
        /// Segments from it.
        /// </summary>
        Uri Uri;
        public WebSocketHandler(WebSocket socket) {
            _socket = socket;
        }
        public WebSocketHandler(WebSocket socket, string uri) {
            _socket = socket;
            Uri = new Uri(uri);
        }
        public WebSocketHandler(WebSocket socket, HttpContext context)
        {
            _socket = socket;
            // Lowercased, so all later path and segment matching sees lowercase text.
            Uri = new Uri(($"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{context.Request.Path}").ToLower());
        }
        /// <summary>
        /// Serializes sends, since a WebSocket allows only one outstanding send. The message
        /// handlers call SendAsync without awaiting, so several sends can overlap.
        /// </summary>
        readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        public async Task SendAsync(WebSocket socket, string message)
        {
            if (socket.State == WebSocketState.Open)
            {
                byte[] mess = Encoding.UTF8.GetBytes(message);
                await sendLock.WaitAsync();
                try { await socket.SendAsync(new ArraySegment<byte>(mess, 0, mess.Length), WebSocketMessageType.Text, true, CancellationToken.None); }
                finally { sendLock.Release(); }
            }
        }
        /// <summary>
        /// Raises OnOpen, receives until the socket leaves the Open state, then completes a
        /// client-initiated close. Any exception is logged and reported through OnClose.
        /// </summary>
        async Task Run()
        {
            byte[] buffer = new byte[BufferSize];
            var seg = new ArraySegment<byte>(buffer);
            OnOpen(_socket);
            try
            {
                await Receive(_socket, (result, _buffer) =>
                {
                    switch (result.MessageType)
                    {
                        case WebSocketMessageType.Text:
                            // The buffer holds the whole reassembled message, not a single chunk.
                            string str = Encoding.UTF8.GetString(_buffer);
                            OnMessage(_socket, str);
                            break;
                        // A close frame arrives with Count 0; afterwards the state is
                        // CloseReceived and the receive loop exits.
                        case WebSocketMessageType.Close: OnClose(_socket); break;
                    }
                });
                // Replying with a close frame completes the handshake that the client started.
                if (_socket.State == WebSocketState.CloseReceived) await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception ex) { 
                Log.Fatal(ex, "Unhandled error");
                OnClose(_socket);
            }
        }
        /// <summary>
        /// Collects fragments until EndOfMessage, then passes the full bytes to the handler. For
        /// example, a 25,000-byte text might arrive as 10,240, 10,240 and 4,520 bytes. The handler
        /// runs synchronously, so an async OnMessage lambda runs only up to its first await before
        /// the next receive. SetLength(0) empties the stream for the next message.
        /// </summary>
        async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
        {
            byte[] buffer = new byte[BufferSize];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                handler(result, message.ToArray());
                message.SetLength(0);
            }
        }
        /// <summary>
        /// Non-WebSocket requests and paths outside /api/devices and /api/pos return without
        /// accepting the socket.
        /// </summary>
        public static async Task Acceptor(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest) { return; }
            var request = context.Request;
            var PathBase = (request.Path.HasValue ? request.Path.Value : string.Empty);
            if (!PathBase.StartsWith("/api/devices", StringComparison.OrdinalIgnoreCase) &&
               !PathBase.StartsWith("/api/pos", StringComparison.OrdinalIgnoreCase)) { return; }
            var segments = context.Request.Path.Value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            // This URI omits PathBase and is lowercased, so the device_id looked up in
            // Program.devices is the lowercase segment.
            var h = new WebSocketHandler(socket, $"{request.Scheme}://{context.Request.Host}{request.Path}".ToLower());
            h.OnOpen += new Action<WebSocket>(_socket => {
                Console.WriteLine("OnOpen");
            });
            h.OnClose += new Action<WebSocket>(_socket => {
                Console.WriteLine("OnClose");
            });
            //websocket://localhost:5050/api/devices/register - Регистрации/информация POS терминала
            //websocket://localhost:5050/api/devices/info     - Получить информацию о POS терминалах
            //websocket://localhost:5050/api/pos/saveconfig   - Сохранить конфигурации POS терминалов
            //websocket://localhost:5050/api/pos/{device_id}/purchase - Выполнить покупку на указанном устройстве
            //websocket://localhost:5050/api/pos/{device_id}/cancel - Отменить покупку на указанном устройстве
            var id = (h.Uri).AbsolutePath;
            switch (id)
            {
                case var s when s.StartsWith("/api/devices"):
                    {
                        // For "/api/devices/register", Uri.Segments is "/", "api/", "devices/",
                        // "register", four entries, so index 3 is the command. Any other count,
                        // such as "/api/devices" with three entries, selects "info".
                        var device_id = h.Uri.Segments.Length == 4 ? h.Uri.Segments[3].Replace("/", "") : "info";
                        switch (device_id)
                        {
                            case "register":
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                {
                                    h.RegisterTerminalMessage(message);
                                });
                                break;
                            case "info":
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                {
                                    // The message content is ignored; any message triggers a reply
                                    // with the device list.
                                    h.GetTerminalMessage("");
                                });
                                break;
                            // Unrecognised device commands echo each message back.
                            default:
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                {
                                    Console.WriteLine("OnMessage " + message);
                                    await h.SendAsync(socket, "Echo: " + message);
                                });
                                break;
                        }
                    }
                    break;
                case var p when p.StartsWith("/api/pos"):
                    {
                        // "/api/pos/abc/purchase" has five segments, giving command "purchase" and
                        // device "abc". "/api/pos/saveconfig" has four, giving command
                        // "saveconfig" and an empty device. Other counts give an empty command,
                        // which selects the echo branch.
                        string device_cmd = h.Uri.Segments.Length == 5 ? h.Uri.Segments[4].Replace("/", "") : (h.Uri.Segments.Length == 4 ? h.Uri.Segments[3].Replace("/", "") : "");
                        string device_id = h.Uri.Segments.Length == 5 ? h.Uri.Segments[3].Replace("/", "") : "";
                        switch (device_cmd)
                        {
                            case "saveconfig":
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                {
                                    // The message content is not passed on; any message triggers a
                                    // save.
                                    h.SaveConfigMessage();
                                });
                                break;
                            case "purchase":
                                {
                                    // For an unknown device no OnMessage handler is added, so
                                    // messages reach only the no-op default while the socket stays
                                    // open.
                                    if (Program.devices.ContainsKey(device_id))
                                    {
                                        Program.devices[device_id].AddConnection(socket);
                                        h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                        {
                                            h.PurchaseTerminalMessage(device_id, message);
                                        });
                                    }
                                }
                                break;
                            case "cancel":
                                {
                                    if (Program.devices.ContainsKey(device_id))
                                    {
                                        Program.devices[device_id].AddConnection(socket);
                                        h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                        {
                                            h.CancelledTerminalMessage(device_id, message);
                                        });
                                    }
                                }
                                break;
                            default:
                                h.OnMessage += new Action<WebSocket, string>(async (_socket, message) =>
                                {
                                    Console.WriteLine("OnMessage " + message);
                                    await h.SendAsync(socket, "Echo: " + message);
                                });
                                break;
                        }
                    }
                    break;
            }
            // Awaited, so the HTTP request stays active for the socket's whole lifetime.
            await h.Run();
        }
        /// <summary>
        /// Only enables WebSocket handling with a 60-second keep-alive and a receive buffer of
        /// BufferSize; it does not register Acceptor.
        /// </summary>
        public static void Map(IApplicationBuilder app)
        {
            app.UseWebSockets(new WebSocketOptions
            {
                KeepAliveInterval = TimeSpan.FromSeconds(60),
                ReceiveBufferSize = BufferSize,
            });
        }
        /// <summary>
        /// Matches the Result subtype and sends only its _data; other subtypes are serialized
        /// whole, and a null result sends nothing. The send tasks are not awaited, so the catch
        /// covers only the lookup and serialization.
        /// </summary>
        protected void GetTerminalMessage(string data)
        {
            try
            {
                Result _result = POSWebService.GetDeviceData(data);
                switch (_result)
                {
                    case Result<DeviceDTO[]> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<HTTPValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ErrorResponse> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    default: if (_result != null) SendAsync(_socket, JsonConvert.SerializeObject(_result)); break;
                }
            }
            catch (Exception e) { SendAsync(_socket, JsonConvert.SerializeObject(Result.Fail(e.Message))); }
        }
        protected void RegisterTerminalMessage(string data)
        {
            try
            {
                // The parsed value is not used, but malformed JSON throws here, so invalid input
                // is answered with Result.Fail before RegisterDevice sees the raw text.
                var content = JsonConvert.DeserializeObject(data);
                Result _result = POSWebService.RegisterDevice(data);
                switch (_result)
                {
                    case Result<DeviceDTO> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<HTTPValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ErrorResponse> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    default: if (_result != null) SendAsync(_socket, JsonConvert.SerializeObject(_result)); break;
                }
            }
            catch (Exception e) { SendAsync(_socket, JsonConvert.SerializeObject(Result.Fail(e.Message))); }
        }
        protected void SaveConfigMessage()
        {
            try
            {
                Result _result = POSWebService.SaveConfig();
                switch (_result)
                {
                    case Result<BaseResponseDTO> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<HTTPValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ErrorResponse> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    default: if (_result != null) SendAsync(_socket, JsonConvert.SerializeObject(_result)); break;
                }
            }
            catch (Exception e) { SendAsync(_socket, JsonConvert.SerializeObject(Result.Fail(e.Message))); }
        }
        /// <summary>
        /// Deserializes the message into PerformPurchaseDTO for the device. On an exception it
        /// sends the bare message text as a JSON string instead of a Result.Fail object.
        /// </summary>
        protected void PurchaseTerminalMessage(string device_id, string data)
        {
            try
            {
                var dto = JsonConvert.DeserializeObject<PerformPurchaseDTO>(data);
                Result _result = ServiceCommand.Purchase(device_id, dto);
                switch (_result)
                {
                    case Result<DeviceDTO> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<HTTPValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ErrorResponse> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    default: if (_result != null) SendAsync(_socket, JsonConvert.SerializeObject(_result)); break;
                }
            }
            catch (Exception e) { SendAsync(_socket, JsonConvert.SerializeObject(e.Message)); }
        }
        /// <summary>
        /// Works like PurchaseTerminalMessage, but deserializes PerformVoidDTO and calls
        /// ServiceCommand.Cancel.
        /// </summary>
        protected void CancelledTerminalMessage(string device_id, string data)
        {
            try
            {
                var dto = JsonConvert.DeserializeObject<PerformVoidDTO>(data);
                Result _result = ServiceCommand.Cancel(device_id, dto);
                switch (_result)
                {
                    case Result<DeviceDTO> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<HTTPValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ValidationError> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    case Result<ErrorResponse> result: SendAsync(_socket, JsonConvert.SerializeObject(result._data)); break;
                    default: if (_result != null) SendAsync(_socket, JsonConvert.SerializeObject(_result)); break;
                }
            }
            catch (Exception e) { SendAsync(_socket, JsonConvert.SerializeObject(e.Message)); }
        }
    }

    /// <summary>
    /// Accepts every WebSocket request regardless of path and passes other requests to the next
    /// middleware. One WebSocketConnection serves all sockets, so each callback receives the socket
    /// to tell clients apart.
    /// </summary>
    public class WebSocketManagerMiddleware
    {
        private readonly RequestDelegate _next;
        private readonly WebSocketConnection _connection;

        public WebSocketManagerMiddleware(RequestDelegate next, WebSocketConnection connection)
        {
            _next = next;
            _connection = connection;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
                PathString pathString = context.Request.Path;
                _connection.OnOpen(socket);
                try
                {
                    await Receive(socket, (result, buffer) =>
                    {
                        switch (result.MessageType)
                        {
                            case WebSocketMessageType.Text:
                                string data = Encoding.UTF8.GetString(buffer);
                                _connection.OnMessage(socket, data);
                                break;
                            case WebSocketMessageType.Binary:
                                _connection.OnBinary(socket, buffer);
                                break;
                            case WebSocketMessageType.Close: _connection.OnClose(socket); break;
                        }
                    });
                    if (socket.State == WebSocketState.CloseReceived) await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                }
                catch (WebSocketException)
                {
                    _connection.OnClose(socket);
                }
            }
            else
            {
                await _next(context);
            }
        }

        /// <summary>
        /// Same reassembly as WebSocketHandler.Receive, but it reads in 1,024-byte chunks.
        /// </summary>
        private async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
        {
            var buffer = new byte[1024];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                handler(result, message.ToArray());
                message.SetLength(0);
            }
        }
    }
}
