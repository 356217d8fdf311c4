/*
 * Exposes an HTTP API for managing POS terminals and running payment operations on them. Every
 * public action first logs the request method, scheme, host and path at Information level. Most
 * actions then either hand a WebSocket upgrade to WebSocketService.WebSocketHandler.Acceptor or
 * call a ServiceCommand method and turn the returned Result into a JSON response. That response is
 * written by the private SetResponse, by PrepareData.SetResponse, or by writing UTF-8 bytes
 * straight into Response.Body. Device state is shared through Program: deviceConfig holds
 * registered device configurations, deviceObject maps device ids to live terminal objects (changed
 * under a lock on the dictionary), and devices is checked before shutdown. DeviceConnect needs a
 * configuration entry in deviceConfig before it can build and ping a terminal object;
 * DeviceDisconnect later removes that object again.
 */
using Microsoft.AspNetCore.Mvc;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Diagnostics;

using Swashbuckle.AspNetCore.Annotations;

using POSServer.Interface;
using POSServer.POSTerminals;

using Serilog;


namespace POSServer.Controllers
{
    /// <summary>
    /// Every action route below starts with "/", which makes it absolute, so the "[controller]"
    /// prefix from the class route is not applied to any of them.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    [Produces("application/json")]
    public class POSController : Controller
    {
        /// <summary>
        /// Chooses the HTTP status from the runtime type of res: Result&lt;BaseResponseDTO&gt;,
        /// Result&lt;ResponseDTO&gt; and Result&lt;Merchants&gt; give 200,
        /// Result&lt;HTTPValidationError&gt; gives 400, Result&lt;ValidationError&gt; gives 422,
        /// and Result&lt;ErrorResponse&gt; gives 503. Any other non-null Result gives 500. It then
        /// writes the JSON body synchronously. It returns false only when building the body threw.
        /// </summary>
        private bool SetResponse(Result res, ControllerContext controller)
        {
            // Stays true unless one of the catch blocks below runs.
            var ret = true;
            var context = controller.HttpContext;
            // The content type is set first, so the fallback error bodies in the catch blocks are
            // also labelled as JSON.
            context.Response.ContentType = "application/json";
            // An empty string means no body is written. See the check before the write below.
            string content = string.Empty;
            try
            {
                // The inner try catches failures while serializing the payload. The outer catch is
                // reached only if building the fallback ErrorResponse in the inner catch throws as
                // well.
                try
                {
                    // Type patterns on generic Result instantiations. For typed results, only the
                    // _data payload is serialized and the Result wrapper is left out of the body.
                    switch (res)
                    {
                        case Result<BaseResponseDTO> baseResponseDTO:
                            context.Response.StatusCode = 200;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(baseResponseDTO._data);
                            break;
                        case Result<ResponseDTO> responseDTO:
                            context.Response.StatusCode = 200;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(responseDTO._data);
                            break;
                        case Result<Merchants> merchants:
                            context.Response.StatusCode = 200;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(merchants._data);
                            break;
                        // HTTPValidationError and ValidationError get different statuses, 400 and
                        // 422, so changing which type a ServiceCommand returns changes the status
                        // clients see.
                        case Result<HTTPValidationError> hTTPValidationError:
                            context.Response.StatusCode = 400;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(hTTPValidationError._data);
                            break;
                        case Result<ValidationError> validationError:
                            context.Response.StatusCode = 422;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(validationError._data);
                            break;
                        // An ErrorResponse payload is reported as 503, not as a 4xx status.
                        case Result<ErrorResponse> errorResponse:
                            context.Response.StatusCode = 503;
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(errorResponse._data);
                            break;
                        default:
                            // For a null res the status is left as it was, which is 200 unless set
                            // earlier, and Newtonsoft serializes null to the text "null", so the
                            // client gets 200 with body null.
                            if(res is not null) context.Response.StatusCode = 500;
                            // In the fallback case the whole Result object is serialized, not a
                            // _data payload.
                            content = Newtonsoft.Json.JsonConvert.SerializeObject(res);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, at Fatal level. The stack trace is not
                    // kept.
                    Log.Fatal($"{ex.Message}");
                    context.Response.StatusCode = 503;
                    // The error text is the Exception status description followed by " => " and
                    // the exception message.
                    content = Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorResponse()
                    {
                        success = false,
                        code = POSCode.Code(POSCode.Status.Exception),
                        error = POSCode.Description(POSCode.Status.Exception) + " => " + ex.Message
                    });
                    // A false return tells the caller that the body is the substitute
                    // ErrorResponse, not the requested payload.
                    ret = false;

                }
            }
            catch (Exception ex)
            {
                Log.Fatal($"{ex.Message}");
                context.Response.StatusCode = 503;
                content = Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.Exception),
                    error = POSCode.Description(POSCode.Status.Exception) + " => " + ex.Message
                });
                ret = false;
            }


            // Status and content type must be set before this write, because the first write to
            // the body starts sending the response headers.
            if (!string.IsNullOrEmpty(content))
            {
                byte[] body = System.Text.Encoding.UTF8.GetBytes(content);

                context.Response.Body.Write(body, 0, body.Length);
            }

            // The whole body is logged at Debug level, including any payment data it contains.
            Log.Debug($"Return: StatusCode {context.Response.StatusCode}; Content > {content}");

            return ret;
        }

        #region API
        /// <summary>
        /// A plain HTTP check that returns 200 with a fixed string and never touches terminals.
        /// </summary>
        [HttpGet("/api/test"), ProducesResponseType(200)]
        public IActionResult Test()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            return Ok("This is an HTTP GET request");
        }

        /// <summary>
        /// Has no HTTP verb attribute, so it matches any method on /api/test. It handles only
        /// WebSocket upgrades. Any other request gets 400 with an empty body.
        /// </summary>
        [Route("/api/test"), ApiExplorerSettings(IgnoreApi = true)]
        public async Task TestWebSocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                // Awaited, so the request stays open until the socket handler's task completes.
                await WebSocketService.WebSocketHandler.Acceptor(ControllerContext.HttpContext);

            }
            else
            {
                HttpContext.Response.StatusCode = 400;
            }
        }

        /// <summary>
        /// Unlike most actions, there is no return after the WebSocket branch, so the status and
        /// test JSON below are also written after Acceptor finishes.
        /// </summary>
        [HttpGet("/api/get"), ApiExplorerSettings(IgnoreApi = true)]
        public async Task Get()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);

            }
            context.Response.StatusCode = 200;
            // The body is a BaseResponseDTO with success true and a fixed completion message.
            byte[] body = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new BaseResponseDTO() { success = true, msg = "The test is completed" }));
            context.Response.Body.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Shuts down the whole process, but only when Program.devices is empty. Otherwise it
        /// returns a text message and the server keeps running.
        /// </summary>
        [HttpGet("/api/exit"), ApiExplorerSettings(IgnoreApi = true)]
        public string ExitApplication()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            string ret = "Ok";
            try
            {
                // Environment.Exit does not return, so on this path the "Ok" reply is never sent
                // to the client.
                if (Program.devices.Count == 0)
                    Environment.Exit(0);
                else
                    ret = "Abnormal close POS server.";
            }
            catch (Exception ex)
            {
                // Any exception from the count check or the exit call is returned to the caller as
                // plain message text.
                ret = ex.Message;
            }
            return ret;
        }
        /// <summary>
        /// Passes the raw request body text to VerificationResponse on a PrivatJSON instance built
        /// with no device configuration, then maps the Result through SetResponse.
        /// </summary>
        [HttpPost("/api/testprotocol/{protocol}"), ApiExplorerSettings(IgnoreApi = true)]
        public async Task testprotocol(string protocol, [FromBody] dynamic protocolData)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            Result res = new PrivatJSON()
                .VerificationResponse(
                    protocolData.ToString()
                    );
            SetResponse(res, ControllerContext);
        }


        /// <summary>
        /// Echoes the route id inside a JSON string. For example, /api/GetInfo/5 returns "Test 5".
        /// </summary>
        [HttpGet("/api/GetInfo/{id}"), ApiExplorerSettings(IgnoreApi = true)]
        [ProducesResponseType(200)]
        public JsonResult GetInfo(string id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            return new JsonResult("Test " + id);
        }

        /// <summary>
        /// Returns the device list from ServiceCommand.GetDevices, or upgrades the request to a
        /// WebSocket session when one is requested.
        /// </summary>
        [HttpGet("/api/devices"), ProducesResponseType(typeof(DeviceDTO), 200)]
        [SwaggerOperation(
            Summary = "Get all devices",
            Description = "Returns a list of all devices",
            Tags = new[] { "Values" },
            OperationId = "GetAllValues"
        )]
        public async Task GetDevices()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            var res = ServiceCommand.GetDevices();
            // On failure the body is res.ToString() with status 422, whatever text the Result type
            // produces there. It is not passed through SetResponse.
            if (!res.Success)
            {
                context.Response.StatusCode = 422;
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(res.ToString());
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }
            // The StringEnumConverter writes enum values by name, so a protocol field appears as
            // "IngenicoBPOS" rather than its numeric value. The success Result is expected to be a
            // Result<DeviceDTO[]>.
            string jsonRes = Newtonsoft.Json.JsonConvert.SerializeObject((res as Result<DeviceDTO[]>)._data, Newtonsoft.Json.Formatting.None,
                                            new Newtonsoft.Json.JsonSerializerSettings
                                            {
                                                Converters = new List<Newtonsoft.Json.JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter() }
                                            });
            context.Response.StatusCode = 200;
            byte[] jsonBody200 = System.Text.Encoding.UTF8.GetBytes(jsonRes);
            context.Response.Body.Write(jsonBody200, 0, jsonBody200.Length);
            // The full device list JSON is also logged at Information level.
            Log.Information(jsonRes);
            return;
        }
        /// <summary>
        /// Reads one stored configuration. An unknown id gives 404 with a ValidationError body, and
        /// a known id gives the DeviceDTO itself.
        /// </summary>
        [HttpGet("/api/devices/{device_id}")]
        [ProducesResponseType(typeof(DeviceDTO), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 404)]
        public IActionResult GetDeviceConfig(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // A null return is treated as "not registered".
            DeviceDTO device = Program.deviceConfig.GetDeviceConfig(device_id);
            if (device == null)
            {
                ValidationError _validationError = new ValidationError();
                _validationError.msg = "POS terminal not found";
                _validationError.type = "POS terminal";
                return NotFound(_validationError);
            }
            return Ok(device);
        }

        /// <summary>
        /// Asks a terminal for its information using only the connection parameters in the body.
        /// The terminal does not need to be registered in deviceConfig.
        /// </summary>
        [HttpPost("/api/device/{protocol}/information")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(HTTPValidationError), 400)]
        public async Task GetTerminalInfo(string protocol, [FromBody]dynamic connectParamsDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }

            // The bound dynamic body is turned back into text so it can be logged and then parsed
            // again as a JsonElement.
            string jsonConnectParams = connectParamsDTO.ToString();
            Log.Information("Body > " + $"{jsonConnectParams}");

            var connectParams = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonConnectParams);
            // An Undefined element is rejected with an ArgumentError ErrorResponse that goes
            // through SetResponse, so its status comes from SetResponse's type mapping.
            if (connectParams.ValueKind == System.Text.Json.JsonValueKind.Undefined)
            {
                Result fail = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ArgumentError),
                    error = POSCode.Description(POSCode.Status.ArgumentError) + " > mode params invalid"
                });
                SetResponse(fail, ControllerContext);
                return;
            }
            // When model state is invalid, the serialized ModelState dictionary itself becomes the
            // 400 body.
            if (!ModelState.IsValid)
            {
                context.Response.StatusCode = 400;
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(ModelState));
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }

            ProtocolType protocolType;
            // Enum.TryParse is case-sensitive and also accepts numeric text. So "PrivatJSON"
            // parses, "privatjson" fails with ProtocolIsNotSupported and status 400, and a digit
            // string parses even if no member has that value.
            if (!Enum.TryParse(protocol, out protocolType))
            {
                context.Response.StatusCode = 400;
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ProtocolIsNotSupported),
                    error = POSCode.Description(POSCode.Status.ProtocolIsNotSupported) + " > " + protocol
                }));
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }

            // A temporary device with empty id and name. It is not added to deviceConfig or to
            // Program.deviceObject.
            DeviceDTO device = new DeviceDTO { id = "", name = "", protocol = protocolType };
            Result res;
            // SetConnectParams fills the device's connection settings from the JSON and reports
            // false when they cannot be applied. That case becomes an ArgumentError sent through
            // SetResponse, while GetMerchants writes the same error with an explicit 400.
            if (ConnectParams.SetConnectParams(device, connectParams))
            {

                res = ServiceCommand.GetTerminalInfo(device);

            }
            else
            {
                res = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ArgumentError),
                    error = POSCode.Description(POSCode.Status.ArgumentError) + " > mode params invalid"
                });
            }
            SetResponse(res, ControllerContext);
        }

        /// <summary>
        /// Lists acquirers for a device id through ServiceCommand.GetAcquirers, using the same 422
        /// failure shape as GetDevices.
        /// </summary>
        [HttpGet("/api/devices/{device_id}/acquirers")]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        public async Task GetAcquirers(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            var res = ServiceCommand.GetAcquirers(device_id);
            if (!res.Success)
            {
                context.Response.StatusCode = 422;
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(res.ToString());
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }

            context.Response.StatusCode = 200;
            // On success the whole Result object is serialized, not just its _data, unlike
            // GetDevices.
            byte[] jsonBody200 = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(res));
            context.Response.Body.Write(jsonBody200, 0, jsonBody200.Length);
        }

        /// <summary>
        /// Builds a temporary device from the protocol route value and the connection JSON in the
        /// body, in the same order of checks as GetTerminalInfo. It then asks
        /// ServiceCommand.GetMerchants for the merchant list and writes the Result through
        /// SetResponse.
        /// </summary>
        [HttpPost("/api/devices/{bank}/{protocol}/merchants"), ProducesResponseType(typeof(Merchants), 200)]
        [ProducesResponseType(typeof(ErrorResponse), 400)]
        [SwaggerOperation(
            Summary = "Get all merchants of a terminal.",
            Description = "Returns a list of all merchants associated with the specified terminal.",
            Tags = new[] { "Merchants" },
            OperationId = "GetMerchants"
        )]
        public async Task GetMerchants(string bank, string protocol,
                        [FromBody, SwaggerParameter("JSON рядок, який описує TCP, RS232 чи Serial з'єднання", Required = true)] dynamic connectParamsDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            string jsonConnectParams = connectParamsDTO.ToString();
            Log.Information("Body > " + $"{jsonConnectParams}");

            var connectParams = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(jsonConnectParams);
            if (connectParams.ValueKind == System.Text.Json.JsonValueKind.Undefined)
            {
                Result fail = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ArgumentError),
                    error = POSCode.Description(POSCode.Status.ArgumentError) + " > mode params invalid"
                });
                SetResponse(fail, ControllerContext);
                return;
            }
            if (!ModelState.IsValid)
            {
                context.Response.StatusCode = 400;
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(ModelState));
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }


            ProtocolType protocolType;
            if (!Enum.TryParse(protocol, out protocolType))
            {
                context.Response.StatusCode = 400;
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ProtocolIsNotSupported),
                    error = POSCode.Description(POSCode.Status.ProtocolIsNotSupported) + " > " + protocol
                }));
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }

            DeviceDTO device = new DeviceDTO { id = "", name = "", protocol = protocolType };
            // Invalid connection parameters give an explicit 400 ErrorResponse here instead of
            // going through SetResponse.
            if (!ConnectParams.SetConnectParams(device, connectParams))
            {
                context.Response.StatusCode = 400;
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ArgumentError),
                    error = POSCode.Description(POSCode.Status.ArgumentError) + " > mode params invalid"
                }));
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }

            Result res = ServiceCommand.GetMerchants(device);

            SetResponse(res, ControllerContext);
        }

        /// <summary>
        /// Drops the live terminal object for device_id and marks its stored configuration as not
        /// connected. It answers 200 with an empty BaseResponseDTO whether or not the id was known.
        /// </summary>
        [HttpDelete("/api/device/{device_id}")]
        public IActionResult DeviceDisconnect(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            BaseResponseDTO response = new BaseResponseDTO();
            // The lookup happens outside the lock. Only the change to the shared dictionary is
            // done under the lock that DeviceConnect also uses when adding.
            if (Program.deviceObject.TryGetValue(device_id, out POSInterfaceBase terminal))
            {
                lock (Program.deviceObject)
                {
                    Program.deviceObject[device_id] = null;
                    Program.deviceObject.Remove(device_id);
                }
                DeviceDTO device = Program.deviceConfig.GetDeviceConfig(device_id);
                if (device != null)
                {
                    // Clearing connected makes the next DeviceConnect build a new terminal object
                    // and ping it again.
                    device.connected = false;
                }
            }
            return Ok(response);
        }

        /// <summary>
        /// A GET on this path is meant for WebSocket upgrades. A plain GET receives 404 with a
        /// BaseResponseDTO naming the path.
        /// </summary>
        [HttpGet("/api/devices/register"), ApiExplorerSettings(IgnoreApi = true)]
        public async Task DeviceRegisterSocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");

            var context = ControllerContext.HttpContext;

            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketService.WebSocketHandler.Acceptor(context);
                    return;
                }
                context.Response.StatusCode = 404;
                byte[] body404 = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new BaseResponseDTO
                {
                    success = false,
                    error = $"Method \"{HttpContext.Request.Path}\" not found"
                }));
                context.Response.Body.Write(body404, 0, body404.Length);
                return;
            }
            // Registration here uses an empty DeviceDTO, not data from the request.
            DeviceDTO jsonDevice = new DeviceDTO();
            var res = ServiceCommand.DeviceRegister(jsonDevice);
            if (!res.Success)
            {
                context.Response.StatusCode = 422;
                byte[] jsonErrBody = System.Text.Encoding.UTF8.GetBytes(res.ToString());
                context.Response.Body.Write(jsonErrBody, 0, jsonErrBody.Length);
                return;
            }
            context.Response.StatusCode = 200;
            byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(res.ToString());
            context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
        }
        /// <summary>
        /// Deserializes the body with Newtonsoft into a DeviceDTO and registers it through
        /// ServiceCommand.DeviceRegister. On failure it returns 422 with the Result object
        /// formatted by MVC.
        /// </summary>
        [HttpPost("/api/devices/register")]
        public IActionResult DeviceRegister([FromBody]dynamic jsonDeviceDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            DeviceDTO device = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceDTO>(jsonDeviceDTO.ToString());
            var res = ServiceCommand.DeviceRegister(device);
            if (!res.Success)
            {
                return StatusCode(422, res);
            }
            // The same DeviceDTO instance that was passed to DeviceRegister is serialized, with
            // enums written as names, and returned as raw JSON content.
            string jsonRes = Newtonsoft.Json.JsonConvert.SerializeObject(device, Newtonsoft.Json.Formatting.None,
                                            new Newtonsoft.Json.JsonSerializerSettings
                                            {
                                                Converters = new List<Newtonsoft.Json.JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter() }
                                            });
            return Content(jsonRes, "application/json");

        }

        /// <summary>
        /// Removes only the stored configuration. A terminal object still in Program.deviceObject
        /// is left there until DeviceDisconnect removes it. Delete returning false gives 404 with
        /// the id as the body.
        /// </summary>
        [HttpDelete("/api/devices/{device_id}")]
        public IActionResult DeviceDelete(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            BaseResponseDTO response = new BaseResponseDTO();
            if (!Program.deviceConfig.Delete(device_id))
                return NotFound(device_id);
            return Ok(response);
        }

        /// <summary>
        /// Makes sure a registered device has a live terminal object that answers Ping, and returns
        /// its configuration. A missing configuration gives 422, a failed ping gives 422 with the
        /// ping error, and an exception gives 400.
        /// </summary>
        [HttpPost("/api/device/connect/{device_id}")]
        [ProducesResponseType(typeof(DeviceDTO), 200)]
        [ProducesResponseType(typeof(ValidationError), 400)]
        [ProducesResponseType(typeof(ErrorResponse), 422)]
        public IActionResult DeviceConnect(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            DeviceDTO devConf = Program.deviceConfig.GetDeviceConfig(device_id);
            if (devConf == null)
            {
                ValidationError _validationError = new ValidationError();
                _validationError.msg = "POS terminal not found";
                _validationError.type = "POS terminal";
                return UnprocessableEntity(_validationError);
            }

            DeviceDTO devOut = devConf;
            POSInterfaceBase Terminal = null;

            // Work is done when no terminal object exists or the configuration says not connected.
            // For example, after DeviceDisconnect both hold, so a new object is built. If an
            // object exists but connected is false, the existing object is reused and pinged. When
            // both the object and the connected flag are present, the stored configuration is
            // returned with no ping.
            if (!Program.deviceObject.TryGetValue(devConf.id, out Terminal) || !devConf.connected)
            {
                try
                {
                    // Protocols not listed in this switch do nothing here. The request then ends
                    // with 200 and the configuration unchanged, so connected stays false.
                    switch (devConf.protocol)
                    {
                        case ProtocolType.IngenicoBPOS:
                        case ProtocolType.BPOS1_NO_CONFIRM:
                            if (Terminal == null)
                            {
                                Terminal = new IngenicoBPOS(devConf);
                                // Dictionary.Add throws if the id was added between the lookup and
                                // this line. The catch below then turns that into a 400 response.
                                lock (Program.deviceObject) Program.deviceObject.Add(devConf.id, Terminal);
                            }
                            // On a failed ping the new terminal object stays in
                            // Program.deviceObject while connected remains false. A later call
                            // reuses that object and pings it again.
                            var pingResult = Terminal.Ping();
                            if (pingResult.Success)
                            {
                                devConf.connected = true;
                                devOut = devConf;
                            }
                            else
                            {
                                ValidationError _validationError = new ValidationError();
                                _validationError.msg = pingResult.Error;
                                _validationError.type = "POS terminal";
                                return UnprocessableEntity(_validationError);
                            }
                            break;
                        case ProtocolType.PrivatJSON:
                        case ProtocolType.VerifonePrintec:
                            if (Terminal == null)
                            {
                                // The terminal class follows the configured protocol: PrivatJSON
                                // for PrivatJSON, otherwise VerifonePrintec.
                                Terminal = devConf.protocol == ProtocolType.PrivatJSON ? new PrivatJSON(devConf) : new VerifonePrintec(devConf);
                                lock (Program.deviceObject) Program.deviceObject.Add(devConf.id, Terminal);
                            }
                            var pingResultJSON = Terminal.Ping();
                            if (pingResultJSON.Success)
                            {
                                devConf.connected = true;
                                devOut = devConf;
                            }
                            else
                            {
                                ValidationError _validationError = new ValidationError();
                                _validationError.msg = pingResultJSON.Error;
                                _validationError.type = "POS terminal";
                                return UnprocessableEntity(_validationError);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while building or pinging the terminal becomes a
                    // ValidationError with status 400. Its message is logged at Fatal level.
                    ValidationError _validationError = new ValidationError();
                    _validationError.msg = ex.Message;
                    _validationError.type = "POS terminal";
                    Log.Fatal(ex.Message);
                    return StatusCode(400, _validationError);
                }

            }

            // devOut always refers to the same stored configuration object, so the response shows
            // its current connected flag.
            return Ok(devOut);
        }


        /// <summary>
        /// Persists the current device configuration through Program.deviceConfig.SaveConfig.
        /// </summary>
        [HttpPost("/api/pos/saveconfig")]
        public async Task SaveConfig()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketService.WebSocketHandler.Acceptor(context);
                    return;
                }
                context.Response.StatusCode = 404;
                byte[] body404 = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    error = $"{POSCode.Description(POSCode.Status.Exception)} > Method \"{HttpContext.Request.Path}\" not found",
                    code = POSCode.Code(POSCode.Status.Exception)
                }));
                context.Response.Body.Write(body404, 0, body404.Length);
                return;
            }
            // A failed save answers 400 with an ErrorResponse carrying the
            // DeviceConfigurationIsNotSaved code and description.
            if (!Program.deviceConfig.SaveConfig())
            {
                List<ValidationError> itemsDetails = new ValidationError[0].ToList();
                ValidationError items = new ValidationError();
                items.msg = "Current config don`t save";
                items.type = "Exception path";
                itemsDetails.Add(items);
                context.Response.StatusCode = 400;
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new ErrorResponse
                {
                    success = false,
                    error = POSCode.Description(POSCode.Status.DeviceConfigurationIsNotSaved),
                    code = POSCode.Code(POSCode.Status.DeviceConfigurationIsNotSaved)
                }));
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }


            // On success, msg carries deviceConfig.fileConfig, or an empty string when that is
            // null.
            context.Response.StatusCode = 200;
            byte[] jsonBody200 = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new BaseResponseDTO
            {
                success = true,
                msg = Program.deviceConfig.fileConfig??""
            }));
            context.Response.Body.Write(jsonBody200, 0, jsonBody200.Length);
        }

        /// <summary>
        /// A GET on /api/pos/saveconfig is handled here and the POST by SaveConfig. A WebSocket
        /// upgrade goes to Acceptor, and a plain GET gets 404 naming the path.
        /// </summary>
        [HttpGet("/api/pos/saveconfig"), ApiExplorerSettings(IgnoreApi = true)]
        public async Task SaveConfigWebsocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            byte[] body;
            if (HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketService.WebSocketHandler.Acceptor(context);
                    return;
                }
                context.Response.StatusCode = 404;
                body = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new BaseResponseDTO
                {
                    success = false,
                    error = $"Method \"{HttpContext.Request.Path}\" not found"
                }));
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            if (!Program.deviceConfig.SaveConfig())
            {
                List<ValidationError> itemsDetails = new ValidationError[0].ToList();
                ValidationError items = new ValidationError();
                items.msg = "Current config don`t save";
                items.type = "Exception path";
                itemsDetails.Add(items);
                context.Response.StatusCode = 400;
                // This failure body is a JSON array with one ValidationError, not the single
                // ErrorResponse that SaveConfig sends.
                byte[] jsonBody = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(itemsDetails.ToArray()));
                context.Response.Body.Write(jsonBody, 0, jsonBody.Length);
                return;
            }

            context.Response.StatusCode = 200;
            // A JsonResult object is serialized here, so the fileConfig value appears under its
            // Value property alongside the other JsonResult properties, not as a bare string.
            byte[] jsonBody200 = System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(new JsonResult(Program.deviceConfig.fileConfig)));
            context.Response.Body.Write(jsonBody200, 0, jsonBody200.Length);
        }

        /// <summary>
        /// Combines a verb-less HttpGet with the Route template, so GET on the purchase path comes
        /// here and the POST goes to Purchase. Without a WebSocket upgrade it runs a purchase with
        /// a default PerformPurchaseDTO.
        /// </summary>
        [HttpGet()]
        [Route("/api/pos/{device_id}/purchase"), ApiExplorerSettings(IgnoreApi = true)]
        public async Task PurchaseSocket(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var jsonPurchaseDTO = new PerformPurchaseDTO();
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                var res = ServiceCommand.Purchase(device_id, jsonPurchaseDTO);
                SetResponse(res, ControllerContext);
            }
        }
        /// <summary>
        /// The GET twin of Cancel. A plain GET cancels with a default PerformVoidDTO and writes the
        /// Result through SetResponse.
        /// </summary>
        [HttpGet("/api/pos/{device_id}/cancel"), ApiExplorerSettings(IgnoreApi = true)]
        public async Task CancelSocket(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            PerformVoidDTO jsonPurchaseDTO = new PerformVoidDTO();
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                var res = ServiceCommand.Cancel(device_id, jsonPurchaseDTO);
                SetResponse(res, ControllerContext);
            }
        }

        /// <summary>
        /// Parses the body with System.Text.Json into PerformPurchaseDTO and runs the purchase.
        /// Exceptions from both parsing and ServiceCommand.Purchase are caught by the handlers
        /// below. Each error becomes a Result.Fail with an ErrorResponse.
        /// </summary>
        [HttpPost("/api/pos/{device_id}/purchase")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(HTTPValidationError), 400)]
        [SwaggerResponse(422, "Validation error", typeof(ValidationError))]
        [ProducesResponseType(500)]
        [ProducesResponseType(typeof(ErrorResponse), 503)]
        public async Task Purchase(string device_id, [FromBody]dynamic jsonPurchaseDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // The body is logged at Information level exactly as received, before it is parsed.
            string jsonPurchase = jsonPurchaseDTO.ToString();
            Log.Information("Body > " + $"{jsonPurchase}");
            var context = ControllerContext.HttpContext;
            Result res;
            try
            {
                // A body of JSON null deserializes to a null PerformPurchaseDTO, which is passed
                // on to ServiceCommand.Purchase as is.
                PerformPurchaseDTO purchaseDTO = System.Text.Json.JsonSerializer.Deserialize<PerformPurchaseDTO>(jsonPurchase);
                res = ServiceCommand.Purchase(device_id, purchaseDTO);
            }
            catch (ArgumentNullException ex)
            {
                // ArgumentNullException and JsonException both map to the ArgumentError code. For
                // example, a body "{" fails parsing, and the parser message is appended after " >
                // ".
                res = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ArgumentError),
                    error = POSCode.Description(POSCode.Status.ArgumentError) + " > " + ex.Message
                });
            }
            catch (System.Text.Json.JsonException ex)
            {
                res = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ArgumentError),
                    error = POSCode.Description(POSCode.Status.ArgumentError) + " > " + ex.Message
                });
            }
            catch (NotSupportedException ex)
            {
                // NotSupportedException and any other exception map to the generic Exception code.
                res = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.Exception),
                    error = POSCode.Description(POSCode.Status.Exception) + " > " + ex.Message
                });
            }
            catch (Exception ex)
            {
                res = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.Exception),
                    error = POSCode.Description(POSCode.Status.Exception) + " > " + ex.Message
                });
            }
            // Uses PrepareData.SetResponse, not this controller's SetResponse, and awaits it. So
            // the status mapping for these results is defined there.
            await PrepareData.SetResponse(res, context);
        }

        /// <summary>
        /// Unlike Purchase, the void request binds directly to PerformVoidDTO through model
        /// binding, and the Result goes through this controller's SetResponse.
        /// </summary>
        [HttpPost("/api/pos/{device_id}/cancel")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(HTTPValidationError), 400)]
        [SwaggerResponse(422, "Validation error", typeof(ValidationError))]
        [ProducesResponseType(500)]
        [ProducesResponseType(typeof(ErrorResponse), 503)]
        public async Task Cancel(string device_id, [FromBody] PerformVoidDTO value)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                var res = ServiceCommand.Cancel(device_id, value);
                SetResponse(res, ControllerContext);
            }
        }

        /// <summary>
        /// Pings the terminal through ServiceCommand.Ping and writes the Result through
        /// PrepareData.SetResponse.
        /// </summary>
        [HttpGet("/api/pos/{device_id}/ping")]
        public async Task Ping(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            var res = ServiceCommand.Ping(device_id);
            await PrepareData.SetResponse(res, context);
        }

        /// <summary>
        /// Fetches the last operation result for a device. Exceptions are turned into ErrorResponse
        /// results, not left to escape the action.
        /// </summary>
        [HttpGet("/api/pos/{device_id}/last-result")]
        [ProducesResponseType(typeof(BaseResponseDTO), 200)]
        [ProducesResponseType(typeof(HTTPValidationError), 400)]
        [SwaggerResponse(422, "Validation error", typeof(ValidationError))]
        [ProducesResponseType(500)]
        [ProducesResponseType(typeof(ErrorResponse), 503)]
        public async Task LastResultOperation(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
            }
            else
            {
                Result res;
                try
                {
                    res = ServiceCommand.LastResultOperation(device_id);
                }
                catch (ServiceCommandsExceptions sce)
                {
                    // A ServiceCommandsExceptions keeps its own ErrorCode, and a null message
                    // becomes an empty string, so the client sees the service's code rather than
                    // the generic Exception code.
                    res = Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = sce.ErrorCode,
                        error = sce.Message??""
                    });
                }
                catch (Exception ex)
                {
                    res = Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = POSCode.Code(POSCode.Status.Exception),
                        error = POSCode.Description(POSCode.Status.Exception) + " > " + ex.Message
                    });
                }
                await PrepareData.SetResponse(res, context);
            }


        }

        /// <summary>
        /// Two routes share one action. Without the merchant segment, merchant_id takes its default
        /// of "", so POST /api/pos/T1/get_batch_totals calls GetBatchTotals("T1", "").
        /// </summary>
        [HttpPost("/api/pos/{device_id}/get_batch_totals")]
        [HttpPost("/api/pos/{device_id}/get_batch_totals/{merchant_id}")]
        public async Task GetBatchTotals(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            var res = ServiceCommand.GetBatchTotals(device_id, merchant_id);
            SetResponse(res, ControllerContext);
        }

        /// <summary>
        /// Same two-route shape as GetBatchTotals. The merchant id, or "" when the segment is
        /// absent, is passed on unchanged to ServiceCommand.PrintBatchTotals.
        /// </summary>
        [HttpPost("/api/pos/{device_id}/print_batch_totals")]
        [HttpPost("/api/pos/{device_id}/print_batch_totals/{merchant_id}")]
        public async Task PrintBatchTotals(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            var res = ServiceCommand.PrintBatchTotals(device_id, merchant_id);
            SetResponse(res, ControllerContext);
        }

        /// <summary>
        /// Asks the terminal to print the batch journal, optionally for one merchant, and maps the
        /// Result through SetResponse.
        /// </summary>
        [HttpPost("/api/pos/{device_id}/print_batch_journal")]
        [HttpPost("/api/pos/{device_id}/print_batch_journal/{merchant_id}")]
        public async Task PrintBatchJournal(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            var res = ServiceCommand.PrintBatchJournal(device_id, merchant_id);
            SetResponse(res, ControllerContext);
        }

        /// <summary>
        /// Runs settlement for the device, or for one merchant when the route has the extra
        /// segment. The Result's type decides the status through SetResponse.
        /// </summary>
        [HttpPost("/api/pos/{device_id}/settlement")]
        [HttpPost("/api/pos/{device_id}/settlement/{merchant_id}")]
        public async Task Settlement(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            var res = ServiceCommand.Settlement(device_id, merchant_id);
            SetResponse(res, ControllerContext);
        }

        /// <summary>
        /// Asks for a copy of the last settlement to be printed, with the same optional merchant
        /// segment and SetResponse mapping as the batch actions above.
        /// </summary>
        [HttpPost("/api/pos/{device_id}/print_last_settle_copy")]
        [HttpPost("/api/pos/{device_id}/print_last_settle_copy/{merchant_id}")]
        public async Task PrintLastSettleCopy(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = ControllerContext.HttpContext;
            bool isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketService.WebSocketHandler.Acceptor(context);
                return;
            }
            var res = ServiceCommand.PrintLastSettleCopy(device_id, merchant_id);
            SetResponse(res, ControllerContext);
        }

        #endregion

    }
}
