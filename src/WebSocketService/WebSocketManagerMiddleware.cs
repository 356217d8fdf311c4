/*
 * Middleware that accepts every WebSocket request and forwards its open, text, binary and close
 * events to the injected WebSocketConnection. Requests that are not WebSocket requests go on to
 * the next middleware.
 */
using System.Net.WebSockets;
using System.Text;

namespace POSServer.WebSocketService
{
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
        var socket = await context.WebSockets.AcceptWebSocketAsync();

        _connection.OnOpen(socket);

        try
        {
          // Unlike WebSocketHandler.Run, binary messages are delivered here through OnBinary.
          await Receive(socket, (result, buffer) =>
          {
            switch (result.MessageType)
            {
              case WebSocketMessageType.Text:
                string m = Encoding.UTF8.GetString(buffer);
                _connection.OnMessage(socket, m);
                break;
              case WebSocketMessageType.Binary:
                _connection.OnBinary(socket, buffer);
                break;
              case WebSocketMessageType.Close:
                _connection.OnClose(socket);
                break;
            }
          });
          // Answers a close that the peer started, which completes the closing handshake.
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
    /// Joins 1024-byte reads until EndOfMessage, as in WebSocketHandler.Receive, then resets the
    /// stream for the next message.
    /// </summary>
    private async Task Receive(WebSocket socket, Action<WebSocketReceiveResult, byte[]> handler)
    {
      byte[] buffer = new byte[1024];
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
