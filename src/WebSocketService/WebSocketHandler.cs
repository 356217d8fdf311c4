/*
 * Accepts WebSocket requests under /api/devices and /api/pos, chooses a message handler from the
 * URI path segments, and then runs a receive loop. The loop reassembles fragmented frames and
 * passes each complete text message to that handler. Acceptor creates one WebSocketHandler per
 * connection and adds logging and routing lambdas to its OnOpen, OnClose and OnMessage delegates.
 * For device-specific pos commands it first checks Program.devices. Each terminal method calls
 * POSWebService or ServiceCommand, matches the returned Result<T> against known payload types, and
 * serializes either that payload or an ErrorResponse back to the same socket.
 */
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using POSServer.Interface;
using Serilog;

namespace POSServer.WebSocketService
{
  public class WebSocketHandler
  {
    /// <summary>
    /// Used as the chunk size in Receive and as ReceiveBufferSize in Map. A message larger than
    /// this still arrives whole, because Receive joins chunks until EndOfMessage.
    /// </summary>
    public const int BufferSize = 1024 * 10; // 10kb

    /// <summary>
    /// The defaults are no-op lambdas, so Run can invoke the delegates without null checks.
    /// Acceptor adds to them with +=, which makes each one a multicast delegate.
    /// </summary>
    public Action<WebSocket> OnOpen { get; set; } = (webSocket) => { };
    public Action<WebSocket> OnClose { get; set; } = (webSocket) => { };
    public Action<WebSocket, string> OnMessage { get; set; } = (webSocket, message) => { };

    private readonly WebSocket _socket;
    /// <summary>
    /// Stays null when the first constructor is used. Acceptor routes on Uri.AbsolutePath and
    /// Uri.Segments, so a handler built for routing needs one of the URI constructors.
    /// </summary>
    private readonly Uri Uri;

    public WebSocketHandler(WebSocket socket)
    {
      _socket = socket;
    }

    /// <summary>
    /// The string must be an absolute URI, otherwise new Uri throws. Acceptor passes a lowercased
    /// string, so every route comparison below works on lowercase text.
    /// </summary>
    public WebSocketHandler(WebSocket socket, string uri)
    {
      _socket = socket;
      Uri = new Uri(uri);
    }

    public WebSocketHandler(WebSocket socket, HttpContext context)
    {
      _socket = socket;
      // Unlike the string that Acceptor builds, this one includes PathBase, so the segment indexes
      // used for routing would shift when the app runs under a base path.
      Uri = new Uri($"{context.Request.Scheme}://{context.Request.Host}{context.Request.PathBase}{context.Request.Path}".ToLower());
    }

    /// <summary>
    /// Keeps trying until one send succeeds or the socket is no longer Open. If an exception is
    /// thrown, sendAnswer stays true, so the same message is attempted again while the socket
    /// remains Open. The terminal methods call this without awaiting it, so they return before the
    /// send finishes.
    /// </summary>
    public async Task SendAsync(WebSocket socket, string message)
    {
      bool sendAnswer = true;

      while (sendAnswer)
      {
        if (socket.State == WebSocketState.Open)
        {
          byte[] mess = Encoding.UTF8.GetBytes(message);
          try
          {
            // The whole UTF-8 payload goes out as a single Text frame with endOfMessage set to
            // true.
            await socket.SendAsync(new ArraySegment<byte>(mess, 0, mess.Length), WebSocketMessageType.Text, true, CancellationToken.None);
            Console.WriteLine("Return : " + message);
            Console.WriteLine("HEX : " + BitConverter.ToString(mess));
            sendAnswer = false;
          }
          catch (Exception ex)
          {
            Console.WriteLine("Exception > " + ex.Message);
          }
        }
        else
        {
          // If the socket is not Open, the message is dropped without any error being reported to
          // the caller.
          sendAnswer = false;
        }
      }
    }

    /// <summary>
    /// Method general for send and receive websocket.
    /// </summary>
    /// <returns></returns>
    private async Task Run()
    {
      // Runs for the whole life of the connection. OnOpen fires first, and then Receive blocks
      // until the socket leaves the Open state.
      OnOpen(_socket);

      try
      {
        await Receive(_socket, (result, _buffer) =>
        {
          // Binary frames match no case, so they are read and then discarded.
          switch (result.MessageType)
          {
            case WebSocketMessageType.Text:
              // The buffer holds exactly one reassembled message, so decoding all of it yields the
              // complete text with no leftover bytes.
              string m = Encoding.UTF8.GetString(_buffer);
              OnMessage(_socket, m);
              break;
            case WebSocketMessageType.Close:
              OnClose(_socket);
              break;
          }
        });
        // A close started by the peer leaves the state at CloseReceived. CloseAsync sends the
        // reply frame that completes the closing handshake.
        if (_socket.State == WebSocketState.CloseReceived) await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
      }
      catch (Exception ex)
      {
        // Any failure in the loop or in a handler is logged and treated as a close, so OnClose
        // still runs.
        Log.Fatal(ex, "Unhandled error");
        OnClose(_socket);
      }
    }

    /// <summary>
    /// Reads BufferSize chunks into the MemoryStream until a frame marks EndOfMessage, then hands
    /// the assembled bytes to the handler. For example, a 25,000-byte message read as 10,240 +
    /// 10,240 + 4,520 bytes reaches the handler once, as 25,000 bytes. A close frame has Count 0
    /// and EndOfMessage set, so the handler gets an empty array with MessageType Close, and the
    /// loop then exits because the state is no longer Open.
    /// </summary>
    private async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
    {
      byte[] buffer = new byte[BufferSize];
      var message = new MemoryStream();
      while (socket.State == WebSocketState.Open)
      {
        WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
        message.Write(buffer, 0, result.Count);
        if (!result.EndOfMessage) continue;
        handler(result, message.ToArray());
        // Resets the stream so the next message starts empty. Without this step, each message
        // would be appended to the ones before it.
        message.SetLength(0);
      }
    }

    /// <summary>
    /// Returns early without touching the request unless it is a WebSocket upgrade to one of the
    /// two supported prefixes. The method completes only after the connection ends, either through
    /// Run or through the close for an unknown device.
    /// </summary>
    public static async Task Acceptor(HttpContext context)
    {
      if (!context.WebSockets.IsWebSocketRequest)
      {
        return;
      }

      // Assign variables
      string requestPath = context.Request.Path.HasValue ? context.Request.Path.Value : string.Empty;
      // This prefix check ignores case, which matches the later route checks because those run
      // against a lowercased URI.
      if (!requestPath.StartsWith("/api/devices", StringComparison.OrdinalIgnoreCase) && !requestPath.StartsWith("/api/pos", StringComparison.OrdinalIgnoreCase))
      {
        return;
      }

      // Template id element in uri
      bool acceptSocket = true;
      string[] segments = context.Request.Path.Value.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

      // Accept websocket request
      var socket = await context.WebSockets.AcceptWebSocketAsync();

      // Listen websocket
      WebSocketHandler handler = new WebSocketHandler(socket, $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}".ToLower());
      // These lambdas are added to the default no-op delegates, so both the default and the
      // logging run.
      handler.OnOpen += (_socket) =>
      {
        Console.WriteLine("OnOpen");
      };
      handler.OnClose += (_socket) =>
      {
        Console.WriteLine("OnClose");
      };

      // Route browser request      
      switch (handler.Uri.AbsolutePath)
      {
        #region Route Devices
        // Uri.Segments keeps trailing slashes. For "/api/devices/register" the segments are "/",
        // "api/", "devices/" and "register", a length of 4, so index 3 is the sub-command.
        // "/api/devices" and deeper paths fall back to "info".
        case var path when path.StartsWith("/api/devices"):
          string device_id = (handler.Uri.Segments.Length == 4) ? handler.Uri.Segments[3].Replace("/", "") : "info";
          switch (device_id)
          {
            case "register":
              handler.OnMessage += async (_socket, message) =>
              {
                // The raw message text is passed on as the registration payload.
                handler.RegisterTerminalMessage(message);
              };
              break;
            case "info":
              handler.OnMessage += async (_socket, message) =>
              {
                // The content of the incoming message is ignored. Any message triggers a device
                // query with an empty string.
                handler.GetTerminalMessage("");
              };
              break;
            default:
              // For any other sub-path, the message is echoed back to the client with an "Echo: "
              // prefix.
              handler.OnMessage += async (_socket, message) =>
              {
                Console.WriteLine("OnMessage " + message);
                // return back
                await handler.SendAsync(socket, "Echo: " + message);
              };
              break;
          }
          break;
        #endregion
        #region Route Pos
        case var path when path.StartsWith("/api/pos"):
          // The expected form is "/api/pos/{id}/{cmd}". That gives 5 segments, with the id at
          // index 3 and the command at index 4. "/api/pos/saveconfig" gives 4 segments, so the
          // command is at index 3 and the id is "". Because the URI was lowercased, the id is
          // lowercase when it is looked up in Program.devices.
          string device_cmd = (handler.Uri.Segments.Length == 5) ? handler.Uri.Segments[4].Replace("/", "") : (handler.Uri.Segments.Length == 4) ? handler.Uri.Segments[3].Replace("/", "") : "";
          string pos_device_id = (handler.Uri.Segments.Length == 5) ? handler.Uri.Segments[3].Replace("/", "") : "";
          switch (device_cmd)
          {
            // Does not need a device id, and ignores the content of the message.
            case "saveconfig":
              handler.OnMessage += async (_socket, message) =>
              {
                handler.SaveConfigMessage();
              };
              break;
            case "purchase":
              // The socket is registered with the device before Run starts, so that device holds
              // the connection even before any message arrives.
              if (Program.devices.ContainsKey(pos_device_id))
              {
                Program.devices[pos_device_id].AddConnection(socket);
                handler.OnMessage += async (_socket, message) =>
                {
                  handler.PurchaseTerminalMessage(pos_device_id, message);
                };
              }
              else
              {
                // Marks the socket to be closed instead of run once the DeviceNotFound error has
                // been sent.
                acceptSocket = false;
                var response = new ErrorResponse()
                {
                  success = false,
                  code = POSCode.Code(POSCode.Status.DeviceNotFound),
                  error = POSCode.Description(POSCode.Status.DeviceNotFound, "en")
                };
                await handler.SendAsync(socket, JsonConvert.SerializeObject(response));
              }
              break;
            // Follows the same device-check pattern as purchase, but routes each message to the
            // cancel handler.
            case "cancel":
              if (Program.devices.ContainsKey(pos_device_id))
              {
                Program.devices[pos_device_id].AddConnection(socket);
                handler.OnMessage += async (_socket, message) =>
                {
                  handler.CancelledTerminalMessage(pos_device_id, message);
                };
              }
              else
              {
                acceptSocket = false;
                var response = new ErrorResponse()
                {
                  success = false,
                  code = POSCode.Code(POSCode.Status.DeviceNotFound),
                  error = POSCode.Description(POSCode.Status.DeviceNotFound, "en")
                };
                await handler.SendAsync(socket, JsonConvert.SerializeObject(response));
              }
              break;
            // Follows the same device-check pattern, but the content of the message is ignored.
            case "last-result":
              if (Program.devices.ContainsKey(pos_device_id))
              {
                Program.devices[pos_device_id].AddConnection(socket);
                handler.OnMessage += async (_socket, message) =>
                {
                  handler.LastResultTerminalMessage(pos_device_id, message);
                };
              }
              else
              {
                acceptSocket = false;
                var response = new ErrorResponse()
                {
                  success = false,
                  code = POSCode.Code(POSCode.Status.DeviceNotFound),
                  error = POSCode.Description(POSCode.Status.DeviceNotFound, "en")
                };
                await handler.SendAsync(socket, JsonConvert.SerializeObject(response));
              }
              break;
            default:
              // For an unknown pos command, the message is echoed back with an "Echo: " prefix.
              handler.OnMessage += async (_socket, message) =>
              {
                Console.WriteLine("OnMessage " + message);
                // return back
                await handler.SendAsync(socket, "Echo: " + message);
              };
              break;
          }
          break;
        #endregion
      }

      // Run keeps the request open until the socket stops being Open. For a missing device, the
      // socket is closed normally right after the error reply.
      if (acceptSocket) await handler.Run();
      else await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    /// <summary>
    /// Registers the ASP.NET Core WebSocket middleware that Acceptor relies on for
    /// IsWebSocketRequest and AcceptWebSocketAsync. It sends keep-alive pings every 60 seconds and
    /// uses the same buffer size as Receive.
    /// </summary>
    public static void Map(IApplicationBuilder app)
    {
      app.UseWebSockets(new WebSocketOptions
      {
        KeepAliveInterval = TimeSpan.FromSeconds(60),
        ReceiveBufferSize = BufferSize
      });
    }

    #region Terminal
    /// <summary>
    /// Each Result&lt;T&gt; type is tested in turn. A DeviceDTO[] payload or one of three error
    /// payloads is serialized as it is. Any other result becomes a ResultCodeIsUnknown error, with
    /// the serialized result appended when it is not null. A thrown exception becomes an
    /// Exception-code error that carries its message.
    /// </summary>
    protected void GetTerminalMessage(string data)
    {
      try
      {
        var result = POSWebService.GetDeviceData(data);
        if (result is Result<DeviceDTO[]> rs_pos_info)
        {
          SendAsync(_socket, JsonConvert.SerializeObject(rs_pos_info._data));
        }
        else if (result is Result<HTTPValidationError> rs1)
        {
          SendAsync(_socket, JsonConvert.SerializeObject(rs1._data));
        }
        else if (result is Result<ValidationError> rs2)
        {
          SendAsync(_socket, JsonConvert.SerializeObject(rs2._data));
        }
        else if (result is Result<ErrorResponse> rs3)
        {
          SendAsync(_socket, JsonConvert.SerializeObject(rs3._data));
        }
        else
        {
          var error = new ErrorResponse
          {
            success = false,
            code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown),
            error = POSCode.Description(POSCode.Status.ResultCodeIsUnknown, "en") ?? ""
          };

          // Add underlying exception if possible
          if (result != null) error.error += " => " + JsonConvert.SerializeObject(result);

          SendAsync(_socket, JsonConvert.SerializeObject(error));
        }
      }
      catch (Exception ex)
      {
        var error = new ErrorResponse()
        {
          success = false,
          code = POSCode.Code(POSCode.Status.Exception),
          error = POSCode.Description(POSCode.Status.Exception, "en") + " => " + ex.Message
        };

        SendAsync(_socket, JsonConvert.SerializeObject(error));
      }
    }
    protected void RegisterTerminalMessage(string data)
    {
      try
      {
        // Parses the text only as a check. Malformed JSON throws here and is reported through the
        // catch, before RegisterDevice is called. The raw string, not the parsed object, is what
        // gets passed on.
        var json = JsonConvert.DeserializeObject(data);

        var result = POSWebService.RegisterDevice(data);
        if (result is Result<DeviceDTO> rs) SendAsync(_socket, JsonConvert.SerializeObject(rs._data));
        else if (result is Result<HTTPValidationError> rs1) SendAsync(_socket, JsonConvert.SerializeObject(rs1._data));
        else if (result is Result<ValidationError> rs2) SendAsync(_socket, JsonConvert.SerializeObject(rs2._data));
        else if (result is Result<ErrorResponse> rs3) SendAsync(_socket, JsonConvert.SerializeObject(rs3._data));
        else
        {
          var error = new ErrorResponse
          {
            success = false,
            code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown),
            error = POSCode.Description(POSCode.Status.ResultCodeIsUnknown, "en") ?? ""
          };

          // Add underlying exception if possible
          if (result != null) error.error += " => " + JsonConvert.SerializeObject(result);

          SendAsync(_socket, JsonConvert.SerializeObject(error));
        }
      }
      catch (Exception ex)
      {
        var error = new ErrorResponse()
        {
          success = false,
          code = POSCode.Code(POSCode.Status.Exception),
          error = POSCode.Description(POSCode.Status.Exception, "en") + " => " + ex.Message
        };

        SendAsync(_socket, JsonConvert.SerializeObject(error));
      }
    }
    /// <summary>
    /// On success, the payload is a BaseResponseDTO. The other cases are handled the same way as in
    /// GetTerminalMessage.
    /// </summary>
    protected void SaveConfigMessage()
    {
      try
      {
        var result = POSWebService.SaveConfig();
        if (result is Result<BaseResponseDTO> rs) SendAsync(_socket, JsonConvert.SerializeObject(rs._data));
        else if (result is Result<HTTPValidationError> rs1) SendAsync(_socket, JsonConvert.SerializeObject(rs1._data));
        else if (result is Result<ValidationError> rs2) SendAsync(_socket, JsonConvert.SerializeObject(rs2._data));
        else if (result is Result<ErrorResponse> rs3) SendAsync(_socket, JsonConvert.SerializeObject(rs3._data));
        else
        {
          var error = new ErrorResponse
          {
            success = false,
            code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown),
            error = POSCode.Description(POSCode.Status.ResultCodeIsUnknown, "en") ?? ""
          };

          // Add underlying exception if possible
          if (result != null) error.error += " => " + JsonConvert.SerializeObject(result);

          SendAsync(_socket, JsonConvert.SerializeObject(error));
        }
      }
      catch (Exception ex)
      {
        var error = new ErrorResponse()
        {
          success = false,
          code = POSCode.Code(POSCode.Status.Exception),
          error = POSCode.Description(POSCode.Status.Exception, "en") + " => " + ex.Message
        };

        SendAsync(_socket, JsonConvert.SerializeObject(error));
      }
    }
    /// <summary>
    /// Unlike the other handlers, this one collects the reply into a single string and sends it
    /// once at the end, only when that string is not blank.
    /// </summary>
    protected void PurchaseTerminalMessage(string device_id, string data)
    {
      string result = string.Empty;
      try
      {
        Console.WriteLine("Purchase > " + data);
        // Malformed JSON throws and comes back to the client as an Exception-code error. The
        // literal text "null" deserializes to null, which is then passed to Purchase as it is.
        var value = JsonConvert.DeserializeObject<PerformPurchaseDTO>(data);


        var rs = ServiceCommand.Purchase(device_id, value);
        if (rs is Result<BaseResponseDTO> rs1) result = JsonConvert.SerializeObject(rs1._data);
        else if (rs is Result<HTTPValidationError> rs2) result = JsonConvert.SerializeObject(rs2._data);
        else if (rs is Result<ValidationError> rs3) result = JsonConvert.SerializeObject(rs3._data);
        else if (rs is Result<ErrorResponse> rs4) result = JsonConvert.SerializeObject(rs4._data);
        else
        {
          var error = new ErrorResponse
          {
            success = false,
            code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown),
            error = POSCode.Description(POSCode.Status.ResultCodeIsUnknown, "en") ?? ""
          };

          // Add underlying exception if possible
          if (rs != null) error.error += " => " + JsonConvert.SerializeObject(rs);

          result = JsonConvert.SerializeObject(error);
        }
      }
      catch (Exception ex)
      {
        var error = new ErrorResponse()
        {
          success = false,
          code = POSCode.Code(POSCode.Status.Exception),
          error = POSCode.Description(POSCode.Status.Exception, "en") + " => " + ex.Message
        };
        result = JsonConvert.SerializeObject(error);
      }

      if (!string.IsNullOrWhiteSpace(result)) SendAsync(_socket, result);
    }
    /// <summary>
    /// The message is deserialized as a PerformVoidDTO and sent to ServiceCommand.Cancel. Replies
    /// are mapped the same way as in the purchase handler, but each branch sends its reply
    /// directly.
    /// </summary>
    protected void CancelledTerminalMessage(string device_id, string data)
    {
      try
      {
        Console.WriteLine("Cancel/Refund > " + data);
        var value = JsonConvert.DeserializeObject<PerformVoidDTO>(data);

        var rs = ServiceCommand.Cancel(device_id, value);
        if (rs is Result<BaseResponseDTO> rs1) SendAsync(_socket, JsonConvert.SerializeObject(rs1._data));
        else if (rs is Result<HTTPValidationError> rs2) SendAsync(_socket, JsonConvert.SerializeObject(rs2._data));
        else if (rs is Result<ValidationError> rs3) SendAsync(_socket, JsonConvert.SerializeObject(rs3._data));
        else if (rs is Result<ErrorResponse> rs4) SendAsync(_socket, JsonConvert.SerializeObject(rs4._data));
        else
        {
          var error = new ErrorResponse
          {
            success = false,
            code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown),
            error = POSCode.Description(POSCode.Status.ResultCodeIsUnknown, "en") ?? ""
          };

          // Add underlying exception if possible
          if (rs != null) error.error += " => " + JsonConvert.SerializeObject(rs);

          SendAsync(_socket, JsonConvert.SerializeObject(error));
        }
      }
      catch (Exception ex)
      {
        var error = new ErrorResponse()
        {
          success = false,
          code = POSCode.Code(POSCode.Status.Exception),
          error = POSCode.Description(POSCode.Status.Exception, "en") + " => " + ex.Message
        };

        SendAsync(_socket, JsonConvert.SerializeObject(error));
      }
    }
    /// <summary>
    /// The data parameter is ignored, because the last result depends only on the device id.
    /// </summary>
    protected void LastResultTerminalMessage(string device_id, string data)
    {
      try
      {
        Console.WriteLine("Get last result terminal");

        var rs = ServiceCommand.LastResultOperation(device_id);
        if (rs is Result<BaseResponseDTO> rs1) SendAsync(_socket, JsonConvert.SerializeObject(rs1._data));
        else if (rs is Result<HTTPValidationError> rs2) SendAsync(_socket, JsonConvert.SerializeObject(rs2._data));
        else if (rs is Result<ValidationError> rs3) SendAsync(_socket, JsonConvert.SerializeObject(rs3._data));
        else if (rs is Result<ErrorResponse> rs4) SendAsync(_socket, JsonConvert.SerializeObject(rs4._data));
        else
        {
          var error = new ErrorResponse
          {
            success = false,
            code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown),
            error = POSCode.Description(POSCode.Status.ResultCodeIsUnknown, "en") ?? ""
          };

          // Add underlying exception if possible
          if (rs != null) error.error += " => " + JsonConvert.SerializeObject(rs);

          SendAsync(_socket, JsonConvert.SerializeObject(error));
        }
      }
      catch (ServiceCommandsExceptions ex)
      {
        // A ServiceCommandsExceptions is reported with its own ErrorCode and Message, not the
        // generic Exception code. Its catch must come before the general Exception catch.
        var error = new ErrorResponse
        {
          success = false,
          code = ex.ErrorCode,
          error = ex.Message ?? ""
        };
        SendAsync(_socket, JsonConvert.SerializeObject(error));
      }
      catch (Exception ex)
      {
        var error = new ErrorResponse()
        {
          success = false,
          code = POSCode.Code(POSCode.Status.Exception),
          error = POSCode.Description(POSCode.Status.Exception, "en") + " => " + ex.Message
        };
        SendAsync(_socket, JsonConvert.SerializeObject(error));
      }
    }
    #endregion
  }
}
