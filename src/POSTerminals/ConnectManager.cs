/*
 * Wraps one terminal connection and runs request and response exchanges over it. The constructor
 * picks a TCP or serial client from the runtime type of the device's connection properties.
 * ExecuteCommand writes a command, optionally after a ping round trip, and collects the reply up
 * to a trailing NUL byte, which GetResponse can then turn into a RootObject. After Dispose clears
 * the client, ExecuteCommand throws DeviceManagerIsNotInitialized.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using POSServer.Interface;
using System.Net.Sockets;
using System.ComponentModel;
using System.IO.Ports;
using Serilog;

namespace POSServer.POSTerminals
{
    public class ConnectManager : IDisposable
    {
        private BaseClient client;
        private bool pingBeforeCommand = false;

        public ConnectManager(DeviceDTO deviceDTO, bool pingDeviceBeforeCommand = false)
        {
            pingBeforeCommand = pingDeviceBeforeCommand;
            // Both the RS232 and the Linux RS232 property types are served by ClientRS232, which
            // receives the whole deviceDTO.
            switch (deviceDTO.properties)
            {
                case TCPConnectProperties item:
                    client = new ClientTCP(deviceDTO);
                    break;
                case RS232ConnectProperties item:
                    client = new ClientRS232(deviceDTO);
                    break;
                case LinuxRS232ConnectProperties item:
                    client = new ClientRS232(deviceDTO);
                    break;
                default:
                    throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ArgumentError), POSCode.Description(POSCode.Status.ArgumentError, "en") + " > " + JsonConvert.SerializeObject(deviceDTO));
            }
		}

        public void Dispose()
        {
            if (client != null)
            {
                (client as IDisposable)?.Dispose();
                client = null;
            }
        }

        /// <summary>
        /// Decodes the reply as ASCII and deserializes it as JSON. Malformed JSON is reported with
        /// status ValueIsNullOrEmpty and the raw text attached. A ServiceCommandsExceptions from
        /// the inner block passes through unchanged, and a null array, which makes GetString throw
        /// ArgumentNullException, becomes ArgumentError.
        /// </summary>
        public RootObject GetResponse(byte[] responseData)
        {
            RootObject resultFromDataModel = null;
            try
            {
                string responseDataStrFull = Encoding.ASCII.GetString(responseData);
                try
                {
                    resultFromDataModel = JsonConvert.DeserializeObject<RootObject>(responseDataStrFull);
                }

                catch (JsonReaderException)
                {
                    throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), "JSON error data > " + responseDataStrFull);
                }
                catch (Exception e)
                {
                    throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.Exception), POSCode.Description(POSCode.Status.Exception, "en") + " > " + e.Message);
                }
            }
            catch (ServiceCommandsExceptions)
            {
                throw;
            }
            catch (ArgumentException aex)
            {
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ArgumentError), POSCode.Description(POSCode.Status.ArgumentError, "en") + " > " + aex.Message);
            }
            catch (Exception e)
            {
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.Exception), POSCode.Description(POSCode.Status.Exception, "en") + " > " + e.Message);
            }
            return resultFromDataModel;
        }

        private bool ServicePing()
        {
            var ret = false;
            // The ping request is a small JSON object wrapped in a NUL byte at each end.
            var cmd = Encoding.ASCII.GetBytes("\0{\"method\":\"PingDevice\",\"step\":0}\0");
            // Every failure ends as a false return: ServiceCommandsExceptions are dropped without
            // logging, and other exceptions are logged at fatal level.
            try
            {
                RootObject responseData = GetResponse(ExecuteCommandOnTerminal(cmd));
                if (responseData != null)
                {
                    // The device counts as present only when a reply parses to an object whose
                    // error flag is false.
                    ret = !responseData.error;
                }
            }
            catch (ServiceCommandsExceptions)
            {
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message ?? "");
            }
            return ret;
        }

        /// <summary>
        /// Sends the whole command, then appends reads of up to 1024 bytes until a read ends on
        /// 0x00 or the client returns 0. Only the last byte of each read is checked, so a NUL
        /// elsewhere in a chunk stays in the data. For example, a 300-byte reply ending in 0x00
        /// that arrives in one read yields 299 bytes.
        /// </summary>
        private byte[] ExecuteCommandOnTerminal(byte[] cmd)
        {
            var buffer = new byte[1024];
            client.Write(cmd, 0, cmd.Length);
            
            int read;
            using (var stream = new MemoryStream())
            {
                while ((read = client.Read(buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, read);
                    if (buffer[read - 1] == 0x00)
                    {
                        // Drops just the terminating NUL, so callers receive only the payload.
                        stream.SetLength(stream.Length - 1);
                        break;
                    }
                }
                return stream.ToArray();
            }
        }

        public byte[] ExecuteCommand(byte[] buffer)
        {
            if (client == null)
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.DeviceManagerIsNotInitialized), POSCode.Description(POSCode.Status.DeviceManagerIsNotInitialized, "en") ?? "");
            // With ping enabled, each command costs an extra exchange first, and a failed ping
            // surfaces as DeviceNotFound before the real command is sent.
            if (pingBeforeCommand && !ServicePing())
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.DeviceNotFound), POSCode.Description(POSCode.Status.DeviceNotFound, "en") ?? "");
            return ExecuteCommandOnTerminal(buffer);
        }
    }
}
