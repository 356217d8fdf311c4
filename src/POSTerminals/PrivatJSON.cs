/*
 * Drives a payment terminal whose messages are JSON objects, each ended by one NUL byte, sent over
 * TCP or a serial port as the device configuration selects. Public operations build the JSON text
 * and send it through RunCommand, which handles TCP itself or hands off to SendCommandToCOM. The
 * reply left in the ResponseData field is converted by Response into a BaseResponseDTO, a merchant
 * list or a dictionary. Transport errors go into the errorResponse field, where success true means
 * an error was recorded, and callers turn them into failed results. Both fields are reset per
 * exchange, so commands on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using WebSocketSharp;
using RestSharp;
using System.Globalization;
using Serilog;
using Newtonsoft.Json;
using POSServer.Interface;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.IO;
using System.Threading;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// One instance serves one configured device. The constructor fixes the connection mode, the
    /// ping policy and the delay, while ResponseData and errorResponse change with every command.
    /// </summary>
    public class PrivatJSON : POSInterfaceBase
    {
        /// <summary>
        /// Kept so that Ping and Identify can hand the full device description to ConnectManager.
        /// The parameterless constructor leaves it null.
        /// </summary>
        private DeviceDTO deviceDTO;
        /// <summary>
        /// Device identifier copied from the configuration. GetAcquirers uses it as the key into
        /// Program.devices, and the WebSocket close handler prints it.
        /// </summary>
        public string id { get; set; } = string.Empty;
        public string id_process { get; set; } = string.Empty;
        /// <summary>
        /// Set only for serial connections of three particular models. When true, SendCommandToCOM
        /// sends a PingDevice message first and abandons the command if that ping does not come
        /// back successful.
        /// </summary>
        private bool runPingBeforeCommand = false;
        /// <summary>
        /// The mode string decides the transport: RunCommand uses TCP only when it equals
        /// "commopentcp" and goes through the serial port for any other value.
        /// </summary>
        private Config config = new Config();
        public bool connected { get; set; } = false;
        private RestClient? client;
        private WebSocket webSocket;
        /// <summary>
        /// Raised by BreakCurrentCommand, and only while the instance is marked connected.
        /// </summary>
        private bool breakCurrentCommand { get; set; } = false;
        /// <summary>
        /// Text of the last reply with its terminating NUL removed. RunCommand, SendCommandToCOM,
        /// WaitResponseFromCOM and the serial Ping write it, and the public command methods read it
        /// right after their exchange.
        /// </summary>
        private string ResponseData = string.Empty;
        /// <summary>
        /// Error detail of the last exchange. The catch blocks set its success flag to true to mean
        /// an error was captured, so callers test errorResponse.success to decide whether to report
        /// a transport failure. RunCommand replaces the whole object at the start of each command.
        /// </summary>
        private ErrorResponse errorResponse = new ErrorResponse();
        /// <summary>
        /// Delay in milliseconds used before each TCP read, before and after the serial write, and
        /// before reading a ping reply. It is 1000 unless the constructor raises it to 3000 for
        /// certain serial models.
        /// </summary>
        private int waitTimeNextCommand = 1000;

        /// <summary>
        /// Targets the loopback address on port 2000. Mode, serial port and baud rate keep whatever
        /// defaults Config gives them, and deviceDTO stays null, so the ConnectManager based
        /// methods pass null along.
        /// </summary>
        public PrivatJSON()
        {
            config.ip = "127.0.0.1";
            config.portIP = 2000;
        }

        /// <summary>
        /// Derives the connection settings from the runtime type of deviceConfig.properties. TCP
        /// properties give the commopentcp mode with host and port. Serial properties give a serial
        /// mode with port number and baud rate, plus the model-dependent ping and delay settings.
        /// </summary>
        public PrivatJSON(DeviceDTO deviceConfig)
        {
            deviceDTO = deviceConfig;
            id = deviceConfig.id;
            switch (deviceConfig.properties)
            {
                case TCPConnectProperties prop:
                    config.mode = "commopentcp";
                    config.ip = prop.host;
                    config.portIP = prop.port;
                    break;
                case RS232ConnectProperties prop:
                    // Port number 0 selects the "commopenauto" mode string and any other number
                    // selects "commopen". RunCommand treats both as serial.
                    config.mode = prop.port == 0 ? "commopenauto" : "commopen";
                    config.serialPort = prop.port;
                    config.baudrate = prop.baudrate;
                    // Only these three models get a ping before each serial command; the flag
                    // stays false for every other model and for TCP devices.
                    runPingBeforeCommand = deviceConfig.model == DeviceModel.PAX_S800 || deviceConfig.model == DeviceModel.PAX_A930
                        || deviceConfig.model == DeviceModel.Verifone_V520;
                    // These four models wait 3000 ms between steps instead of 1000. A serial
                    // Purchase on one of them sleeps 3000 ms before writing and again before
                    // reading, so at least six seconds pass before the first byte is read.
                    if (deviceConfig.model == DeviceModel.PAX_S800 || deviceConfig.model == DeviceModel.Verifone_All
						|| deviceConfig.model == DeviceModel.Verifone_V520
						|| deviceConfig.model == DeviceModel.Verifone_V675) waitTimeNextCommand = 3000;
                    break;
                default:
                    // Any other properties type aborts construction, so a device with an
                    // unsupported transport never gets an instance.
                    throw new Exception("Unsupport mode connection");
            }
            // Logs the delay chosen above, also for TCP devices, where it stays at 1000 ms.
            Log.Information($"Wait before run next command > {waitTimeNextCommand} ms");
        }

        /// <summary>
        /// Must run before SendCommand, which posts through the client built here. Each call
        /// replaces the previous client.
        /// </summary>
        private void CreateClient(string url)
        {
            client = new RestClient(url);
        }

        /// <summary>
        /// Escapes a value for placement between the double quotes of the JSON commands.
        /// JsonConvert.ToString(string) returns a complete quoted JSON string literal, and the
        /// Substring drops its first and last characters, the quotes. Example: the text a"b becomes
        /// the literal "a\"b" and then a\"b, so the embedded quote cannot close the field early. A
        /// null value becomes an empty string through Convert.ToString, and the result is empty.
        /// </summary>
        private static string JsonText(object? value)
        {
            string quoted = JsonConvert.ToString(Convert.ToString(value) ?? string.Empty);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Posts the command as a JSON body through the RestClient created by CreateClient.
        /// Whatever status comes back, including 200, 0 and 400, the method returns, and exceptions
        /// are only logged, so the caller receives no outcome from it.
        /// </summary>
        private void SendCommand(string cmd)
        {
            try
            {
                var request = new RestRequest().AddJsonBody(cmd);
                var statusResponse = client.Post(request);
                if (statusResponse.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    return;
                }
                else if (statusResponse.StatusCode == 0)
                {
                    return;
                }
                else if (statusResponse.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
            }
        }

        /// <summary>
        /// Sends one command and leaves the reply in ResponseData. It first clears ResponseData and
        /// replaces errorResponse, so any earlier reply or error is lost. TCP mode then runs the
        /// exchange inline, and every other mode is delegated to SendCommandToCOM. Returns true
        /// when the exchange finished without an exception; false means errorResponse holds the
        /// code and description of the failure. True only means bytes were exchanged, not that the
        /// terminal approved anything, and the reply may even be empty.
        /// </summary>
        private bool RunCommand(string cmd)
        {
            Log.Information("Run command > " + cmd);
            byte[] data;
            MemoryStream ms = new MemoryStream();
            // Starts true and is cleared only by the catch blocks.
            bool result = true;
            ResponseData = string.Empty;
            errorResponse = new ErrorResponse();
            try
            {
                if (config.mode.Equals("commopentcp")) // Если мы используем TCP
                {
                    using TcpClient client = new TcpClient(config.ip, (int)config.portIP);
                    using NetworkStream nstream = client.GetStream();
                    // A new connection is opened for every command and disposed when this block
                    // ends, so no connection state carries over between commands.
                    try
                    {
                        bool continueReading = true;
                        // Ensures exactly one NUL terminator: the public callers already append
                        // one, so nothing is added for them, while a bare JSON command gets one.
                        // Encoding.ASCII turns every character outside ASCII into a question mark,
                        // so non-ASCII text in a command is not sent as written.
                        data = Encoding.ASCII.GetBytes(cmd + (cmd.EndsWith("\0") ? "" : "\0"));
                        Log.Information("Write data > \"" + Encoding.ASCII.GetString(data) + "\"");
                        nstream.Write(data, 0, data.Length);
                        // One 100 KiB receive buffer is reused for every read; after each call
                        // only its first readed bytes are valid.
                        data = new byte[102400];
                        Log.Information("Start read data from TCP/IP");
                        // Loops until the accumulated reply ends with a NUL or the peer closes the
                        // connection, which makes Read return 0. Each pass sleeps
                        // waitTimeNextCommand first, so even a fast reply costs at least one full
                        // delay, and a reply arriving in three pieces costs three. Read itself
                        // blocks until data arrives, with no receive timeout set here.
                        while (continueReading)
                        {
                            Thread.Sleep(waitTimeNextCommand);
                            int readed = nstream.Read(data, 0, data.Length);
                            if (readed > 0)
                            {
                                ms.Write(data, 0, readed);
                                // Tests the last byte of everything received so far, which is also
                                // the last byte of this chunk. GetBuffer exposes the stream's
                                // internal array, which can be longer than Length, so Length - 1
                                // is the index that counts.
                                if (ms.GetBuffer()[ms.Length - 1] == 0x00)
                                {
                                    continueReading = false;
                                }
                                // Logs in hex only the bytes of this chunk, not the whole reply.
                                Log.Information("Data > HEX : " + BitConverter.ToString(data.Take(readed).ToArray()));
                            }
                            else
                            {
                                continueReading = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                        result = false;
                        errorResponse.success = true;
                        errorResponse.code = POSCode.Code(POSCode.Status.Exception);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.Exception)}";
                        errorResponse.error += " => " + ex.Message;
                    }
                    {
                        // Decodes what was received and removes one trailing NUL if present.
                        // Example: bytes 7B 7D 00 give length 2 and the text {}, and an empty
                        // stream gives length 0 and an empty string. NUL bytes inside the data,
                        // such as those between two messages, stay in the text.
                        data = ms.GetBuffer();
                        long length = ms.Length > 0 && data[ms.Length - 1] == 0x00 ? ms.Length - 1 : ms.Length;
                        // Decoded as UTF-8 although commands go out as ASCII, so multi-byte text
                        // from the terminal keeps its characters.
                        ResponseData = Encoding.UTF8.GetString(data, 0, (int)length);
                    }
                }
                else
                {
                    // Serial modes return SendCommandToCOM's result as is. errorResponse was
                    // already reset above, and that method clears ResponseData itself.
                    return SendCommandToCOM(cmd);
                }
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                result = false;
                Log.Fatal(ex, "Socket exception");
                errorResponse.success = true;
                switch (ex.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused:
                        errorResponse.code = POSCode.Code(POSCode.Status.ConnectionRefused);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.ConnectionRefused)}";
                        break;
                    case SocketError.HostNotFound:
                        errorResponse.code = POSCode.Code(POSCode.Status.HostNotFound);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.HostNotFound)}";
                        break;
                    case SocketError.NetworkUnreachable:
                        errorResponse.code = POSCode.Code(POSCode.Status.NetworkUnreachable);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.NetworkUnreachable)}";
                        break;
                    case SocketError.TimedOut:
                        errorResponse.code = POSCode.Code(POSCode.Status.TimedOut);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.TimedOut)}";
                        break;
                    // Codes without a dedicated status fall here, and the SocketError name and the
                    // exception message are appended to the description.
                    default:
                        errorResponse.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.CommandExecutionError)} => {ex.SocketErrorCode} : {ex.Message}";
                        break;
                }
            }
            catch (Exception ex)
            {
                result = false;
                Log.Fatal(ex, "Unhandled error");
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.Exception);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.Exception)}";
                errorResponse.error += " => " + ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Reads from an open serial port until the data ends with a NUL or a read returns nothing,
        /// then stores the text without its last byte in ResponseData. Before that, it deserializes
        /// each NUL-separated part into RootObject and skips parts that fail to parse. Exceptions
        /// are mapped to POS statuses in errorResponse as in the other serial methods, and the
        /// return value is false whenever one was caught.
        /// </summary>
        private bool WaitResponseFromCOM(SerialPort client, int timeout)
        {
            bool result = true;
            MemoryStream ms = new MemoryStream();
            try
            {
                byte[] data = new byte[102400];
                bool continueReading = true;
                Log.Information("Start read data from COM port");
                while (continueReading)
                {
                    // SerialPort.Read blocks until at least one byte is available or the port's
                    // ReadTimeout expires. On timeout it throws TimeoutException, which is mapped
                    // to TimedOut below.
                    int readed = client.Read(data, 0, data.Length);
                    Log.Information("Read " + readed.ToString() + " bytes");
                    if (readed > 0)
                    {
                        ms.Write(data, 0, readed);
                        if (ms.GetBuffer()[ms.Length - 1] == 0x00)
                        {
                            continueReading = false;
                        }
                        Log.Information("Data > HEX : " + BitConverter.ToString(data.Take(readed).ToArray()));
                    }
                    else
                    {
                        // If nothing at all was received, the count passed here is -1. GetString
                        // then throws ArgumentOutOfRangeException, and the ArgumentException
                        // handler records ArgumentError.
                        Log.Information("Read data " + Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length - 1));
                        continueReading = false;
                    }

                    // Once reading stops, the buffer is split on NUL so that several messages
                    // received together are examined one by one. A part that is not JSON throws
                    // JsonReaderException and is skipped.
                    if (!continueReading)
                    {
                        bool responseToServiceMessage = true;
                        // The final byte is cut off before splitting, so when reading ended on a
                        // NUL, that terminator does not produce an empty trailing part.
                        foreach (string r in Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length - 1).Split('\0'))
                        {
                            try
                            {
                                RootObject response = JsonConvert.DeserializeObject<RootObject>(r);
                                bool isServiceMessage = response.method.Equals("ServiceMessage");
                                if (response.@params != null)
                                {
                                }
                            }
                            catch (JsonReaderException)
                            {
                            }
                            catch (Exception e)
                            {
                            }
                        }
                    }
                }
                {
                    // Same cut of the final byte as above; the stored text may still contain inner
                    // NULs between messages.
                    ResponseData = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length - 1);
                }
            }
            catch (ArgumentException ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.ArgumentError);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.ArgumentError)}";
                errorResponse.error += " => " + ex.Message;
            }
            catch (System.IO.IOException ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.InputOutputError);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.InputOutputError)}";
                errorResponse.error += " => " + ex.Message;
            }
            catch (System.InvalidOperationException ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.CommandExecutionError)}";
                errorResponse.error += " => " + ex.Message;
            }
            catch (TimeoutException ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.TimedOut);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.TimedOut)}";
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.Exception);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.Exception)}";
                errorResponse.error += " => " + ex.Message;
            }
            return result;
        }


        /// <summary>
        /// Runs one command over the serial port. It opens COM&lt;n&gt; at the configured baud rate
        /// with 8 data bits, no parity and one stop bit, optionally pings, clears both buffers,
        /// sleeps, writes the command, sleeps again and reads until the reply ends with a NUL. The
        /// port is opened and closed for every command. An inner finally closes it after the
        /// exchange, and an outer finally closes it if an earlier exception left it open. Returns
        /// false if the ping failed or any exception was recorded.
        /// </summary>
        private bool SendCommandToCOM(string cmd)
        {
            bool result = true;
            ResponseData = string.Empty;
            SerialPort? serialPort = null;
            bool opened = false;
            try
            {
                try
                {
                    Log.Information("Opening com port COM" + config.serialPort.ToString());
                    // The port name is "COM" followed by the configured number, so port 3 opens
                    // COM3.
                    serialPort = new SerialPort("COM" + config.serialPort.ToString(), (int)config.baudrate, Parity.None, 8, StopBits.One);
                    // Each read call must get data within 60 seconds. Otherwise Read throws
                    // TimeoutException, which ends the command with the TimedOut status.
                    serialPort.ReadTimeout = 60000;
                    serialPort.Open();
                    opened = true;
                    // A failed ping closes the port and returns false at once. If Ping caught an
                    // exception, errorResponse carries its status. If the ping reply merely parsed
                    // as unsuccessful, errorResponse.success stays false, and a caller such as
                    // Purchase then falls through to its generic ValueIsNullOrEmpty result.
                    if (runPingBeforeCommand && !Ping(serialPort))
                    {
                        Log.Information("Closing COM port");
                        serialPort.Close();
                        return false;
                    }
                    
                    // Both buffers are cleared so that leftover bytes, such as the tail of a ping
                    // reply or of an earlier interrupted exchange, are not read as part of this
                    // reply.
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    try
                    {
                        // This delay before writing and the one after it space out the messages.
                        // With the 3000 ms setting, they add six seconds to every serial command.
                        Thread.Sleep(waitTimeNextCommand);
                        bool continueReading = true;
                        MemoryStream ms = new MemoryStream();
                        // Same NUL-termination rule and ASCII encoding as the TCP path.
                        byte[] data = Encoding.ASCII.GetBytes(cmd + (cmd.EndsWith("\0") ? "" : "\0"));
                        Log.Information("Write data > \"" + Encoding.ASCII.GetString(data) + "\"");
                        serialPort.Write(data, 0, data.Length);
                        data = new byte[102400];
                        Thread.Sleep(waitTimeNextCommand);
                        Log.Information("Start read data from COM port");
                        // Unlike the TCP loop, this loop does not stop on a zero-length read. It
                        // ends only on a trailing NUL or when an exception, typically the read
                        // timeout, escapes it.
                        while (continueReading)
                        {
                            int readed = serialPort.Read(data, 0, data.Length);
                            Log.Information("Read " + readed.ToString() + " bytes");
                            if (readed > 0)
                            {
                                ms.Write(data, 0, readed);
                                if (ms.GetBuffer()[ms.Length - 1] == 0x00)
                                {
                                    // The reply is stored without its terminator only at this
                                    // point, so a timeout in the middle of a reply leaves
                                    // ResponseData empty.
                                    ResponseData = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length - 1);
                                    continueReading = false;
                                }
                                Log.Information("Data > HEX : " + BitConverter.ToString(data.Take(readed).ToArray()));
                            }
                        }
                        // Reached only after a NUL ended the loop, so the byte left out of this
                        // log is that terminator.
                        Log.Information("Read data " + Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length - 1));
                    }
                    catch (ArgumentException ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                        result = false;
                        errorResponse.success = true;
                        errorResponse.code = POSCode.Code(POSCode.Status.ArgumentError);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.ArgumentError)}";
                        errorResponse.error += " => " + ex.Message;
                    }
                    catch (System.IO.IOException ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                        result = false;
                        errorResponse.success = true;
                        errorResponse.code = POSCode.Code(POSCode.Status.InputOutputError);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.InputOutputError)}";
                        errorResponse.error += " => "+ex.Message;
                    }
                    catch (System.InvalidOperationException ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                        result = false;
                        errorResponse.success = true;
                        errorResponse.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.CommandExecutionError)}";
                        errorResponse.error += " => " + ex.Message;
                    }
                    catch (TimeoutException ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                        result = false;
                        errorResponse.success = true;
                        errorResponse.code = POSCode.Code(POSCode.Status.TimedOut);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.TimedOut)}";
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                        result = false;
                        errorResponse.success = true;
                        errorResponse.code = POSCode.Code(POSCode.Status.Exception);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.Exception)}";
                        errorResponse.error += " => " + ex.Message;
                    }
                    finally
                    {
                        Log.Information("Closing COM port");
                        try
                        {
                            serialPort.Close();
                            opened = false;
                        }
                        catch (IOException ex)
                        {
                            Log.Fatal(ex, "Unhandled error");
                            result = false;
                            errorResponse.success = true;
                            errorResponse.code = POSCode.Code(POSCode.Status.InputOutputError);
                            errorResponse.error = $"{POSCode.Description(POSCode.Status.InputOutputError)}";
                            errorResponse.error += " => " + ex.Message;
                        }
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.UnauthorizedAccess);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.UnauthorizedAccess)}";
                    errorResponse.error += " => " + ex.Message;
                }
                catch (IOException ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.InputOutputError);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.InputOutputError)}";
                    errorResponse.error += " => " + ex.Message;
                }
                catch (TimeoutException ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.TimedOut);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.TimedOut)}";
                }
                catch (ArgumentException ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.ArgumentError);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.ArgumentError)}";
                    errorResponse.error += " => " + ex.Message;
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.Exception);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.Exception)}";
                    errorResponse.error += " => " + ex.Message;
                }
            }
            finally
            {
                if (serialPort != null && serialPort.IsOpen)
                {
                    try
                    {
                        Log.Information("Closing COM port");
                        serialPort.Close();
                        opened = false;
                    }
                    catch (IOException ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                        result = false;
                        errorResponse.success = true;
                        errorResponse.code = POSCode.Code(POSCode.Status.InputOutputError);
                        errorResponse.error = $"{POSCode.Description(POSCode.Status.InputOutputError)}";
                        errorResponse.error += " => " + ex.Message;
                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                    }
                }
            }
            // Logs whether the port ended up closed; a port still open here could not be closed by
            // either finally block.
            if (serialPort != null && serialPort.IsOpen)
                Log.Fatal("COM port closing error");
            else
                Log.Information("COM port is close");
            return result;
        }

        private bool WebSocketConnect()
        {
            bool result = false;
            try
            {
                // The property pattern is false for a null socket, so the first call always builds
                // a new one.
                if (webSocket is { ReadyState: WebSocketState.Open })
                {
                    return true;
                }

                webSocket = new WebSocket($"ws://{config.ip}:{config.portIP}/echo");

                webSocket.OnOpen += WebSocket_OnOpen;
                webSocket.OnClose += WebSocket_OnClose;
                webSocket.OnMessage += WebSocket_OnMessage;
                webSocket.OnError += WebSocket_OnError;
                webSocket.Connect();
                result = webSocket.ReadyState == WebSocketState.Open;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
                return result;
            }

            return result;

        }

        void WebSocket_OnOpen(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
            }
        }

        void WebSocket_OnClose(object sender, CloseEventArgs e)
        {
            try
            {
                // Logs the close code and reason under this device's id.
                Log.Debug($"{id}: ({e.Code}) {e.Reason}");
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
            }
        }

        /// <summary>
        /// Static, so one lock is shared by every PrivatJSON instance, and messages from all
        /// devices' sockets are handled one at a time.
        /// </summary>
        static object lockSocket = new object();
        /// <summary>
        /// Handles incoming frames under the shared lock. Only text frames are decoded; binary
        /// frames yield an empty string and are ignored.
        /// </summary>
        void WebSocket_OnMessage(object sender, MessageEventArgs e)
        {
            lock (lockSocket)
            {
                try
                {
                    string? resMsg = e.IsText ? Encoding.UTF8.GetString(e.RawData) : "";
                    if (!string.IsNullOrEmpty(resMsg))
                    {
                        // A message that is exactly this busy marker is dropped without parsing.
                        if (resMsg == "<b>BUSY!</b>")
                            return;

                        // Parsing here only checks that the message is valid JSON. The parsed
                        // value is discarded, and invalid text throws into the outer handler,
                        // which logs it.
                        JsonConvert.DeserializeObject(resMsg);
                        
                        try
                        {
                        }
                        catch (Exception ex)
                        {
                            Log.Fatal(ex, "Unhandled error");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                }
            }
        }

        void WebSocket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            try
            {
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
            }
        }

        /// <summary>
        /// Converts one reply text into a result object and returns whether that conversion worked.
        /// True does not mean the operation succeeded; the DTO's success flag carries that. Service
        /// messages become a merchant list, a busy BaseResponseDTO or a dictionary, depending on
        /// msgType. Every other reply becomes a BaseResponseDTO whose result holds the transaction
        /// fields. Whenever false is returned, responseDTO is a BaseResponseDTO describing the
        /// failure.
        /// </summary>
        private bool Response(string responseData, out object responseDTO)
        {
            Log.Information("Start run command \"Response()\"");
            Log.Information("Response data > " + responseData);
            responseDTO = new BaseResponseDTO();
            try
            {
                // An empty text deserializes to null, and a reply without a method field leaves
                // method null. Either way the dereference below throws, and the general handler
                // returns false with the Exception status.
                RootObject root = JsonConvert.DeserializeObject<RootObject>(responseData);
                bool isServiceMessage = root.method.Equals("ServiceMessage");
                // A reply with neither params nor errorDescription carries nothing to report and
                // is rejected as invalid.
                if (root.@params == null && root.errorDescription == null)
                {
                    Log.Fatal("JSON error data > " + responseData);
                    if (responseDTO as BaseResponseDTO == null)
                        responseDTO = new BaseResponseDTO();
                    (responseDTO as BaseResponseDTO).success = false;
                    (responseDTO as BaseResponseDTO).code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
                    (responseDTO as BaseResponseDTO).error = $"{POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)}";
                    (responseDTO as BaseResponseDTO).error += " => The response JSON string is invalid";
                    return false;
                }
                // From here on params is never null, so the ContainsKey checks below also work for
                // replies that carry only an error description.
                root.@params ??= new Dictionary<string, string>();
                // Success starts as the negation of the error flag, and a successful reply with a
                // positive responseCode is still turned into a failure. Example: error false with
                // responseCode "0000" parses to 0 and stays successful, while error false with
                // responseCode "1000" gives code 1000 and success false.
                try
                {
                    (responseDTO as BaseResponseDTO).success = !root.error;
                    if(root.@params.ContainsKey("responseCode"))
                        (responseDTO as BaseResponseDTO).code = int.Parse(root.@params["responseCode"]);
                    (responseDTO as BaseResponseDTO).error = root.errorDescription;
                    
                    if ((responseDTO as BaseResponseDTO).success && (responseDTO as BaseResponseDTO).code > 0)
                    {
                        (responseDTO as BaseResponseDTO).success = false;
                    }
                }
                catch (Exception e)
                {
                    // Reached when responseCode is not a valid int. For a reply flagged as an
                    // error, the failure flag and description are still filled in. For other
                    // replies, the values set before the failed parse stand and code keeps its
                    // default.
                    if (root.error)
                    {
                        (responseDTO as BaseResponseDTO).success = false;
                        (responseDTO as BaseResponseDTO).error = root.errorDescription;

                        if (!isServiceMessage && root.@params.ContainsKey("responseCode"))
                            (responseDTO as BaseResponseDTO).code = int.Parse(root.@params["responseCode"]);
                    }
                }
                // Service messages dispatch on params["msgType"]. A service reply without that key
                // throws KeyNotFoundException, which ends in the general handler.
                if (isServiceMessage)
                {
                    switch (root.@params["msgType"])
                    {
                        // Both list replies carry, next to msgType, one parameter per merchant,
                        // whose key is used as the id and whose value as the name. Example: params
                        // {"msgType":"getMerchantList","12":"Shop","5":"X"} yields merchant 12
                        // named Shop and merchant 5 under its reserved name instead of X, because
                        // GetReservedMerchants lists id 5.
                        case "getMaskList":
                        case "getMerchantList":
                            {
                                responseDTO = new List<Merchant>();
                                List<Merchant> reservedMerchants = this.GetReservedMerchants();
                                foreach (KeyValuePair<string, string> keyValuePair in root.@params)
                                {
                                    if (!keyValuePair.Key.Equals("msgType"))
                                    {
                                        string merchantName = keyValuePair.Value;
                                        try
                                        {
                                            // FirstOrDefault gives null when the id is not
                                            // reserved, and the null-conditional then yields null,
                                            // so the terminal's own name is kept. A blank reserved
                                            // name is ignored the same way.
                                            string? reservedName = reservedMerchants.FirstOrDefault(s => s.id == keyValuePair.Key)?.name;
                                            if (!string.IsNullOrWhiteSpace(reservedName))
                                            {
                                                merchantName = reservedName;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            Log.Fatal(ex.Message);
                                        }
                                        (responseDTO as List<Merchant>).Add(
                                        new Merchant()
                                        {
                                            id = keyValuePair.Key,
                                            name = merchantName
                                        }
                                        );
                                    }
                                }
                            }
                            break;
                        // The switch is case-sensitive. Only the exact msgType deviceBusy becomes
                        // a failed BaseResponseDTO with the DeviceBusy status; any other value,
                        // including DeviceBusy with a capital D, goes to the default branch.
                        case "deviceBusy":
                            {
                                responseDTO = new BaseResponseDTO();
                                (responseDTO as BaseResponseDTO).success = false;
                                (responseDTO as BaseResponseDTO).code = POSCode.Code(POSCode.Status.DeviceBusy);
                                (responseDTO as BaseResponseDTO).error = POSCode.Description(POSCode.Status.DeviceBusy) ?? "";
                            }
                            break;
                        default:
                            {
                                // Other service messages are passed on as a dictionary with the
                                // msgType and the raw reply text, and the public methods turn that
                                // dictionary into a failure.
                                responseDTO = new Dictionary<string, object>
                                {
                                    { "msgType", root.@params["msgType"] },
                                    { "result", responseData }
                                };
                            }
                            break;
                    }
                }
                else
                {
                    // Transaction fields are copied into result only when their key is present,
                    // and most of them only when the value is not blank, so absent fields keep the
                    // ResponseDTO defaults.
                    if ((responseDTO as BaseResponseDTO).result == null)
                        (responseDTO as BaseResponseDTO).result = new ResponseDTO();
                    ResponseDTO result = (responseDTO as BaseResponseDTO).result;
                    // Amounts containing a point or comma are read as major units and multiplied
                    // by 100, while plain digits are taken as already in minor units. Example:
                    // "12,34" becomes 12.34 and then 1234, while "1234" stays 1234. The cast to
                    // uint drops any fraction below one minor unit, so "1.005" gives 100.
                    // AllowDecimalPoint rejects signs and group separators, so "1,234.56" becomes
                    // "1.234.56", fails to parse and ends in the general handler.
                    if (root.@params.ContainsKey("amount") && !string.IsNullOrWhiteSpace(root.@params["amount"]))
                    {
                        if (root.@params["amount"].Contains(".") || root.@params["amount"].Contains(","))
                        {
                            decimal d = decimal.Parse((root.@params["amount"].Replace(",",".")), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                            result.amount = (uint)d;
                        }
                        else
                        {
                            result.amount = uint.Parse(root.@params["amount"]);
                        }
                    }
                    if (root.@params.ContainsKey("approvalCode") && !string.IsNullOrWhiteSpace(root.@params["approvalCode"]))
                        result.auth_code = root.@params["approvalCode"];
                    if (root.@params.ContainsKey("cardExpirDate") && !string.IsNullOrWhiteSpace(root.@params["cardExpirDate"]))
                        result.exp_date = root.@params["cardExpirDate"];
                    // Holder name, issuer, PAN, receipt, RRN, terminal id, acquirer, payment
                    // system and version are copied even when blank, unlike the fields guarded by
                    // IsNullOrWhiteSpace.
                    if (root.@params.ContainsKey("cardHolderName"))
                        result.card_holder = root.@params["cardHolderName"];
                    if (root.@params.ContainsKey("date") && !string.IsNullOrWhiteSpace(root.@params["date"]))
                        result.date_time = root.@params["date"];
                    // The time is appended to the date only if a date was set, giving "D T" for
                    // date D and time T; a time without a date is dropped.
                    if (root.@params.ContainsKey("time"))
                        if (!string.IsNullOrWhiteSpace(result.date_time))
                            result.date_time = string.Format("{0} {1}", result.date_time, root.@params["time"]);
                    // Discount follows the same conversion rule as amount and is stored in
                    // add_amount.
                    if (root.@params.ContainsKey("discount") && !string.IsNullOrWhiteSpace(root.@params["discount"]))
                    {
                        if (root.@params["discount"].Contains(".") || root.@params["discount"].Contains(","))
                        {
                            decimal d = decimal.Parse((root.@params["discount"].Replace(",", ".")), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture) * 100;
                            result.add_amount = (uint)d;
                        }
                        else
                        {
                            result.add_amount = uint.Parse(root.@params["discount"]);
                        }
                    }
                    // Invoice number, entry mode and transaction type are parsed into uint, ushort
                    // and byte. A value out of range, such as a txnType of 300, throws
                    // OverflowException, and the general handler reports the whole reply as
                    // failed.
                    if (root.@params.ContainsKey("invoiceNumber") && !string.IsNullOrWhiteSpace(root.@params["invoiceNumber"]))
                        result.invoice_num = uint.Parse(root.@params["invoiceNumber"]);
                    if (root.@params.ContainsKey("issuerName"))
                        result.issuer_name = root.@params["issuerName"];
                    if (root.@params.ContainsKey("pan"))
                        result.pan = root.@params["pan"];
                    if (root.@params.ContainsKey("posEntryMode") && !string.IsNullOrWhiteSpace(root.@params["posEntryMode"]))
                        result.entry_mode = ushort.Parse(root.@params["posEntryMode"]);
                    if (root.@params.ContainsKey("receipt"))
                        result.receipt = root.@params["receipt"];
                    if (root.@params.ContainsKey("rrn"))
                        result.rrn = root.@params["rrn"];
                    if (root.@params.ContainsKey("terminalId"))
                        result.terminal_id = root.@params["terminalId"];
                    if (root.@params.ContainsKey("txnType") && !string.IsNullOrWhiteSpace(root.@params["txnType"]))
                        result.txn_type = byte.Parse(root.@params["txnType"]);
                    if (root.@params.ContainsKey("bankAcquirer"))
                        result.bankAcquirer = root.@params["bankAcquirer"];
                    if (root.@params.ContainsKey("paymentSystem"))
                        result.payment_system = root.@params["paymentSystem"];
                    if (root.@params.ContainsKey("version"))
                        result.terminal_info = root.@params["version"];
                }
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                // Text that is not valid JSON is logged both as text and as space-separated hex
                // bytes, which makes stray control bytes such as NULs visible. The hex comes from
                // an ASCII encoding of the text, so non-ASCII characters show as the code of a
                // question mark.
                Log.Fatal("JSON error data > " + responseData + "\nHEX > "+ BitConverter.ToString(Encoding.ASCII.GetBytes(responseData)).Replace("-", " "));
                if (responseDTO as BaseResponseDTO == null)
                    responseDTO = new BaseResponseDTO();
                (responseDTO as BaseResponseDTO).success = false;
                (responseDTO as BaseResponseDTO).code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
                (responseDTO as BaseResponseDTO).error = $"{POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)}";
                (responseDTO as BaseResponseDTO).error += " => The JSON string is invalid";
                return false;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error data > " + responseData);
                // If the failure came after the service branch replaced responseDTO with a list or
                // dictionary, a fresh BaseResponseDTO takes its place, so false always comes with
                // a BaseResponseDTO. The exception message is appended to msg, separated by a
                // semicolon from any earlier text.
                if (responseDTO as BaseResponseDTO == null)
                    responseDTO = new BaseResponseDTO();
                (responseDTO as BaseResponseDTO).success = false;
                (responseDTO as BaseResponseDTO).msg += ((responseDTO as BaseResponseDTO).msg.IsNullOrEmpty() ? "" : "; ") + ex.Message;
                (responseDTO as BaseResponseDTO).code = POSCode.Code(POSCode.Status.Exception);
                (responseDTO as BaseResponseDTO).error = $"{POSCode.Description(POSCode.Status.Exception)}";
                (responseDTO as BaseResponseDTO).error += " => " + ex.Message;
                return false;
            }
            // Reached only when parsing and field conversion completed; the DTO's own success flag
            // still tells whether the terminal reported success.
            return true;
        }

        /// <summary>
        /// Sends an Identify service message through ConnectManager and logs the vendor and model
        /// when the terminal reports a result of true. Every path, exceptions included, returns the
        /// same fixed DeviceModel value, so the reply never changes what is returned.
        /// </summary>
        private DeviceModel Identify()
        {
            Log.Information("Start run command \"Identify\"");
            try
            {
                using (ConnectManager cm = new ConnectManager(this.deviceDTO, false))
                {
                    RootObject? response = cm.GetResponse(cm.ExecuteCommand(Encoding.ASCII.GetBytes("{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {\"msgType\": \"Identify\"}}\0")));
                    if (response == null)
                    {
                    }
                    else
                    {
                        if (response.error)
                        {
                        }
                        #region "deviceModel"
                        string identifyResult;
                        // bool.TryParse accepts true or false in any letter case. Any other result
                        // text, or a missing result, skips the vendor and model lookup.
                        if (response.@params.TryGetValue("result", out identifyResult))
                        {
                            bool identified;
                            if (bool.TryParse(identifyResult, out identified))
                            {
                                if (identified)
                                {
                                    string vendor, model;
                                    if (response.@params.TryGetValue("vendor", out vendor) && response.@params.TryGetValue("model", out model))
                                    {
                                        Log.Information($"vendor = '{vendor}', model='{model}'");
                                    }
                                }
                            }
                        }
                        #endregion
                    }
                }
            }
            catch (ServiceCommandsExceptions sce)
            {
            }
            catch (Exception ex)
            {
            }
            return DeviceModel.PAX_S800;
        }
        
        /// <summary>
        /// Sends a Purchase for value.amount in minor units and returns a BaseResponseDTO on every
        /// path. Transport failures are taken from errorResponse, and non-DTO service replies are
        /// mapped to failure codes. When nothing else applies, a ValueIsNullOrEmpty failure is
        /// returned.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");
            object? responseDTO = null;
            // The amount is divided by 100 and formatted with two decimals in the invariant
            // culture, so 1234 becomes "12.34" and 5 becomes "0.05" whatever the machine's locale.
            // Discount is sent empty, facepay as the string false, and the merchant id is escaped
            // by JsonText.
            string command = $"{{\"method\":\"Purchase\",\"step\":0,\"params\": {{\"amount\": \"{string.Format(CultureInfo.InvariantCulture, "{0:F2}", (value.amount / 100.0))}\",\"discount\": \"\",\"merchantId\": \"{JsonText(value.merchant_id)}\",\"facepay\": \"false\"}}}}" + '\0';
            if (RunCommand(command))
            {
                // When Response returns false, its failure BaseResponseDTO stays in responseDTO
                // and is returned unchanged.
                if (Response(ResponseData, out responseDTO))
                {
                    // Response returned true but not a BaseResponseDTO. A dictionary comes from an
                    // unhandled service message and a list from a merchant-list reply; both are
                    // turned into a failed BaseResponseDTO.
                    if (responseDTO as BaseResponseDTO == null)
                    {
                        int code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
                        string msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty);
                        string error = string.Empty;
                        if(responseDTO as Dictionary<string, object> != null)
                        {
                            if(responseDTO is Dictionary<string, object> dic)
                            {
                                if (dic.ContainsKey("msgType"))
                                {
                                    // Only DeviceBusy and MethodNotImplemented get their own
                                    // status. Any other msgType keeps ValueIsNullOrEmpty and
                                    // copies that description into error.
                                    switch (dic["msgType"].ToString())
                                    {
                                        case "DeviceBusy":
                                            code = POSCode.Code(POSCode.Status.DeviceBusy);
                                            msg = POSCode.Description(POSCode.Status.DeviceBusy);
                                            error = POSCode.Description(POSCode.Status.DeviceBusy);
                                            break;
                                        case "MethodNotImplemented":
                                            code = POSCode.Code(POSCode.Status.MethodIsNotSupported);
                                            msg = POSCode.Description(POSCode.Status.MethodIsNotSupported);
                                            error = POSCode.Description(POSCode.Status.MethodIsNotSupported);
                                            Log.Fatal("MethodNotImplemented => " + command);
                                            break;
                                        default:
                                            error = msg;
                                            break;
                                    }
                                }
                            }
                            
                            
                            responseDTO = new BaseResponseDTO()
                            {
                                success = false,
                                code = code,
                                msg = msg,
                                error = error
                            };
                        }
                        else
                        {
                            responseDTO = new BaseResponseDTO()
                            {
                                success = false,
                                code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                                msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                            };
                        }
                        

                    }
                }
            }
            else
            {
                // Here success on errorResponse means an error was recorded. When RunCommand
                // failed without one, as after an unsuccessful ping reply, responseDTO stays null
                // and the fallback below applies.
                if (this.errorResponse.success)
                {
                    responseDTO = new BaseResponseDTO()
                    {
                        success = false,
                        code = this.errorResponse.code,
                        error = this.errorResponse.error,
                    };
                }
            }
            // This fallback puts the description in error, whereas the other commands put it in
            // msg.
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                };
            }
            Log.Information("Return: " + Newtonsoft.Json.JsonConvert.SerializeObject(responseDTO));
            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Chooses the terminal method from the void details, then handles the reply exactly as
        /// Purchase does. Without an RRN, the invoice number identifies the transaction: a positive
        /// amount sends WithdrawalPartly with that amount, and zero sends Withdrawal. With an RRN,
        /// a Refund with amount, discount, merchant id and RRN is sent.
        /// </summary>
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Refund\"");
            object? responseDTO = null;
            // A 12-character invoice number with no RRN is taken as the RRN and written back into
            // the caller's DTO. Example: invoicenum "123456789012" with an empty rrn produces a
            // Refund carrying that value as rrn, while an 8-character invoice number stays on the
            // Withdrawal path.
            if (value.invoicenum.Length == 12 && string.IsNullOrWhiteSpace(value.rrn))
                value.rrn = value.invoicenum;
            string command = string.IsNullOrWhiteSpace(value.rrn) ?
                (value.amount > 0 ? 
                $"{{\"method\":\"WithdrawalPartly\",\"step\":0,\"params\": {{\"amount\": \"{string.Format(CultureInfo.InvariantCulture, "{0:F2}", (value.amount / 100.0))}\",\"invoiceNumber\": \"{JsonText(value.invoicenum)}\"}}}}" + '\0' :
                $"{{\"method\":\"Withdrawal\",\"step\":0,\"params\": {{\"invoiceNumber\": \"{JsonText(value.invoicenum)}\"}}}}" + '\0'):
                $"{{\"method\":\"Refund\",\"step\":0,\"params\": {{\"amount\": \"{string.Format(CultureInfo.InvariantCulture, "{0:F2}", (value.amount / 100.0))}\",\"discount\": \"{string.Format(CultureInfo.InvariantCulture, "{0:F2}", (value.discount / 100.0))}\",\"merchantId\": \"{JsonText(value.merchant_id)}\",\"rrn\": \"{JsonText(value.rrn)}\"}}}}" + '\0';
            if (RunCommand(command))
            {
                if (Response(ResponseData, out responseDTO))
                {
                    if (responseDTO as BaseResponseDTO == null)
                    {
                        int code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
                        string msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty);
                        string error = string.Empty;
                        if (responseDTO as Dictionary<string, object> != null)
                        {
                            if (responseDTO is Dictionary<string, object> dic)
                            {
                                if (dic.ContainsKey("msgType"))
                                {
                                    switch (dic["msgType"].ToString())
                                    {
                                        case "DeviceBusy":
                                            code = POSCode.Code(POSCode.Status.DeviceBusy);
                                            msg = POSCode.Description(POSCode.Status.DeviceBusy);
                                            error = POSCode.Description(POSCode.Status.DeviceBusy);
                                            break;
                                        case "MethodNotImplemented":
                                            code = POSCode.Code(POSCode.Status.MethodIsNotSupported);
                                            msg = POSCode.Description(POSCode.Status.MethodIsNotSupported);
                                            error = POSCode.Description(POSCode.Status.MethodIsNotSupported);
                                            Log.Fatal("MethodNotImplemented => " + command);
                                            break;
                                        default:
                                            error = msg;
                                            break;
                                    }
                                }
                            }
                            

                            responseDTO = new BaseResponseDTO()
                            {
                                success = false,
                                code = code,
                                msg = msg,
                                error = error
                            };
                        }
                        else
                        {
                            responseDTO = new BaseResponseDTO()
                            {
                                success = false,
                                code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                                msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                            };
                        }
                    }
                }
            }
            else
            {
                if (this.errorResponse.success)
                {
                    responseDTO = new BaseResponseDTO()
                    {
                        success = false,
                        code = this.errorResponse.code,
                        error = this.errorResponse.error,
                    };
                }
            }
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                };
            }
            Log.Information("Return: " + Newtonsoft.Json.JsonConvert.SerializeObject(responseDTO));
            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Same command choice as Refund, but without the 12-character substitution and without the
        /// partial branch: no RRN sends Withdrawal by invoice number, and an RRN sends Refund. The
        /// object from Response is returned as is. A transport failure is not copied from
        /// errorResponse, so it reaches the caller only as the ValueIsNullOrEmpty fallback.
        /// </summary>
        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");
            object? responseDTO = null;
            string command = string.IsNullOrWhiteSpace(value.rrn) ?
                $"{{\"method\":\"Withdrawal\",\"step\":0,\"params\": {{\"invoiceNumber\": \"{JsonText(value.invoicenum)}\"}}}}" + '\0' :
                $"{{\"method\":\"Refund\",\"step\":0,\"params\": {{\"amount\": \"{string.Format(CultureInfo.InvariantCulture, "{0:F2}", (value.amount / 100.0))}\",\"discount\": \"{string.Format(CultureInfo.InvariantCulture, "{0:F2}", (value.discount / 100.0))}\",\"merchantId\": \"{JsonText(value.merchant_id)}\",\"rrn\": \"{JsonText(value.rrn)}\"}}}}" + '\0';
            if (RunCommand(command))
            {
                if (Response(ResponseData, out responseDTO))
                {
                    
                }
            }
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                };
            }

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Sends PingDevice over an already open port, reads until a trailing NUL or an empty read,
        /// then parses the reply with Response. Returns true only when the reply parsed into a
        /// BaseResponseDTO whose success flag is set. Any exception is recorded in errorResponse
        /// and gives false. The ping reply is left in ResponseData, which SendCommandToCOM replaces
        /// only once the command's own reply is complete.
        /// </summary>
        private bool Ping(SerialPort client)
        {
            bool result = false;
            try
            {
                client.DiscardInBuffer();
                client.DiscardOutBuffer();
                try
                {
                    // The ping message has a NUL both before and after the JSON object.
                    byte[] data = Encoding.ASCII.GetBytes("\0{\"method\":\"PingDevice\",\"step\":0}\0");
                    Log.Information("Start PingDevice");
                    client.Write(data, 0, data.Length);
                    data = new byte[102400];
                    MemoryStream ms = new MemoryStream();
                    bool continueReading = true;

                    // Waits once after writing, before the first read. The 60-second read timeout
                    // set by SendCommandToCOM still bounds each read.
                    Thread.Sleep(waitTimeNextCommand);
                    Log.Information("Start read data from COM port");
                    while (continueReading)
                    {
                        int readed = client.Read(data, 0, data.Length);
                        Log.Information("Read " + readed.ToString() + " bytes");
                        if (readed > 0)
                        {
                            ms.Write(data, 0, readed);
                            if (ms.GetBuffer()[ms.Length - 1] == 0x00)
                            {
                                // A reply ended by an empty read is never copied here, so Response
                                // then parses the empty text that SendCommandToCOM set, and the
                                // ping fails.
                                ResponseData = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length - 1);
                                continueReading = false;
                            }
                            // Logs the accumulated text, minus its last byte, after every chunk.
                            Log.Information("Read data " + Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length - 1));
                        }
                        else
                        {
                            continueReading = false;
                        }
                    }
                    object? obj;
                    if (Response(ResponseData, out obj))
                    {
                        // An unsuccessful reply, or one that becomes a list or dictionary, leaves
                        // result false without recording an error in errorResponse.
                        if (obj is BaseResponseDTO)
                            result = (obj as BaseResponseDTO).success;
                    }
                }
                catch (ArgumentException ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.ArgumentError);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.ArgumentError)}";
                    errorResponse.error += " => " + ex.Message;
                }
                catch (System.IO.IOException ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.InputOutputError);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.InputOutputError)}";
                    errorResponse.error += " => " + ex.Message;
                }
                catch (System.InvalidOperationException ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.CommandExecutionError)}";
                    errorResponse.error += " => " + ex.Message;
                }
                catch (TimeoutException ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.TimedOut);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.TimedOut)}";
                }
                catch (Exception ex)
                {
                    Log.Fatal(ex, "Unhandled error");
                    result = false;
                    errorResponse.success = true;
                    errorResponse.code = POSCode.Code(POSCode.Status.Exception);
                    errorResponse.error = $"{POSCode.Description(POSCode.Status.Exception)}";
                    errorResponse.error += " => " + ex.Message;
                }
            }
            catch (System.UnauthorizedAccessException ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.UnauthorizedAccess);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.UnauthorizedAccess)}";
                errorResponse.error += " => " + ex.Message;
            }
            catch (System.IO.IOException ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.InputOutputError);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.InputOutputError)}";
                errorResponse.error += " => " + ex.Message;
            }
            catch (TimeoutException ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.TimedOut);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.TimedOut)}";
            }
            catch (ArgumentException ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.ArgumentError);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.ArgumentError)}";
                errorResponse.error += " => " + ex.Message;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
                result = false;
                errorResponse.success = true;
                errorResponse.code = POSCode.Code(POSCode.Status.Exception);
                errorResponse.error = $"{POSCode.Description(POSCode.Status.Exception)}";
                errorResponse.error += " => " + ex.Message;
            }
            return result;
        }


        /// <summary>
        /// Checks the terminal with a PingDevice message through ConnectManager rather than
        /// RunCommand, so ResponseData and errorResponse are untouched. A missing reply, or one
        /// flagged as error, gives a failed Result. ServiceCommandsExceptions keep their own error
        /// code and message, any other exception gets the Exception status, and otherwise Ok is
        /// returned.
        /// </summary>
        public override Result Ping()
        {
            Log.Information("Start run command \"Ping\"");
            try
            {
                using (ConnectManager cm = new ConnectManager(this.deviceDTO, false))
                {
                    RootObject? response = cm.GetResponse(cm.ExecuteCommand(Encoding.ASCII.GetBytes("\0{\"method\":\"PingDevice\",\"step\":0}\0")));
                    if (response == null)
                    {
                        return Result.Fail<ErrorResponse>(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                            error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty) ?? ""
                        });
                    }
                    else
                    {
                        // A reply flagged as error passes its errorDescription on with the generic
                        // Error status.
                        if (response.error)
                        {
                            return Result.Fail<ErrorResponse>(new ErrorResponse()
                            {
                                success = false,
                                code = POSCode.Code(POSCode.Status.Error),
                                error = response.errorDescription
                            });
                        }
                    }
                }
            }
            catch (ServiceCommandsExceptions sce)
            {
                return Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = sce.ErrorCode,
                    error = sce.Message
                });
            }
            catch (Exception ex)
            {
                return Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.Exception),
                    error = POSCode.Description(POSCode.Status.Exception) + " > " + ex.Message
                });
            }
            return Result.Ok();
        }

        /// <summary>
        /// Sends GetTerminalInfo and wraps the outcome in a Result. A parsed BaseResponseDTO is
        /// returned as Ok even when its own success flag is false. A dictionary reply becomes a
        /// failure with DeviceBusy or ValueIsNullOrEmpty, and a transport error comes from
        /// errorResponse. When Response itself fails, the code and description it produced are not
        /// carried over, and the ValueIsNullOrEmpty fallback is returned.
        /// </summary>
        public override Result GetTerminalInfo()
        {
            Log.Information("Start run command \"GetTerminalInfo\"");
            Result result = null;
            if (RunCommand("{\"method\":\"GetTerminalInfo\",\"step\":0}" + '\0'))
            {
                object? obj;
                if (Response(ResponseData, out obj))
                {
                    if (obj as BaseResponseDTO == null)
                    {
                        int code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
                        string error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty);
                        if (obj as Dictionary<string, object> != null)
                        {
                            if (obj is Dictionary<string, object> dic)
                            {
                                if (dic.ContainsKey("msgType"))
                                {
                                    switch (dic["msgType"].ToString())
                                    {
                                        case "DeviceBusy":
                                            code = POSCode.Code(POSCode.Status.DeviceBusy);
                                            error = POSCode.Description(POSCode.Status.DeviceBusy);
                                            break;
                                    }
                                }
                            }
                            

                            result = Result.Fail<ErrorResponse>(new ErrorResponse()
                            {
                                success = false,
                                code = code,
                                error = error
                            });
                        }
                        else
                        {
                            result = Result.Fail<ErrorResponse>(new ErrorResponse()
                            {
                                success = false,
                                code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                                error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                            });
                        }
                    }
                    else
                    {
                        result = Result.Ok((BaseResponseDTO)obj);
                    }
                }
            }
            else
            {
                if (this.errorResponse.success)
                {
                    result = Result.Fail<ErrorResponse>(new ErrorResponse()
                    {
                        success = false,
                        code = this.errorResponse.code,
                        error = this.errorResponse.error,
                    });
                }
            }
            if(result == null)
            {
                result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                });
            }
            return result;
        }

        /// <summary>
        /// Fetches the merchant list over its own TCP connection to the configured address,
        /// whatever the device's mode, and returns it keyed by integer merchant id. While waiting,
        /// it sends the text Wait to every WebSocket connection registered for this device; those
        /// sends are started without being awaited. Any exception, including a merchant id that is
        /// not an integer or an id that repeats, is logged and an empty dictionary is returned.
        /// </summary>
        public override Dictionary<int, string> GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");
            Dictionary<int, string> bankAcquirers = new Dictionary<int, string>();
            try
            {
                byte[] data = Encoding.ASCII.GetBytes("{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {\"msgType\": \"getMerchantList\"}}\0");
                using TcpClient client = new TcpClient(config.ip, (int)config.portIP);
                using NetworkStream nstream = client.GetStream();
                nstream.Write(data, 0, data.Length);

                // The notification is skipped when no entry for this device id exists in
                // Program.devices.
                if (Program.devices.ContainsKey(id))
                {
                    ArraySegment<byte> buffer = new(Encoding.UTF8.GetBytes("Wait"));
                    foreach (System.Net.WebSockets.WebSocket socket in Program.devices[id].GetConnections())
                        socket.SendAsync(buffer, System.Net.WebSockets.WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
                }

                // Reads in 10 KiB chunks until a chunk ends with NUL or the peer closes. Only the
                // last byte of each chunk is tested, and the terminator stays in the text passed
                // to Response.
                data = new byte[10240];
                string responseData = String.Empty;
                MemoryStream response = new MemoryStream();
                Int32 bytes;
                do
                {
                    bytes = nstream.Read(data, 0, data.Length);
                    response.Write(data, 0, bytes);
                } while (bytes > 0 && data[bytes - 1] != 0);
                object? obj;
                // A reply that parses to anything other than a merchant list leaves the empty
                // dictionary in place. Example: merchants "1" and "5" give keys 1 and 5, with 5
                // carrying its reserved name.
                if (Response(Encoding.UTF8.GetString(response.ToArray()), out obj))
                    bankAcquirers = (obj as List<Merchant>)?.ToDictionary(m => int.Parse(m.id), m => m.name) ?? bankAcquirers;
                nstream.Close();
                client.Close();
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
            }
            return bankAcquirers;
        }

        /// <summary>
        /// Fixed names for five reserved merchant ids: 5, 6, 3, 4 and 7. Response uses them to
        /// replace whatever name the terminal reports for these ids.
        /// </summary>
        private List<Merchant> GetReservedMerchants()
        {
            List<Merchant> reservedMerchants = new List<Merchant>
            { 
                new Merchant() { name = "Сервіс повернення", id = "5" },
                new Merchant() { name = "Сервіс оплата частинами (ОЧ)", id = "6" },
                new Merchant() { name = "Сервіс оплата частинами в періоді", id = "3" },
                new Merchant() { name = "Сервіс миттєва розстрочка Pay by installment", id = "4" },
                new Merchant() { name = "Сервіс миттєва розстрочка акція", id = "7" }
            };

            return reservedMerchants;
        }

        /// <summary>
        /// Thirteen service entries grouped under the same five merchant ids. Service ids repeat
        /// across merchants, for example 046 under merchants 6, 4 and 7, so only the pair of
        /// service id and merchant id, or the service name, picks out a single entry.
        /// </summary>
        private List<ReservedMerchantData> GetReservedMerchantsData()
        {
            List<ReservedMerchantData> reservedMerchants = new List<ReservedMerchantData>
            {
                new ReservedMerchantData() { serviceId = "054", serviceName = "ServiceRefund", Description = "Сервіс повернення", merchantId = "5" },
                new ReservedMerchantData() { serviceId = "046", serviceName = "ServicePbP", Description = "Сервіс оплата частинами (ОЧ)", merchantId = "6" },
                new ReservedMerchantData() { serviceId = "062", serviceName = "ServiceRefPbP", Description = "Сервіс оплата частинами повернення", merchantId = "6" },
                new ReservedMerchantData() { serviceId = "047", serviceName = "ServicePartlyRefPbP", Description = "Сервіс оплата частинами часткове повернення", merchantId = "6" },
                new ReservedMerchantData() { serviceId = "044", serviceName = "ServicePbPperiod", Description = "Сервіс оплата частинами в періоді", merchantId = "3" },
                new ReservedMerchantData() { serviceId = "045", serviceName = "ServiceRefPbPperiod", Description = "Сервіс оплата частинами в періоді повернення", merchantId = "3" },
                new ReservedMerchantData() { serviceId = "061", serviceName = "ServicePartlyRefPbPperiod", Description = "Сервіс оплата частинами в періоді часткове повернення", merchantId = "3" },
                new ReservedMerchantData() { serviceId = "046", serviceName = "ServiceInstantPbl", Description = "Сервіс миттєва розстрочка Pay by installment", merchantId = "4" },
                new ReservedMerchantData() { serviceId = "062", serviceName = "ServiceRefPbl", Description = "Сервіс миттєва розстрочка Pay by installment повернення", merchantId = "4" },
                new ReservedMerchantData() { serviceId = "047", serviceName = "ServicePartlyRefPbl", Description = "Сервіс миттєва розстрочка Pay by installment часткове повернення", merchantId = "4" },
                new ReservedMerchantData() { serviceId = "046", serviceName = "ServicePblAct", Description = "Сервіс миттєва розстрочка акція", merchantId = "7" },
                new ReservedMerchantData() { serviceId = "062", serviceName = "ServiceRefPblAct", Description = "Сервіс миттєва розстрочка акція повернення", merchantId = "7" },
                new ReservedMerchantData() { serviceId = "047", serviceName = "ServicePartlyRefPblAct", Description = "Сервіс миттєва розстрочка акція часткове повернення", merchantId = "7" }
            };

            return reservedMerchants;
        }

        /// <summary>
        /// Requests the merchant mask list and returns it as an array. The reply must parse into a
        /// List&lt;Merchant&gt;. Any other shape, such as a plain BaseResponseDTO, makes the cast
        /// throw; the catch logs it and an empty array is returned, as it is when RunCommand or
        /// Response fails.
        /// </summary>
        public override Merchants GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");
            List<Merchant> merchants = new List<Merchant>();
            try
            {
                if (RunCommand($"{{\"method\":\"ServiceMessage\",\"step\":0,\"params\": {{\"msgType\": \"getMaskList\"}}}}\0"))
                {
                    object? responseDTO;
                    if (Response(ResponseData, out responseDTO))
                    {
                        merchants = (List<Merchant>)responseDTO;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
            }
            return new Merchants() { merchants = merchants.ToArray() };
        }

        /// <summary>
        /// Sends an Audit for one merchant, or for merchant "0" when the id is blank, and returns
        /// the object from Response as is, failures included. A transport failure leaves
        /// responseDTO null and yields the ValueIsNullOrEmpty fallback.
        /// </summary>
        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Log.Information("Start run command \"GetBatchTotals(" + merchant_id + ")\"");
            object? responseDTO = null;
            // The merchant id is escaped by JsonText, and a null, empty or whitespace id becomes
            // "0".
            if (RunCommand($"{{\"method\":\"Audit\",\"step\":0,\"params\": {{\"merchantId\": \"{(string.IsNullOrWhiteSpace(merchant_id) ? "0" : JsonText(merchant_id))}\"}}}}\0"))
            {
                if (Response(ResponseData, out responseDTO))
                {
                }
            }
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                };
            }

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Runs the same Audit command as GetBatchTotals; only the log line differs.
        /// </summary>
        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchTotals(" + merchant_id + ")\"");
            return this.GetBatchTotals(merchant_id);
        }

        /// <summary>
        /// Same pattern as GetBatchTotals, with the PrintBatchJournal method and the same "0"
        /// default merchant id.
        /// </summary>
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchJournal(" + merchant_id + ")\"");
            object? responseDTO = null;
            if (RunCommand($"{{\"method\":\"PrintBatchJournal\",\"step\":0,\"params\": {{\"merchantId\": \"{(string.IsNullOrWhiteSpace(merchant_id) ? "0" : JsonText(merchant_id))}\"}}}}\0"))
            {
                if (Response(ResponseData, out responseDTO))
                {
                }
            }

            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                };
            }

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Settlement is sent as the Verify method, with merchant "0" when no id is given; error
        /// handling matches GetBatchTotals.
        /// </summary>
        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information("Start run command \"Settlement(" + merchant_id + ")\"");
            object? responseDTO = null;
            if (RunCommand($"{{\"method\":\"Verify\",\"step\":0,\"params\": {{\"merchantId\": \"{(string.IsNullOrWhiteSpace(merchant_id) ? "0" : JsonText(merchant_id))}\"}}}}\0"))
            {
                if (Response(ResponseData, out responseDTO))
                {
                }
            }
            if (responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                };
            }

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Requests the copy of the last settlement through the VerifyCopy method; otherwise
        /// identical to Settlement.
        /// </summary>
        public override BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintLastSettleCopy(" + merchant_id + ")\"");
            object? responseDTO = null;
            if (RunCommand($"{{\"method\":\"VerifyCopy\",\"step\":0,\"params\": {{\"merchantId\": \"{(string.IsNullOrWhiteSpace(merchant_id) ? "0" : JsonText(merchant_id))}\"}}}}\0"))
            {
                if (Response(ResponseData, out responseDTO))
                {}
            }
            if(responseDTO == null)
            {
                responseDTO = new BaseResponseDTO()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty)
                };
            }

            return (BaseResponseDTO)responseDTO;
        }
        /// <summary>
        /// Parses reply text supplied by the caller with the same Response logic. On success the
        /// object is wrapped in Ok, which receives null if a service message did not become a
        /// BaseResponseDTO. On failure, the code, error and result of the failure DTO are copied
        /// into an ErrorResponse. Those casts hold because Response always pairs false with a
        /// BaseResponseDTO.
        /// </summary>
        public Result VerificationResponse(string responseData)
        {
            Result result;
            try
            {
                object? responseDTO;
                if (Response(responseData, out responseDTO))
                {
                    result = Result.Ok(responseDTO as BaseResponseDTO);
                }
                else
                {
                    ErrorResponse er = new ErrorResponse();
                    er.success = false;
                    er.code = (responseDTO as BaseResponseDTO).code;
                    er.error = (responseDTO as BaseResponseDTO).error;
                    er.result = (responseDTO as BaseResponseDTO).result;
                    result = Result.Fail(er);
                }
            }
            catch(Exception ex)
            {
                // An exception escaping the conversion produces a failure that carries only the
                // message.
                result = Result.Fail<ErrorResponse>(new ErrorResponse()
                {
                    error = ex.Message
                });
            }
            return result;
        }

        /// <summary>
        /// Sets the break flag only while connected and in every case returns a failed Result
        /// saying the command is not supported.
        /// </summary>
        public override Result BreakCurrentCommand()
        {
            Log.Information("Start run command \"BreakCurrentCommand\"");
            if (this.connected)
            {
                this.breakCurrentCommand = true;
            }
            return Result.Fail("This is command not support");
        }
    }
}
