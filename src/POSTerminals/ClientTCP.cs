/*
 * Opens a TCP connection to a terminal in the constructor, using the host and port from the
 * device's TCP connection properties. It then exposes that connection's network stream as the byte
 * reader and writer that BaseClient requires. Connection failures become ServiceCommandsExceptions
 * carrying a POSCode status: argument problems become ArgumentError, four socket error kinds get
 * their own statuses, and anything else becomes CommandExecutionError or Exception. Read and Write
 * both go through streamBuffer, so they depend on the connection made during construction.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POSServer.Interface;
using System.Net.Sockets;
using Serilog;

namespace POSServer.POSTerminals
{
    public class ClientTCP : BaseClient, IDisposable
    {
        TcpClient client;
        NetworkStream stream;
        private string host = string.Empty;
        private uint port = 0;

        public ClientTCP(DeviceDTO deviceDTO)
        {
            // Only TCPConnectProperties are accepted; any other properties type is rejected with
            // ArgumentError, with the whole device serialized into the message.
            switch (deviceDTO.properties)
            {
                case TCPConnectProperties item:
                    host = item.host;
                    port = item.port;
                    break;
                default:
                    throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ArgumentError), POSCode.Description(POSCode.Status.ArgumentError, "en") + " > " + JsonConvert.SerializeObject(deviceDTO));
            }

            try
            {
                // The TcpClient constructor connects synchronously, so construction blocks until
                // the connection succeeds or fails. The uint port is cast to int, and a value
                // above 65535 makes TcpClient throw ArgumentOutOfRangeException, which is mapped
                // to ArgumentError below.
                client = new TcpClient(host, (int)port);
            }
            catch (ArgumentNullException)
            {
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ArgumentError), POSCode.Description(POSCode.Status.ArgumentError, "en") + " > " + JsonConvert.SerializeObject(deviceDTO));
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ArgumentError), POSCode.Description(POSCode.Status.ArgumentError, "en") + " > " + JsonConvert.SerializeObject(deviceDTO));
            }
            catch (SocketException se)
            {
                Log.Fatal(se, "Socket exception");
                int code;
                string message;
                // Refused, host-not-found, unreachable and timed-out errors get dedicated
                // statuses; for any other socket error the raw error code and message are appended
                // to the description so they reach the caller.
                switch (se.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused:
                        code = POSCode.Code(POSCode.Status.ConnectionRefused);
                        message = POSCode.Description(POSCode.Status.ConnectionRefused, "en");
                        break;
                    case SocketError.HostNotFound:
                        code = POSCode.Code(POSCode.Status.HostNotFound);
                        message = POSCode.Description(POSCode.Status.HostNotFound, "en");
                        break;
                    case SocketError.NetworkUnreachable:
                        code = POSCode.Code(POSCode.Status.NetworkUnreachable);
                        message = POSCode.Description(POSCode.Status.NetworkUnreachable, "en");
                        break;
                    case SocketError.TimedOut:
                        code = POSCode.Code(POSCode.Status.TimedOut);
                        message = POSCode.Description(POSCode.Status.TimedOut, "en");
                        break;
                    default:
                        code = POSCode.Code(POSCode.Status.CommandExecutionError);
                        message = $"{POSCode.Description(POSCode.Status.CommandExecutionError, "en")} => {se.SocketErrorCode} : {se.Message}";
                        break;
                }
                throw new ServiceCommandsExceptions(code, message);
            }
            catch (Exception e)
            {
                // This catch comes after the specific ones, so it only sees exceptions they did
                // not match, and reports them with the generic Exception status.
                Log.Fatal(e, "Unhandled error");
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.Exception), POSCode.Description(POSCode.Status.Exception, "en") + " > " + e.Message);
            }
        }


        /// <summary>
        /// Disposing the TcpClient also closes the network stream obtained from it.
        /// </summary>
        public void Dispose()
        {
            if (client != null)
                client.Dispose();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return streamBuffer.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            streamBuffer.Write(buffer, offset, count);
        }

        /// <summary>
        /// GetStream is called on every access rather than cached; null is returned when there is
        /// no client.
        /// </summary>
        public System.IO.Stream streamBuffer
        {
            get
            {
                if (client == null)
                    return null;
                return client.GetStream();
            }
        }
    }
}
