/*
 * Exposes the POS terminal server's HTTP API under /api and turns each request into a call on
 * ServiceCommand or on the shared device state in Program. Most actions first check whether the
 * request is a WebSocket upgrade and, if so, hand the whole connection to
 * WebSocketHandler.Acceptor and return. Otherwise they write a JSON body straight to the response
 * stream. The body comes from the Result's runtime type: each Result<T> payload type maps to a
 * fixed status code, or a failed Result supplies its own ErrorCode. Connection state lives in two
 * shared places: Program.deviceConfig holds the terminal configurations and their connected flags,
 * and Program.deviceObject maps ids to live IPOSInterface objects. DeviceConnect fills both of
 * these and DeviceDisconnect clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using POSSrv;
using Serilog;
using System.Text;
using Microsoft.AspNetCore.Mvc;
using POSSrv.WebSocketService;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using POSSrv.Interface;

namespace POSSrv.Controllers
{
    /// <summary>
    /// Every action template below is relative to /api, except a template that begins with "/",
    /// such as Index's "/", which is rooted at the site itself.
    /// </summary>
    [Route("/api")]
    public class POSController : Controller
    {
        /// <summary>
        /// Writes a Result as the HTTP response and returns false if anything went wrong. The
        /// payload type picks the status: BaseResponseDTO gives 200, HTTPValidationError 400,
        /// ValidationError 422 and ErrorResponse 503. Any other Result is serialized whole with
        /// status 500. Only the _data payload is serialized for the four known types, not the
        /// Result wrapper. The endpoints here ignore the returned bool.
        /// </summary>
        bool SetResponse(Result res, ControllerContext controller)
        {
            // Stays true unless serialization or the write throws.
            bool result = true;
            try
            {
                byte[] body;
                var context = controller.HttpContext;
                // The inner try separates serialization failures from write failures, so that a
                // serialization error can still be answered with a fallback body by the write
                // below.
                try
                {
                    switch (res)
                    {
                        case Result<BaseResponseDTO> r:
                            context.Response.StatusCode = 200;
                            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                            break;
                        case Result<HTTPValidationError> r:
                            context.Response.StatusCode = 400;
                            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                            break;
                        case Result<ValidationError> r:
                            context.Response.StatusCode = 422;
                            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                            break;
                        case Result<ErrorResponse> r:
                            context.Response.StatusCode = 503;
                            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                            break;
                        default:
                            // A null res also lands here, because a type pattern never matches
                            // null. The status code is then left as it was, and Newtonsoft writes
                            // the text null as the body.
                            if (res != null) context.Response.StatusCode = 500;
                            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
                            break;
                    }
                }
                catch(Exception ex) 
                {
                    Log.Fatal(ex.Message??"");
                    context.Response.StatusCode = 503;
                    // The fallback is an ErrorResponse with success false, the Exception status
                    // code and the exception text as error. It is sent with 503, the same code as
                    // a normal ErrorResponse result.
                    body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ErrorResponse { success= false, code = POSCode.Code(POSCode.Status.Exception), error=ex.Message }));
                    result = false;
                }
                // The status code has to be set before this write, because writing the body starts
                // the response and sends the headers.
                context.Response.Body.Write(body, 0, body.Length);
            }
            catch (Exception ex) 
            {
                // Reached when the write itself fails. Nothing more can be sent, so the failure is
                // only logged and reported through the return value.
                Log.Fatal(ex.Message??"");
                result = false;
            }
            return result;
        }

        // Endpoints
        [Route("")]
        [Route("/")]
        [Route("[controller]/[action]")]
        public async Task Index()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            // After an upgrade, Acceptor owns the connection, so the action must return without
            // touching the HTTP response.
            if (this.HttpContext.WebSockets.IsWebSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            // A plain HTTP request to these routes gets no body and keeps the default status code.
            Log.Information("Test api");
        }
        /// <summary>
        /// Without a template this matches GET on the controller prefix itself. It answers a plain
        /// request with a fixed success message.
        /// </summary>
        [HttpGet]
        public async Task Get()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            if (this.HttpContext.WebSockets.IsWebSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            context.Response.StatusCode = 200;
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO { success = true, msg = "The test is completed" }));
            context.Response.Body.Write(body, 0, body.Length);
        }
        /// <summary>
        /// Ends the process with exit code 0 only when Program.devices is empty. Environment.Exit
        /// does not return, so in that case the client receives no reply. Otherwise the server
        /// keeps running and replies with a plain text message.
        /// </summary>
        [HttpGet("Exit")]
        public string ExitApplication()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            string result = "Ok";
            try
            {
                if (Program.devices.Count == 0)
                {
                    Environment.Exit(0);
                }
                else
                {
                    result = "Abnormal close POS server.";
                }
            }
            catch(Exception ex)
            {
                // Any exception raised while checking the device count is returned to the caller
                // as the response text.
                result = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Echoes the route value as a JSON string. For example, GetInfo/5 returns "Test 5".
        /// </summary>
        [HttpGet("GetInfo/{id}")]
        public JsonResult GetInfo(string id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            return new JsonResult("Test " + id);
        }

        [HttpGet("devices")]
        public async Task GetDevices()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            // On failure the body is the Result's ToString text and the status is its ErrorCode.
            // On success the cast below requires the result to be a Result<DeviceDTO[]>.
            Result res = ServiceCommand.GetDevices();
            byte[] body;
            if (res.Failure)
            {
                context.Response.StatusCode = res.ErrorCode;
                body = Encoding.UTF8.GetBytes(res.ToString());
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            // StringEnumConverter writes enum values by name instead of number, so a type of
            // DeviceType.privatbank appears as "privatbank".
            string _config = JsonConvert.SerializeObject(((Result<DeviceDTO[]>)res)._data, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { Converters = new List<JsonConverter> { new StringEnumConverter() } });
            context.Response.StatusCode = 200;
            body = Encoding.UTF8.GetBytes(_config);
            context.Response.Body.Write(body, 0, body.Length);
            // The same JSON is logged after it has been written to the client.
            Log.Information(_config);
        }
        [HttpGet("devices/{device_id}")]
        public IActionResult GetDeviceConfig(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            // Reads the configuration from Program.deviceConfig only. It does not check whether a
            // live device object exists.
            var devices = Program.deviceConfig;
            DeviceDTO? device = devices.GetDeviceConfig(device_id);
            string config;
            if (device == null)
            {
                ValidationError error = new ValidationError();
                error.msg = "POS terminal not found";
                error.type = "POS terminal";
                // A missing id gives 404 with a ValidationError, whereas DeviceConnect answers the
                // same case with 422.
                return NotFound(error);
            }
            config = JsonConvert.SerializeObject(device, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { Converters = new List<JsonConverter> { new StringEnumConverter() } });
            // The config is already serialized text, so Ok receives a string rather than the
            // DeviceDTO object.
            return Ok(config);
        }
        [HttpGet("devices/{device_id}/acquirers")]
        public async Task GetAcquirers(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            // Unlike GetDevices, a successful response here serializes the whole Result object,
            // not just its payload.
            Result res = ServiceCommand.GetAcquirers(device_id);
            byte[] body;
            if (res.Failure)
            {
                context.Response.StatusCode = res.ErrorCode;
                body = Encoding.UTF8.GetBytes(res.ToString());
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            context.Response.StatusCode = 200;
            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
            context.Response.Body.Write(body, 0, body.Length);
        }
        /// <summary>
        /// Builds a temporary DeviceDTO with empty id and name and the posted connection
        /// properties. It then asks ServiceCommand for the merchants that bank and model would
        /// report. Nothing is added to the shared device state.
        /// </summary>
        [HttpPost("devices/{bank}/{model}/merchants")]
        public async Task GetMerchants(string bank, string model, [FromBody]ConnectProperties connectParams)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if(isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            DeviceDTO device = new DeviceDTO { id = "", name = "", properties = connectParams };
            // The non-generic Enum.TryParse is case-sensitive and also accepts numeric text, and a
            // failed parse yields null. Only privatbank and oschadbank pass. For example,
            // "Privatbank" fails the parse and gets 400 with the BankIsNotSupported message
            // followed by " > Privatbank".
            switch(Enum.TryParse(typeof(DeviceType), bank, out object bankType) ? bankType : null)
            {
                case DeviceType.privatbank:
                    device.type= DeviceType.privatbank;
                    break;
                case DeviceType.oschadbank:
                    device.type= DeviceType.oschadbank;
                    break;
                default:
                    context.Response.StatusCode = 400;
                    var bodyNot = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ErrorResponse { success = false, code = POSCode.Code(POSCode.Status.BankIsNotSupported), error = POSCode.Description(POSCode.Status.BankIsNotSupported, "en") + " > " + bank }));
                    context.Response.Body.Write(bodyNot, 0, bodyNot.Length);
                    return;
            }
            // Same rule for the model: only the exact names Ingenico_Desk_3200 and PAX_A930 pass,
            // and any other text gets 400 with POSTerminalIsNotSupported plus the given model.
            switch (Enum.TryParse(typeof(DeviceModel), model, out object deviceModel) ? deviceModel : null)
            {
                case DeviceModel.Ingenico_Desk_3200:
                    device.model = DeviceModel.Ingenico_Desk_3200;
                    break;
                case DeviceModel.PAX_A930:
                    device.model = DeviceModel.PAX_A930;
                    break;
                default:
                    context.Response.StatusCode = 400;
                    var bodyNot = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ErrorResponse { success = false, code = POSCode.Code(POSCode.Status.POSTerminalIsNotSupported), error = POSCode.Description(POSCode.Status.POSTerminalIsNotSupported, "en") + " > " + model }));
                    context.Response.Body.Write(bodyNot, 0, bodyNot.Length);
                    return;
            }
            // Both branches serialize the full Result with JsonConvert. This differs from the
            // endpoints that write res.ToString().
            Result res = ServiceCommand.GetMerchants(device);
            byte[] body;
            if (res.Failure)
            {
                context.Response.StatusCode = res.ErrorCode;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            context.Response.StatusCode = 200;
            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
            context.Response.Body.Write(body, 0, body.Length);
        }
        /// <summary>
        /// Always answers 200 with an empty BaseResponseDTO, whether or not the id was known.
        /// </summary>
        [HttpDelete("device/{device_id}")]
        public IActionResult DeviceDisconnect(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var result = new BaseResponseDTO();
            if(Program.deviceObject.TryGetValue(device_id, out var device))
            {
                Program.deviceObject[device_id] = null;
                // Removing the entry makes the next DeviceConnect create a new terminal object for
                // this id.
                Program.deviceObject.Remove(device_id);
                var config = Program.deviceConfig.GetDeviceConfig(device_id);
                if(config != null)
                {
                    // Clearing the flag also matters for DeviceConnect, which skips the ping only
                    // when an object exists and connected is true.
                    config.connected = false;
                }
            }
            return Ok(result);
        }
        /// <summary>
        /// A GET without an upgrade gets 404 with a "Method ... not found" body naming the request
        /// path.
        /// </summary>
        [HttpGet("devices/register")]
        public async Task DeviceRegisterSocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            byte[] body;
            if (this.HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketHandler.Acceptor(context);
                    return;
                }
                context.Response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO { success = false, error = $"Method \"{HttpContext.Request.Path}\" not found" }));
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            // For any method other than GET, registers an empty DeviceDTO. The body is the
            // Result's ToString text, sent with its ErrorCode or with 200.
            DeviceDTO device = new DeviceDTO();
            Result res = ServiceCommand.DeviceRegister(device);
            if (res.Failure)
            {
                context.Response.StatusCode = res.ErrorCode;
                body = Encoding.UTF8.GetBytes(res.ToString());
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            context.Response.StatusCode = 200;
            body = Encoding.UTF8.GetBytes(res.ToString());
            context.Response.Body.Write(body, 0, body.Length);
        }
        /// <summary>
        /// On failure, MVC serializes the whole Result with the Result's own ErrorCode as the
        /// status. On success the payload must be a Result&lt;DeviceDTO&gt;, and only the DeviceDTO
        /// is returned.
        /// </summary>
        [HttpPost("devices/register")]
        public IActionResult DeviceRegister([FromBody] DeviceDTO deviceDTO)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            Result res = ServiceCommand.DeviceRegister(deviceDTO);
            if (res.Failure)
            {
                return StatusCode(res.ErrorCode, res);
            }

            return Ok(((Result<DeviceDTO>)res)._data);
        }
        /// <summary>
        /// Connects a configured terminal and returns its configuration. An unknown id gives 422.
        /// </summary>
        [HttpPost("device/connect/{device_id}")]
        public IActionResult DeviceConnect(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var config = Program.deviceConfig.GetDeviceConfig(device_id);
            if(config == null)
            {
                ValidationError error = new ValidationError();
                error.msg = "POS terminal not found";
                error.type = "POS terminal";
                return UnprocessableEntity(error);
            }
            // result points to the same object as config, so the connected flag set below shows up
            // in the returned data.
            DeviceDTO result = config;
            IPOSInterface? device = null;
            // The ping is skipped only when a live object exists for config.id and the config is
            // marked connected. In that case the stored config is returned as it is. If either
            // condition fails, TryGetValue has left device as the stored object or null, and the
            // code below reuses or creates it.
            if (!(Program.deviceObject.TryGetValue(config.id, out device) && config.connected))
            {
                try
                {
                    // A model outside these two cases matches no branch, so connected is left
                    // unchanged and the stored config is still returned with 200.
                    switch (config.model)
                    {
                        case DeviceModel.Ingenico_Desk_3200:
                            // Connected POS terminal 
                            if (device == null) { device = new Ingenico_Desk3200(config); Program.deviceObject.Add(config.id, device); }
                            // A new object is added to Program.deviceObject before it is pinged.
                            // If the ping fails, the object stays registered with connected false,
                            // so the next call reuses it and pings again.
                            Result pingRes =device.Ping();
                            if (pingRes.Success)
                            {
                                config.connected = true;
                                result = config;
                            }
                            else
                            {
                                ValidationError error= new ValidationError();
                                error.msg = pingRes.Error;
                                error.type = "POS terminal";
                                // The ping's error text goes back to the client as a 422
                                // ValidationError.
                                return UnprocessableEntity(error);
                            }
                            break;
                        case DeviceModel.PAX_A930:
                            // Connected POS terminal 
                            if (device == null) { device = new PAX_A930(config); Program.deviceObject.Add(config.id, device); }
                            Result pingRes1 = device.Ping();
                            if (pingRes1.Success)
                            {
                                config.connected = true;
                                result = config;
                            }
                            else
                            {
                                ValidationError error = new ValidationError();
                                error.msg = pingRes1.Error;
                                error.type = "POS terminal";
                                return UnprocessableEntity(error);
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ValidationError error = new ValidationError();
                    error.msg = ex.Message;
                    error.type = "POS terminal";
                    return StatusCode(400,error);
                }
            }
            return Ok(result);
        }

        /// <summary>
        /// This action is bound to POST, while the GET route for the same path is
        /// SaveConfigWebsocket.
        /// </summary>
        [HttpPost("pos/saveconfig")]
        public async Task SaveConfig()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            byte[] body;
            if (this.HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketHandler.Acceptor(context);
                    return;
                }
                context.Response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ErrorResponse { success = false, error = $"{POSCode.Description(POSCode.Status.Exception, "en")} > Method \"{HttpContext.Request.Path}\" not found", code = POSCode.Code(POSCode.Status.Exception) }));
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            // When Program.deviceConfig.SaveConfig reports false, the client gets 400 with an
            // ErrorResponse carrying the DeviceConfigurationIsNotSaved code and description.
            if (!Program.deviceConfig.SaveConfig())
            {
                var detail = new ValidationError[] { };
                var itemsDetails = detail.ToList();
                ValidationError items = new ValidationError();
                items.msg = "Current config don`t save";
                items.type = "Exception path";
                itemsDetails.Add(items);
                context.Response.StatusCode = 400;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new ErrorResponse { success = false, error = POSCode.Description(POSCode.Status.DeviceConfigurationIsNotSaved, "en"), code = POSCode.Code(POSCode.Status.DeviceConfigurationIsNotSaved) }));
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            context.Response.StatusCode = 200;
            // On success, msg carries Program.deviceConfig.fileConfig, or an empty string when
            // that is null.
            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO { success = true, msg = Program.deviceConfig.fileConfig ?? "" }));
            context.Response.Body.Write(body, 0, body.Length);
        }
        /// <summary>
        /// The GET route for the same path. It accepts a WebSocket upgrade, and a plain GET gets
        /// 404.
        /// </summary>
        [HttpGet("pos/saveconfig")]
        public async Task SaveConfigWebsocket()
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            byte[] body;
            if (this.HttpContext.Request.Method.Equals("GET"))
            {
                if (context.WebSockets.IsWebSocketRequest)
                {
                    await WebSocketHandler.Acceptor(context);
                    return;
                }
                context.Response.StatusCode = 404;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new BaseResponseDTO { success = false, error = $"Method \"{HttpContext.Request.Path}\" not found" }));
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            // Runs only when the request is not a GET. In that case the failure body is a JSON
            // array holding a single ValidationError.
            if (!Program.deviceConfig.SaveConfig())
            {
                var detail = new ValidationError[] { };
                var itemsDetails = detail.ToList();
                ValidationError items = new ValidationError();
                items.msg = "Current config don`t save";
                items.type = "Exception path";
                itemsDetails.Add(items);
                context.Response.StatusCode = 400;
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(itemsDetails.ToArray()));
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            context.Response.StatusCode = 200;
            // The success body is a serialized JsonResult, so fileConfig appears inside that
            // object's properties rather than as a bare string.
            body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new JsonResult(Program.deviceConfig.fileConfig)));
            context.Response.Body.Write(body, 0, body.Length);
        }
        /// <summary>
        /// A plain GET here runs a purchase with a default-constructed PerformPurchaseDTO and
        /// writes the Result's ToString text, with its ErrorCode or 200.
        /// </summary>
        [HttpGet("pos/{device_id}/purchase")]
        public async Task PurchaseSocket(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            PerformPurchaseDTO data = new PerformPurchaseDTO();
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.Purchase(device_id, data);
            byte[] body;
            if (res.Failure)
            {
                context.Response.StatusCode = res.ErrorCode;
                body = Encoding.UTF8.GetBytes(res.ToString());
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            context.Response.StatusCode = 200;
            body = Encoding.UTF8.GetBytes(res.ToString());
            context.Response.Body.Write(body, 0, body.Length);
        }
        /// <summary>
        /// A plain GET here runs a cancel with a default-constructed PerformVoidDTO and writes the
        /// Result's ToString text, with its ErrorCode or 200.
        /// </summary>
        [HttpGet("pos/{device_id}/cancel")]
        public async Task CancelSocket(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            PerformVoidDTO data = new PerformVoidDTO();
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.Cancel(device_id, data);
            byte[] body;
            if (res.Failure)
            {
                context.Response.StatusCode = res.ErrorCode;
                body = Encoding.UTF8.GetBytes(res.ToString());
                context.Response.Body.Write(body, 0, body.Length);
                return;
            }
            context.Response.StatusCode = 200;
            body = Encoding.UTF8.GetBytes(res.ToString());
            context.Response.Body.Write(body, 0, body.Length);
        }
        /// <summary>
        /// Sends the posted purchase to the given device id.
        /// </summary>
        [HttpPost("pos/{device_id}/purchase")]
        public async Task Purchase(string device_id, [FromBody] PerformPurchaseDTO value)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.Purchase(device_id, value);
            // Uses the same type-to-status mapping as SetResponse but without its catch. A
            // serialization or write exception here therefore propagates out of the action.
            switch (res)
            {
                case Result<BaseResponseDTO> r:
                    context.Response.StatusCode = 200;
                    var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                    context.Response.Body.Write(body, 0, body.Length);
                    break;
                case Result<HTTPValidationError> r:
                    context.Response.StatusCode = 400;
                    var body1 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                    context.Response.Body.Write(body1, 0, body1.Length);
                    break;
                case Result<ValidationError> r:
                    context.Response.StatusCode = 422;
                    var body2 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                    context.Response.Body.Write(body2, 0, body2.Length);
                    break;
                case Result<ErrorResponse> r:
                    context.Response.StatusCode = 503;
                    var body3 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                    context.Response.Body.Write(body3, 0, body3.Length);
                    break;
                default:
                    if (res != null) context.Response.StatusCode = 500;
                    var body5 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
                    context.Response.Body.Write(body5, 0, body5.Length);
                    break;
            }
        }
        /// <summary>
        /// Sends the posted void or cancel request to the given device id.
        /// </summary>
        [HttpPost("pos/{device_id}/cancel")]
        public async Task Cancel(string device_id, [FromBody] PerformVoidDTO value)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.Cancel(device_id, value);
            // Uses the same mapping as Purchase, where 200, 400, 422 and 503 follow the payload
            // type and anything else gives 500.
            switch (res)
            {
                case Result<BaseResponseDTO> r:
                    context.Response.StatusCode = 200;
                    var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                    context.Response.Body.Write(body, 0, body.Length);
                    break;
                case Result<HTTPValidationError> r:
                    context.Response.StatusCode = 400;
                    var body1 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                    context.Response.Body.Write(body1, 0, body1.Length);
                    break;
                case Result<ValidationError> r:
                    context.Response.StatusCode = 422;
                    var body2 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                    context.Response.Body.Write(body2, 0, body2.Length);
                    break;
                case Result<ErrorResponse> r:
                    context.Response.StatusCode = 503;
                    var body3 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r._data));
                    context.Response.Body.Write(body3, 0, body3.Length);
                    break;
                default:
                    if (res != null) context.Response.StatusCode = 500;
                    var body4 = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(res));
                    context.Response.Body.Write(body4, 0, body4.Length);
                    break;
            }
        }
        [HttpPost("pos/{device_id}/ping")]
        public IActionResult Ping(string device_id)
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            Result res = ServiceCommand.Ping(device_id);
            // On failure, MVC serializes the whole Result with its ErrorCode. On success the body
            // is a pre-serialized BaseResponseDTO with success true.
            if (res.Failure) return StatusCode(res.ErrorCode, res);
            return Ok(JsonConvert.SerializeObject(new BaseResponseDTO { success = true }));
        }
        /// <summary>
        /// Both routes share this action. Without the merchant segment, merchant_id keeps its
        /// default of "", so POST /api/pos/7/get_batch_totals passes device "7" and merchant "".
        /// </summary>
        [HttpPost("pos/{device_id}/get_batch_totals")]
        [HttpPost("pos/{device_id}/get_batch_totals/{merchant_id}")]
        public async Task GetBatchTotals(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.GetBatchTotals(device_id, merchant_id);
            // The status code and body come from SetResponse, and its result is ignored.
            SetResponse(res, this.ControllerContext);
        }
        /// <summary>
        /// Follows the same two-route pattern. The merchant id is optional and defaults to "".
        /// </summary>
        [HttpPost("pos/{device_id}/print_batch_totals")]
        [HttpPost("pos/{device_id}/print_batch_totals/{merchant_id}")]
        public async Task PrintBatchTotals(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.PrintBatchTotals(device_id, merchant_id);
            SetResponse(res, this.ControllerContext);
        }
        /// <summary>
        /// Follows the same two-route pattern, with the merchant id defaulting to "" when omitted.
        /// </summary>
        [HttpPost("pos/{device_id}/print_batch_journal")]
        [HttpPost("pos/{device_id}/print_batch_journal/{merchant_id}")]
        public async Task PrintBatchJournal(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.PrintBatchJournal(device_id, merchant_id);
            SetResponse(res, this.ControllerContext);
        }
        /// <summary>
        /// Runs settlement for the device, or for one merchant on it when merchant_id is given. The
        /// response is written through SetResponse.
        /// </summary>
        [HttpPost("pos/{device_id}/settlement")]
        [HttpPost("pos/{device_id}/settlement/{merchant_id}")]
        public async Task Settlement(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.Settlement(device_id, merchant_id);
            SetResponse(res, this.ControllerContext);
        }
        /// <summary>
        /// Follows the same pattern as the other batch actions. The outcome is mapped to a status
        /// and body by SetResponse.
        /// </summary>
        [HttpPost("pos/{device_id}/print_last_settle_copy")]
        [HttpPost("pos/{device_id}/print_last_settle_copy/{merchant_id}")]
        public async Task PrintLastSettleCopy(string device_id, string merchant_id = "")
        {
            Log.Information($"{HttpContext.Request.Method} {HttpContext.Request.Scheme}://{HttpContext.Request.Host}{HttpContext.Request.Path}");
            var context = this.ControllerContext.HttpContext;
            var isSocketRequest = context.WebSockets.IsWebSocketRequest;
            if (isSocketRequest)
            {
                await WebSocketHandler.Acceptor(context);
                return;
            }
            Result res = ServiceCommand.PrintLastSettleCopy(device_id, merchant_id);
            SetResponse(res, this.ControllerContext);
        }
    }
}
