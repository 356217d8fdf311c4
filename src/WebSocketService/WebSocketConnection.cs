/*
 * Holds per-connection callbacks and a helper for sending text over a WebSocket. Start passes this
 * instance to a caller-supplied action, which can replace the OnOpen, OnClose, OnMessage and
 * OnBinary delegates; each one defaults to an empty lambda, so calling a handler that was never
 * set does nothing.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace POSServer.WebSocketService
{
    public class WebSocketConnection
    {
        /// <summary>
        /// Runs the action synchronously on this instance; a null action throws
        /// NullReferenceException.
        /// </summary>
        public void Start(Action<WebSocketConnection> connection)
        {
            connection.Invoke(this);
        }

        public async Task SendAsync(WebSocket socket, string message)
        {
            // A message for a socket not in the Open state is dropped without any error.
            if (socket.State == WebSocketState.Open)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                // Sends the whole UTF-8 payload as one complete text message, with no way to
                // cancel it.
                await socket.SendAsync(buffer: new ArraySegment<byte>(array: bytes,
                                                                       offset: 0,
                                                                       count: bytes.Length),
                                       messageType: WebSocketMessageType.Text,
                                       endOfMessage: true,
                                       cancellationToken: CancellationToken.None);
            }
        }

        public Action<WebSocket> OnOpen { get; set; } =
            (WebSocket webSocket) => {};

        public Action<WebSocket> OnClose { get; set; } =
            (WebSocket webSocket) => {};

        public Action<WebSocket, string> OnMessage { get; set; } =
            (WebSocket webSocket, string message) => {};

        public Action<WebSocket, byte[]> OnBinary { get; set; } =
            (WebSocket webSocket, byte[] bytes) => {};
    }
}
