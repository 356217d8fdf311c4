/*
 * Drives a payment terminal over TCP. Each operation sends a NUL-terminated JSON command made of
 * "method", "step" and "params", then maps the terminal's JSON reply into response objects. Most
 * public operations build a command string and pass it to RunCommand, which opens a fresh
 * TcpClient, writes the bytes and stores the decoded reply in the instance field ResponseData;
 * Response then turns that text into a BaseResponseDTO or, for list message types, an int-keyed
 * dictionary. GetAcquirers and GetMerchants open their own socket and first send "Wait" to the
 * device's connected web sockets. Because ResponseData is overwritten on every RunCommand, each
 * RunCommand and the Response call after it must run as a pair on the same instance.
 */
using Newtonsoft.Json;
using POSSrv.Interface;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using WebSocketSharp;

namespace POSSrv
{
    /// <summary>
    /// Connection settings. serialPort holds either a uint or a string, and its getter returns
    /// whichever kind was assigned last.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Selects the backing field that serialPort returns. It is set only by the serialPort
        /// setter.
        /// </summary>
        private bool isPortStringValue = false;
        public object serialPort
        {
            get
            {
                if (isPortStringValue)
                    return strSerialPort;
                else
                    return uintSerialPort;
            }
            set
            {
                // Callers must assign a uint or a string. A boxed int such as 3, as opposed to 3u,
                // is not a uint, so it reaches the string cast below, which throws
                // InvalidCastException.
                if (value is uint port)
                {
                    isPortStringValue = false;
                    uintSerialPort = port;
                }
                else
                {
                    isPortStringValue = true;
                    strSerialPort = (string)value;
                }
            }
        }
        public string mode = "commopenauto";
        /// <summary>
        /// Default port only. Both constructors replace it: the parameterless one with 2000, the
        /// other with the device's configured port.
        /// </summary>
        public uint portIP = 3000;
        private uint uintSerialPort = 1;
        private string strSerialPort = string.Empty;
        public string ip = "127.0.0.1";
        public uint baudrate = 115200;
    }

    public class PAX_A930 : IPOSInterface
    {
        /// <summary>
        /// Key into Program.devices, used to find the web-socket connections that get the "Wait"
        /// notice.
        /// </summary>
        public string id { get; set; } = string.Empty;

        private RestClient client;

        private Config config = new Config();

        /// <summary>
        /// Assigned only by WebSocketConnect, which reuses it while its state is Open.
        /// </summary>
        private WebSocket webSocket;

        public bool connected { get; set; } = false;

        /// <summary>
        /// Decoded reply of the last RunCommand. It is emptied at the start of each call, so after
        /// a failed call it holds an empty string rather than the previous reply.
        /// </summary>
        private string ResponseData = string.Empty;

        public PAX_A930()
        {
            config.ip = "127.0.0.1";
            config.portIP = 2000;
        }

        /// <summary>
        /// Only TCPConnectProperties are accepted. Any other property type makes construction
        /// throw, so no instance exists without a host and port.
        /// </summary>
        public PAX_A930(DeviceDTO deviceConfig)
        {
            id = deviceConfig.id;

            if (deviceConfig.properties is TCPConnectProperties)
            {
                config.ip = ((TCPConnectProperties)deviceConfig.properties).host;
                config.portIP = ((TCPConnectProperties)deviceConfig.properties).port;
            }
            else
            {
                throw new Exception("Unsupport mode connection");
            }
        }

        /// <summary>
        /// Sets the RestClient that SendCommand posts through. If SendCommand runs before this, the
        /// null client makes Post throw, and the catch there logs it.
        /// </summary>
        private void CreateClient(string url)
        {
            client = new RestClient(url);
        }

        /// <summary>
        /// Posts cmd as the JSON body of a request. An OK, a zero status or a BadRequest each
        /// return with nothing reported to the caller, and exceptions are only logged.
        /// </summary>
        private void SendCommand([MarshalAs(UnmanagedType.LPWStr)] string cmd)
        {
            try
            {
                var request = new RestRequest();
                request.AddJsonBody(cmd);

                var response = client.Post(request);

                if (response.StatusCode == HttpStatusCode.OK)
                {

                    return;

                }
                else if (response.StatusCode == 0)
                {

                    return;

                }
                else if (response.StatusCode == HttpStatusCode.BadRequest)
                {

                    return;

                }
            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); }
        }

        /// <summary>
        /// Opens one TCP connection per command, writes it, reads the reply up to its NUL, then
        /// closes. It returns false if connecting, writing or reading throws; in that case
        /// ResponseData stays empty.
        /// </summary>
        private bool RunCommand([MarshalAs(UnmanagedType.LPWStr)] string cmd)
        {
            bool result = true;

            ResponseData = string.Empty;

            try
            {
                // This local client shadows the RestClient field of the same name, so this method
                // never touches the REST client.
                var client = new TcpClient(config.ip.ToString(), (int)config.portIP);
                var stream = client.GetStream();

                try
                {
                    // Encoding.ASCII turns each non-ASCII character into '?', so such text in a
                    // merchant id reaches the terminal altered. Callers already end their strings
                    // with "\0", so the wire carries two trailing NULs.
                    var data = Encoding.ASCII.GetBytes(@cmd + "\0");

                    stream.Write(data, 0, data.Length);

                    ResponseData = ReadResponse(stream);

                }
                catch (Exception ex_out)
                {
                    Log.Fatal(ex_out, "Unhandled error");
                    result = false;
                }

                stream.Close();
                client.Close();
            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); result = false; }

            return result;
        }

        // Reads the terminal's reply up to its closing NUL, whatever the number of segments it comes in.
        private static string ReadResponse(System.IO.Stream stream)
        {
            var response = new System.IO.MemoryStream();
            var data = new byte[1024 * 10];
            Int32 bytes;
            do
            {
                // The loop stops either when Read returns 0 (the peer closed the connection) or
                // when a chunk ends in a NUL byte. For example, a reply that arrives as 300 bytes
                // and then 120 bytes ending in NUL takes two passes and yields 420 bytes.
                bytes = stream.Read(data, 0, data.Length);
                response.Write(data, 0, bytes);
            } while (bytes > 0 && data[bytes - 1] != 0);
            // The reply is decoded as UTF-8, while commands are sent as ASCII. The closing NUL
            // stays in the returned string as a '\0' character.
            return Encoding.UTF8.GetString(response.ToArray());
        }

        /// <summary>
        /// JsonConvert.ToString produces a quoted, escaped JSON string literal. Cutting off the
        /// first and last characters leaves the escaped content, ready to splice between the
        /// hand-written quotes of a command. For example, a"b becomes "a\"b" and then a\"b; the
        /// number 42 becomes 42.
        /// </summary>
        private static string EscapeJson(object value)
        {
            string quoted = JsonConvert.ToString(Convert.ToString(value) ?? string.Empty);
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Static, so OnMessage handling is serialized across every instance, not just within one.
        /// </summary>
        private static object lockSocket = new object();

        private bool WebSocketConnect()
        {
            bool result = false;

            try
            {
                if (webSocket != null && webSocket.ReadyState == WebSocketState.Open) return true;

                webSocket = new WebSocket(@$"ws://{config.ip}:{config.portIP}/echo");
                webSocket.OnOpen += WebSocket_OnOpen;
                webSocket.OnClose += WebSocket_OnClose;
                webSocket.OnMessage += WebSocket_OnMessage;
                webSocket.OnError += WebSocket_OnError;

                webSocket.Connect();

                result = webSocket.ReadyState == WebSocketState.Open;

            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); return result; }

            return result;
        }

        private void WebSocket_OnOpen(object sender, EventArgs e)
        {
            try
            {
            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); }
        }

        private void WebSocket_OnClose(object sender, WebSocketSharp.CloseEventArgs e)
        {
            try
            {
                Log.Debug($"{id}: ({e.Code}) {e.Reason}");
            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); }
        }

        /// <summary>
        /// Only text frames are decoded; binary frames become "" and are ignored. The literal busy
        /// marker is skipped. Any other text goes through JsonConvert.DeserializeObject, which
        /// throws on invalid JSON; the outer catch logs that.
        /// </summary>
        private void WebSocket_OnMessage(object sender, MessageEventArgs e)
        {
            lock (lockSocket)
            {

                try
                {
                    var responseData = e.IsText ? Encoding.UTF8.GetString(e.RawData) : "";

                    if (!string.IsNullOrEmpty(responseData))
                    {
                        if (responseData == "<b>BUSY!</b>") return;

                        var jsonObject = JsonConvert.DeserializeObject(responseData);

                        try
                        {

                        }
                        catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); }
                    }
                }
                catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); }
            }
        }

        private void WebSocket_OnError(object sender, WebSocketSharp.ErrorEventArgs e)
        {
            try
            {
            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); }
        }

        /// <summary>
        /// responseDTO is assigned before the try, so after this call it is never null, even when
        /// the method returns false. The caller's null fallback therefore fires only when
        /// RunCommand failed. Empty or "null" input deserializes to null, and the next line then
        /// throws into the outer catch, giving false.
        /// </summary>
        private bool Response(string responseData, out object responseDTO)
        {
            Log.Information("Start run command \"Response()\"");

            Log.Information("Response data > " + responseData);

            responseDTO = new BaseResponseDTO();

            try
            {
                var responseObject = JsonConvert.DeserializeObject<RootObject>(responseData);
                // A reply without params gets an empty dictionary, so every ContainsKey lookup
                // below works on a non-null map.
                responseObject.@params ??= new Dictionary<string, string>();

                // Chooses between the list branch and the transaction-field branch below.
                bool msgTypeFound = responseObject.@params.ContainsKey("msgType");

                var baseResponse = responseDTO as BaseResponseDTO;

                try
                {
                    baseResponse.success = !responseObject.error;

                    // int.Parse reads the code as decimal, so "05" becomes 5. A non-numeric code
                    // such as "A1" throws into the inner catch, which reapplies success and error
                    // only when the reply's error flag is set.
                    if (responseObject.@params.ContainsKey("responseCode")) baseResponse.code = int.Parse(responseObject.@params["responseCode"]);
                    baseResponse.error = responseObject.errorDescription;
                }
                catch (Exception ex)
                {
                    if (responseObject.error)
                    {
                        baseResponse.success = false;
                        baseResponse.error = responseObject.errorDescription;

                        if (!msgTypeFound && responseObject.@params.ContainsKey("responseCode")) baseResponse.code = int.Parse(responseObject.@params["responseCode"]);
                    }
                }

                if (msgTypeFound)
                {
                    // Only these two message types replace responseDTO. Any other msgType leaves
                    // the BaseResponseDTO with success, code and error set and no result object.
                    switch (responseObject.@params["msgType"])
                    {
                        case "getMaskList":
                        case "getMerchantList":

                            responseDTO = new Dictionary<int, string>();

                            foreach (var item in responseObject.@params)
                            {
                                // Every key other than msgType must parse as an int. For example,
                                // {"msgType":"getMerchantList","1":"A","2":"B"} yields
                                // {1:"A",2:"B"}. A non-numeric key throws, and Response returns
                                // false. Duplicate keys cannot occur because the keys come from a
                                // dictionary.
                                if (!item.Key.Equals("msgType")) (responseDTO as Dictionary<int, string>).Add(int.Parse(item.Key), item.Value);
                            }

                            break;
                    }
                }
                else
                {
                    if (baseResponse.result == null) baseResponse.result = new ResponseDTO();

                    var result = baseResponse.result;

                    // uint.Parse accepts only whole digits. A reply amount with a decimal point,
                    // such as "12.50", throws, and Response returns false.
                    if (responseObject.@params.ContainsKey("amount")) result.amount = uint.Parse(responseObject.@params["amount"]);
                    if (responseObject.@params.ContainsKey("cardExpirDate")) result.exp_date = responseObject.@params["cardExpirDate"];
                    if (responseObject.@params.ContainsKey("cardHolderName")) result.card_holder = responseObject.@params["cardHolderName"];
                    if (responseObject.@params.ContainsKey("date")) result.date_time = responseObject.@params["date"];
                    // The time is appended only when a non-blank date was read first: date D plus
                    // time T gives "D T". A time with no date is dropped.
                    if (responseObject.@params.ContainsKey("time")) if (!string.IsNullOrWhiteSpace(result.date_time)) result.date_time = $"{result.date_time} {responseObject.@params["time"]}";
                    if (responseObject.@params.ContainsKey("invoiceNumber")) result.invoice_num = uint.Parse(responseObject.@params["invoiceNumber"]);
                    if (responseObject.@params.ContainsKey("issuerName")) result.issuer_name = responseObject.@params["issuerName"];
                    if (responseObject.@params.ContainsKey("pan")) result.pan = responseObject.@params["pan"];
                    // byte.Parse limits the entry mode and transaction type to 0–255. Larger or
                    // non-numeric values throw into the outer catch.
                    if (responseObject.@params.ContainsKey("posEntryMode")) result.entry_mode = byte.Parse(responseObject.@params["posEntryMode"]);
                    if (responseObject.@params.ContainsKey("receipt")) result.receipt = responseObject.@params["receipt"];
                    if (responseObject.@params.ContainsKey("rrn")) result.rrn = responseObject.@params["rrn"];
                    if (responseObject.@params.ContainsKey("terminalId")) result.terminal_id = responseObject.@params["terminalId"];
                    if (responseObject.@params.ContainsKey("txnType")) result.txn_type = byte.Parse(responseObject.@params["txnType"]);
                }
            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); return false; }

            return true;
        }

        /// <summary>
        /// Sends the debug service message and parses the reply only for the logging inside
        /// Response. It returns true whatever the outcome.
        /// </summary>
        private bool Debug()
        {
            Log.Information("Start run command \"Debug\"");

            object responseDTO = null;

            if (RunCommand(@"{""method"":""ServiceMessage"",""step"":0,""params"": {""msgType"": ""debug""}}" + "\0"))
            {
                if (Response(ResponseData, out responseDTO)) { }
            }

            if (responseDTO == null) responseDTO = new BaseResponseDTO { success = false, code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, @"en") };

            return true;
        }

        /// <summary>
        /// The amount is taken in minor units, divided by 100 and formatted with two decimals. For
        /// example, 1250 becomes "12.50". The invariant culture keeps '.' as the separator on any
        /// machine locale.
        /// </summary>
        public BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");

            object responseDTO = null;

            if (RunCommand(@"{""method"":""Purchase"",""step"":0,""params"": {""amount"": """ + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", value.amount / 100d) + @""",""discount"": """",""merchantId"": """ + EscapeJson(value.merchant_id) + @""",""facepay"": ""false""}}" + "\0"))
            {
                if (Response(ResponseData, out responseDTO)) { }
            }

            // Reached only when RunCommand failed, because Response always assigns responseDTO.
            if (responseDTO == null) responseDTO = new BaseResponseDTO { success = false, code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, @"en") };

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// A blank rrn sends a Withdrawal keyed by invoice number. Otherwise it sends a Refund
        /// carrying the amount, the merchant and the rrn. Both go through the same
        /// RunCommand–Response pair as Purchase.
        /// </summary>
        public BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");

            BaseResponseDTO result = new BaseResponseDTO();
            result.result = new ResponseDTO();

            object responseDTO = null;

            string str = string.IsNullOrWhiteSpace(value.rrn) ? (@"{""method"":""Withdrawal"",""step"":0,""params"": {""invoiceNumber"": """ + EscapeJson(value.invoicenum) + @"""}}" + "\0") : (@"{""method"":""Refund"",""step"":0,""params"": {""amount"": """ + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2}", value.amount / 100d) + @""",""discount"": """",""merchantId"": """ + EscapeJson(value.merchant_id) + @""",""rrn"": """ + EscapeJson(value.rrn) + @"""}}" + "\0");

            if (RunCommand(str))
            {
                if (Response(ResponseData, out responseDTO)) { }
            }

            if (responseDTO == null) responseDTO = new BaseResponseDTO { success = false, code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, @"en") };

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Succeeds when connecting, writing the terminal-info request and one Read all complete
        /// without an exception; the reply's content is not checked. Any exception becomes
        /// Result.Fail carrying its message.
        /// </summary>
        public Result Ping()
        {
            Log.Information("Start run command \"Ping\"");

            BaseResponseDTO result = new BaseResponseDTO();

            try
            {
                // The using declarations dispose the client and stream when the method exits,
                // including when an exception is thrown.
                using var client = new TcpClient(@config.ip.ToString(), (int)@config.portIP);
                var request = Encoding.ASCII.GetBytes(@"{""method"":""GetTerminalInfo"",""step"":0}" + "\0");
                using var stream = client.GetStream();

                stream.Write(request, 0, request.Length);
                request = new byte[256];

                String responseData = String.Empty;
                // A single Read of at most 256 bytes. Unlike ReadResponse, it does not wait for
                // the closing NUL.
                Int32 bytes = stream.Read(request, 0, request.Length);
                responseData = Encoding.ASCII.GetString(request, 0, bytes);

                stream.Close();
                client.Close();
            }
            catch (Exception ex)
            {
                result.success = false;
                result.code = POSCode.Code(POSCode.Status.Exception);
                result.error = POSCode.Description(POSCode.Status.Exception, @"en") + " > " + ex.Message;
                result.result = new ResponseDTO();
                return Result.Fail(ex.Message);
            }

            return Result.Ok();
        }

        /// <summary>
        /// Returns a new BaseResponseDTO with default values and does not contact the terminal.
        /// </summary>
        public BaseResponseDTO GetInfo()
        {
            Log.Information("Start run command \"GetInfo\"");

            BaseResponseDTO result = new BaseResponseDTO();

            try
            {
            }
            catch (Exception ex)
            {
                result.success = false;
                result.code = POSCode.Code(POSCode.Status.Exception);
                result.error = POSCode.Description(POSCode.Status.Exception, @"en") + " > " + ex.Message;
                result.result = new ResponseDTO();
            }


            return result;
        }

        /// <summary>
        /// Sends the getMerchantList service message. It returns an empty dictionary whenever
        /// connecting, reading or parsing fails, or when the reply carries no list.
        /// </summary>
        public Dictionary<int, string> GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");

            var result = new Dictionary<int, string>();

            var request = Encoding.ASCII.GetBytes(@"{""method"":""ServiceMessage"",""step"":0,""params"": {""msgType"": ""getMerchantList""}}" + "\0");

            try
            {
                var client = new TcpClient(@config.ip.ToString(), (int)@config.portIP);
                var stream = client.GetStream();

                stream.Write(request, 0, request.Length);

                // Each of the device's client web sockets is told "Wait" before the blocking read.
                // SendAsync is not awaited, so these sends run alongside the read.
                if (Program.devices.ContainsKey(@id)) foreach (System.Net.WebSockets.WebSocket item in Program.devices[@id].GetConnections()) item.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("Wait")), System.Net.WebSockets.WebSocketMessageType.Text, true, new System.Threading.CancellationToken(false));

                request = new byte[1024 * 10];

                String responseData = String.Empty;
                // The ?? keeps the empty dictionary when the reply parsed but was not one of the
                // two list message types.
                if (Response(ReadResponse(stream), out object responseDTO)) result = (responseDTO as Dictionary<int, string>) ?? result;

                stream.Close();
                client.Close();
            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); }

            return result;
        }

        /// <summary>
        /// Same flow as GetAcquirers, but sends the getMaskList service message.
        /// </summary>
        public Dictionary<int, string> GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");

            var result = new Dictionary<int, string>();

            var request = Encoding.ASCII.GetBytes(@"{""method"":""ServiceMessage"",""step"":0,""params"": {""msgType"": ""getMaskList""}}" + "\0");

            try
            {
                var client = new TcpClient(@config.ip.ToString(), (int)@config.portIP);
                var stream = client.GetStream();

                stream.Write(request, 0, request.Length);

                if (Program.devices.ContainsKey(@id)) foreach (System.Net.WebSockets.WebSocket item in Program.devices[@id].GetConnections()) item.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes("Wait")), System.Net.WebSockets.WebSocketMessageType.Text, true, new System.Threading.CancellationToken(false));

                request = new byte[1024 * 10];

                String responseData = String.Empty;
                if (Response(ReadResponse(stream), out object responseDTO)) result = (responseDTO as Dictionary<int, string>) ?? result;

                stream.Close();
                client.Close();
            }
            catch (Exception ex) { Log.Fatal(ex, "Unhandled error"); }

            return result;
        }

        /// <summary>
        /// Sends the Audit command. A blank merchant id is sent as "0".
        /// </summary>
        public BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            object responseDTO = null;

            if (RunCommand(@"{""method"":""Audit"",""step"":0,""params"": {""merchantId"": """ + (string.IsNullOrWhiteSpace(merchant_id) ? @"0" : EscapeJson(merchant_id)) + @"""}}" + "\0"))
            {
                if (Response(ResponseData, out responseDTO)) { }
            }

            if (responseDTO == null) responseDTO = new BaseResponseDTO { success = false, code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, @"en") };

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Delegates to GetBatchTotals, so it sends the same Audit command.
        /// </summary>
        public BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchTotals\"");

            return this.GetBatchTotals(merchant_id);
        }

        /// <summary>
        /// Sends PrintBatchJournal. As in GetBatchTotals, a blank merchant id becomes "0".
        /// </summary>
        public BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchJournal\"");

            object responseDTO = null;

            if (RunCommand(@"{""method"":""PrintBatchJournal"",""step"":0,""params"": {""merchantId"": """ + (string.IsNullOrWhiteSpace(merchant_id) ? @"0" : EscapeJson(merchant_id)) + @"""}}" + "\0"))
            {
                if (Response(ResponseData, out responseDTO)) { }
            }

            if (responseDTO == null) responseDTO = new BaseResponseDTO { success = false, code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, @"en") };

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Sends the Verify command for the given merchant, or for "0" when the id is blank.
        /// </summary>
        public BaseResponseDTO Settlement(string merchant_id = "")
        {
            object responseDTO = null;

            if (RunCommand(@"{""method"":""Verify"",""step"":0,""params"": {""merchantId"": """ + (string.IsNullOrWhiteSpace(merchant_id) ? @"0" : EscapeJson(merchant_id)) + @"""}}" + "\0"))
            {
                if (Response(ResponseData, out responseDTO)) { }
            }

            if (responseDTO == null) responseDTO = new BaseResponseDTO { success = false, code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, @"en") };

            return (BaseResponseDTO)responseDTO;
        }

        /// <summary>
        /// Sends VerifyCopy, with the same merchant-id defaulting as Settlement.
        /// </summary>
        public BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            object responseDTO = null;

            if (RunCommand(@"{""method"":""VerifyCopy"",""step"":0,""params"": {""merchantId"": """ + (string.IsNullOrWhiteSpace(merchant_id) ? @"0" : EscapeJson(merchant_id)) + @"""}}" + "\0"))
            {
                if (Response(ResponseData, out responseDTO)) { }
            }

            if (responseDTO == null) responseDTO = new BaseResponseDTO { success = false, code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, @"en") };

            return (BaseResponseDTO)responseDTO;
        }

    }

    public class Params
    {
        public Dictionary<string, string> answer { get; set; }
    }

    public class RootObject
    {
        public Dictionary<string, string> @params;
        public string method { get; set; }
        public int step { get; set; }
        public bool error { get; set; }
        public string errorDescription { get; set; }
    }
}
