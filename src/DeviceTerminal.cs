/*
 * Tracks one POS device's configuration, its access interface and the WebSocket connections
 * attached to it. The connections live in an array that is replaced rather than changed in place
 * whenever a socket is added or removed. GetConnections therefore hands out a snapshot that later
 * changes do not alter.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using POSServer.Interface;
using POSServer;

namespace POSServer
{
    public class Device
    {

        // Интерфейс для связи с POS устройствами
        public IPOSInterface POSInterface;  // Интерфейс доступа к POS

        DeviceDTO deviceConfig; // Конфигурция POS

        // Iner data
        private static object lockSocket = new object();
        // Web Socket used in the handshake response.
        private WebSocket[] sockets = new WebSocket[0];

        public Device(DeviceDTO deviceDTO)
        {
            deviceConfig = deviceDTO;
        }

        public void AddConnection(WebSocket webSocket)
        {
            // The lock object is static, so changes to the socket lists of all Device instances
            // run one at a time.
            lock (lockSocket)
            {
                sockets = sockets.Append(webSocket).ToArray();
            }
        }

        public void DelConnection(WebSocket webSocket)
        {
            if (sockets.Contains(webSocket))
            {
                lock (lockSocket)
                {
                    sockets = sockets.Where(val => val != webSocket).ToArray();
                    // CloseAsync is started but not awaited, so the close handshake can finish
                    // after DelConnection returns.
                    webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Close connection", System.Threading.CancellationToken.None);
                }
            }
        }

        public WebSocket[] GetConnections()
        {
            return sockets;
        }

    }
}
