/*
 * Serves the WebSocket API for POS devices on a websocket-sharp server, routing each text message
 * by the path of its session's request URI. Paths under /api/devices register or list devices.
 * Paths under /api/pos/{id}/ run the ping, purchase, cancel and last-result commands through
 * ServiceCommand. The Result subtype each command returns decides what JSON is sent back, and
 * exceptions become ValidationError or ErrorResponse replies instead of reaching the server.
 * Registering a device adds service paths for it on Program.socketServer, and those paths are
 * served by this same class.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using WebSocketSharp.Server;
using WebSocketSharp;
using Microsoft.AspNetCore.Http.Features;
using System.Net.WebSockets;
using POSServer.Interface;
using POSServer.POSTerminals;
using WebSocket = System.Net.WebSockets.WebSocket;

namespace POSServer
{
    /// <summary>
    /// Carries a numeric error code alongside the message; the last-result handler copies ErrorCode
    /// into the ErrorResponse it sends back.
    /// </summary>
    public class ServiceCommandsExceptions : Exception
    {
        public int ErrorCode { get; private set; }

        public ServiceCommandsExceptions(int errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }

    public class POSWebService : WebSocketBehavior
    {
        /// <summary>
        /// The next middleware in an ASP.NET Core pipeline. Only the RequestDelegate constructor
        /// sets it, and Invoke uses it.
        /// </summary>
        private readonly RequestDelegate _next;
        private Dictionary<string, WebSocket> _sockets = new Dictionary<string, WebSocket>();

        /// <summary>
        /// Parameterless constructor that websocket-sharp needs to create an instance per session
        /// through AddWebSocketService&lt;POSWebService&gt;. In that case _next stays null.
        /// </summary>
        public POSWebService() { }

        // конструктор класса
        public POSWebService(RequestDelegate next)
        {
            _next = next;
        }


        /// <summary>
        /// Accepts WebSocket upgrade requests and takes a connection id from the sid query value,
        /// or a new GUID when sid is absent. Every other request is passed on to _next.
        /// </summary>
        public async Task Invoke(HttpContext context)
        {
            if (context.WebSockets.IsWebSocketRequest)
            {
                WebSocket webSocket = await context.WebSockets.AcceptWebSocketAsync();

                // Получаем уникальный идентификатор для каждого соединения
                string socketId = (context.Request.Query.ContainsKey("sid")) ?  context.Request.Query["sid"].ToString() : Guid.NewGuid().ToString();
            }
            else
            {
                await _next(context);
            }
        }

        private void POSWebService_OnReceive(object sender, MessageEventArgs e)
        {

        }

        protected override void OnMessage(MessageEventArgs e)
        {
            base.OnMessage(e);


            // Обработка только текстовых сообщений
            if (!e.IsText)
            {
                // Non-text frames get this plain reply, and processing stops here.
                SendAsync("Error data", null);
                return;
            }

            try
            {
                // Определение метода в websocket uri  
                Uri uri = Context.RequestUri;
                // Uri.Segments keeps the slashes: /api/devices/register splits into /, api/,
                // devices/ and register. Four segments therefore means one name after devices, and
                // fewer means the bare collection.
                if (uri.AbsolutePath.StartsWith("/api/devices"))
                {
                    // DeviceRegister 
                    if (uri.Segments.Length == 4)
                    {
                        // Replace strips the slash that Segments keeps when the path continues, so
                        // /api/devices/T1/ still yields T1.
                        string method = uri.Segments[3].Replace("/", "");
                        Result? res = null;
                        switch (method)
                        {
                            case "register":
                                try
                                {
                                    var deviceConfig = JsonConvert.DeserializeObject<DeviceDTO>(e.Data);
                                    // The subtype of the Result from DeviceRegister selects the
                                    // reply; only a successful Result<DeviceDTO> adds routes.
                                    res = ServiceCommand.DeviceRegister(deviceConfig);

                                    switch (res)
                                    {
                                        case Result<DeviceDTO> devRes:
                                            List<string> commands = new List<string> { "devices/{device_id}", "pos/{device_id}/ping", "pos/{device_id}/purchase" };
                                            foreach (var cmd in commands)
                                            {
                                                // Substitutes the registered id into each route. For
                                                // id T1 this adds /api/devices/T1, /api/pos/T1/ping
                                                // and /api/pos/T1/purchase.
                                                Program.socketServer.AddWebSocketService<POSServer.POSWebService>($"/api/{cmd.Replace("{device_id}", devRes._data.id)}");
                                            }
                                            Send(JsonConvert.SerializeObject(devRes._data));
                                            break;
                                        case Result<HTTPValidationError> http:
                                            Send(JsonConvert.SerializeObject(http._data));
                                            break;
                                        case Result<ValidationError> vf:
                                            Send(JsonConvert.SerializeObject(vf._data));
                                            break;
                                        case Result<ErrorResponse> err:
                                            Send(JsonConvert.SerializeObject(err._data));
                                            break;
                                        default:
                                            // Any other Result type is sent whole rather than just
                                            // its _data.
                                            if (res != null)
                                                Send(JsonConvert.SerializeObject(res));
                                            break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Deserialization or registration failures are reported as a
                                    // ValidationError whose msg is the exception text.
                                    ValidationError vf = new ValidationError();
                                    vf.msg = ex.Message;
                                    Send(JsonConvert.SerializeObject(vf));
                                }
                                break;
                            default:
                                // Any other last segment is treated as a device id. The reply is
                                // the bare device array when the Result holds one, otherwise the
                                // Result object itself.
                                res = GetDeviceData(method);
                                Send(JsonConvert.SerializeObject(res is Result<DeviceDTO[]> devices ? devices._data : res));
                                break;
                        }
                    }
                    else
                    {
                        // The bare /api/devices path lists every device. The array is serialized
                        // with StringEnumConverter so enum fields appear as names rather than
                        // numbers.
                        Result res = ServiceCommand.GetDevices();

                        switch (res)
                        {
                            case Result<DeviceDTO[]> devRes:
                                Send(JsonConvert.SerializeObject(devRes._data, Formatting.None, new JsonSerializerSettings
                                {
                                    Converters = new List<JsonConverter> { new StringEnumConverter() }
                                }));
                                break;
                            case Result<ErrorResponse> err:
                                Send(JsonConvert.SerializeObject(err._data));
                                break;
                            default:
                                Send(JsonConvert.SerializeObject(res));
                                break;
                        }
                    }
                }
                else
                {
                    if (uri.AbsolutePath.StartsWith("/api/pos"))
                    {
                        // Commands need exactly five segments, as in /api/pos/T1/ping. A trailing
                        // slash after the command makes segment 4 "ping/", which matches no case,
                        // so nothing is sent.
                        if (uri.Segments.Length == 5)
                        {
                            string device_id = uri.Segments[3].Replace("/", "");
                            Result? res = null;

                            switch (uri.Segments[4])
                            {
                                case "ping":
                                    // Check device connected
                                    res = ServiceCommand.Ping(device_id);
                                    break;
                                case "purchase":
                                    // Run COMMAND
                                    try
                                    {
                                        var cmdDeviceRun = JsonConvert.DeserializeObject<PerformPurchaseDTO>(e.Data);
                                        res = ServiceCommand.Purchase(device_id, cmdDeviceRun);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A purchase body that cannot be processed is answered
                                        // here at once. res stays null, so the reply switch below
                                        // sends nothing more.
                                        ValidationError vf = new ValidationError();
                                        vf.msg = ex.Message;
                                        Send(JsonConvert.SerializeObject(vf));
                                    }
                                    break;
                                case "cancel":
                                    // Cancel COMMAND
                                    try
                                    {
                                        var cmdDeviceVoid = JsonConvert.DeserializeObject<PerformVoidDTO>(e.Data);
                                        res = ServiceCommand.Cancel(device_id, cmdDeviceVoid);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Gives the same immediate reply as purchase when the
                                        // PerformVoidDTO body cannot be processed.
                                        ValidationError vf = new ValidationError();
                                        vf.msg = ex.Message;
                                        Send(JsonConvert.SerializeObject(vf));
                                    }
                                    break;
                                case "last-result":
                                    // Last result COMMAND
                                    try
                                    {
                                        res = ServiceCommand.LastResultOperation(device_id);
                                    }
                                    catch (ServiceCommandsExceptions ex)
                                    {
                                        // ServiceCommandsExceptions is caught before Exception so
                                        // the reply keeps its own ErrorCode.
                                        res = Result.Fail<ErrorResponse>(new ErrorResponse { success = false, code = ex.ErrorCode, error = ex.Message ?? "" });
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any other failure maps to the generic Exception status,
                                        // with the English description and the exception text
                                        // appended.
                                        res = Result.Fail<ErrorResponse>(new ErrorResponse { success = false, code = POSCode.Code(POSCode.Status.Exception), error = POSCode.Description(POSCode.Status.Exception, "en") + " > " + ex.Message });
                                    }
                                    break;
                            }

                            // Stays empty unless a Result was produced, so unknown commands and
                            // failures already answered above send nothing.
                            string outData = string.Empty;

                            switch (res)
                            {
                                case Result<BaseResponseDTO> com:
                                    outData = JsonConvert.SerializeObject(com._data);
                                    break;
                                case Result<HTTPValidationError> http:
                                    outData = JsonConvert.SerializeObject(http._data);
                                    break;
                                case Result<ValidationError> vf:
                                    outData = JsonConvert.SerializeObject(vf._data);
                                    break;
                                case Result<ErrorResponse> err:
                                    outData = JsonConvert.SerializeObject(err._data);
                                    break;
                                default:
                                    if (res != null)
                                        outData = JsonConvert.SerializeObject(res);
                                    break;
                            }

                            if (!String.IsNullOrWhiteSpace(outData))
                            {
                                Send(outData);
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Any exception not handled by a command-specific catch is answered with the
                // generic Exception ErrorResponse.
                ErrorResponse err = new ErrorResponse();
                err.success = false;
                err.code = POSCode.Code(POSCode.Status.Exception);
                err.error = POSCode.Description(POSCode.Status.Exception, "en") + " > " + ex.Message;
                Send(JsonConvert.SerializeObject(err));
            }
        }

        /// <summary>
        /// Only defers to the base behaviour; no per-session state is set up here or in OnClose.
        /// </summary>
        protected override void OnOpen()
        {
            base.OnOpen();
        }

        protected override void OnClose(CloseEventArgs e)
        {
            base.OnClose(e);
        }

        /// <summary>
        /// A null or empty id returns every device. Otherwise the configured terminals are filtered
        /// by id, which gives an empty array rather than an error when nothing matches. Exceptions
        /// become Result.Fail with the message.
        /// </summary>
        public static Result GetDeviceData(string device_id)
        {
            Result res;

            try
            {
                res = string.IsNullOrEmpty(device_id) ? ServiceCommand.GetDevices() : Result.Ok(Program.deviceConfig.POSTerminalsInfo().Where(device => device.id == device_id).ToArray());
            }
            catch (Exception ex)
            {
                res = Result.Fail(ex.Message);
            }
            return res;
        }

        /// <summary>
        /// Performs the same registration as the register message but adds no routes.
        /// Deserialization and registration errors come back as Result.Fail.
        /// </summary>
        public static Result RegisterDevice(string DeviceRegisterData)
        {
            Result res;

            try
            {
                var param = JsonConvert.DeserializeObject<DeviceDTO>(DeviceRegisterData);
                res = ServiceCommand.DeviceRegister(param);
            }
            catch (Exception ex)
            {
                res = Result.Fail(ex.Message);
            }
            return res;
        }

        /// <summary>
        /// Wraps ServiceCommand.SaveConfig so any exception becomes a failed Result instead of
        /// propagating.
        /// </summary>
        public static Result SaveConfig()
        {
            Result res;
            try
            {
                res = ServiceCommand.SaveConfig();
            }
            catch (Exception ex)
            {
                res = Result.Fail(ex.Message);
            }
            return res;
        }
    }
}
