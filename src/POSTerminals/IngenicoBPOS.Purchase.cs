/*
 * Runs a card purchase on the Ingenico terminal held in POSTerminal and turns the outcome into a
 * BaseResponseDTO. The connection is opened with CommOpenByType(config.mode). Then Purchase is
 * sent and ReturnValues is read, and a success only counts when it carries an RRN. When
 * isConfirmEnabled is set, a Confirm step follows and is checked the same way. Failures are mapped
 * through getStatusCode to POSCode codes, falling back to text built from LastErrorCode,
 * ResponseCode and LastErrorDescription. Exceptions raised while the connection is open become
 * Status.Exception, and CommClose follows the try/catch.
 */
using POSServer;
using POSServer.POSTerminals;
using Serilog;
using static POSServer.Interface.POSCode;
using System;
using POSServer.Interface;
using Newtonsoft.Json;
using System.Xml.Serialization;
using System.IO.Ports;
using System.Net.Mail;
using RestSharp;


namespace POSServer.POSTerminals
{
    public partial class IngenicoBPOS : POSInterfaceBase
    {

        public override BaseResponseDTO Purchase( PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");

            var result = new BaseResponseDTO();
            // A null request is rejected before the terminal is touched, so no connection is
            // opened and nothing needs closing.
            if (value == null)
            {
                result.success = false;
                result.code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
                result.error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en");
                Log.Information("Return: " + JsonConvert.SerializeObject(result));
                return result;
            }
            Log.Information("Runing command \"CommOpenByType\"");
            // If opening fails, control skips the whole purchase block and falls through to the
            // error mapping at the end of the method.
            if (CommOpenByType(config.mode))
            {
                try
                {
                    Log.Information("Runing command \"Purchase\"");
                    // byte.Parse throws for a non-numeric merchant_id or one outside 0–255, such
                    // as "300". The catch below reports this as Status.Exception.
                    POSTerminal.Purchase(value.amount, value.discount, byte.Parse(value.merchant_id));
                    var returned = ReturnValues();
                    if (returned.success)
                    {
                        // A reply marked successful but without an RRN is downgraded to a failure,
                        // so it takes the error branch further down.
                        if (string.IsNullOrEmpty(returned.result?.rrn))
                        {
                            returned.success = false;

                            Log.Fatal("Incorrect status 'success' for returns value. Data > " + JsonConvert.SerializeObject(returned));
                        }
                    }
                    if (returned.success)
                    {
                        // The purchase data is copied into the response before Confirm, so it is
                        // kept even if confirmation fails.
                        result.result = returned.result;

                        if (isConfirmEnabled)
                        {
                            Log.Information("Runing command \"Confirm\"");
                            POSTerminal.Confirm();
                            // returned is overwritten with the Confirm outcome, so the check near
                            // the end of the try reflects confirmation, not the purchase.
                            returned = ReturnValues();
                            if (returned.success)
                            {
                                result.success = true;

                                try
                                {
                                    // LastErrorCode 4 with ResponseCode 8 or 1008 is reported as
                                    // code 0. In every other case the code is taken from
                                    // LastErrorCode's string form, and it stays unchanged if that
                                    // string does not parse as an int.
                                    if ((int)POSTerminal.LastErrorCode == 4 && ((ulong)POSTerminal.ResponseCode == 8 || (ulong)POSTerminal.ResponseCode == 1008))
                                        result.code = 0;
                                    else
                                    {
                                        var code = 0;
                                        if (Int32.TryParse(POSTerminal.LastErrorCode.ToString(), out code))
                                        {
                                            result.code = code;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Fatal(ex.Message ?? "");
                                }
                            }
                            else
                            {
                                // When getStatusCode returns None, the error text is built from
                                // the raw terminal values. For example, LastErrorCode 4,
                                // ResponseCode 51 and an empty description give "ResponseCode=51 :
                                // Unknown error".
                                var statusCode = getStatusCode();
                                if (statusCode == POSCode.Status.None)
                                {
                                    result.code = POSCode.Code(Status.ResultCodeIsUnknown);
                                    result.error = ((int)POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") +
                                        " " +
                                        (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false ? $": {POSTerminal.LastErrorDescription}" : ": Unknown error");
                                }
                                else
                                {
                                    // A mapped status uses the English POSCode description, with
                                    // the terminal's own description appended after a period when
                                    // it is present.
                                    result.code = POSCode.Code(statusCode);
                                    result.error = POSCode.Description(statusCode, "en");
                                    if (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false)
                                        result.error += $". {POSTerminal.LastErrorDescription}";
                                }

                            }
                        }
                    }
                    else
                    {
                        if ((int)POSTerminal.LastResult==2)
                        {
                            //If the transaction is in the middle of the process, stop it
                            Log.Information("Runing command \"Cancel\"");
                            POSTerminal.Cancel();
                        }
                        // The same mapping as in the Confirm failure branch is applied here, this
                        // time to the failed purchase.
                        var statusCode = getStatusCode();
                        if (statusCode == POSCode.Status.None)
                        {
                            result.code = POSCode.Code(Status.ResultCodeIsUnknown);
                            result.error = ((int)POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") +
                                " " +
                                (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false ? $": {POSTerminal.LastErrorDescription}" : ": Unknown error");
                        }
                        else
                        {
                            result.code = POSCode.Code(statusCode);
                            result.error = POSCode.Description(statusCode, "en");
                            if (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false)
                                result.error += $". {POSTerminal.LastErrorDescription}";
                        }

                    }
                    // Any failed purchase or confirmation forces success to false, whatever the
                    // branches above left in result.success.
                    if (!returned.success)
                    {
                        result.success = false;
                    }
                }
                catch (Exception ex)
                {
                    // msg carries the serialized request for diagnostics, while error holds only
                    // the POSCode description and the exception message.
                    string msg = ex.Message + "; value : " + JsonConvert.SerializeObject(value);
                    result.success = false;
                    result.code = POSCode.Code(Status.Exception);
                    result.error = POSCode.Description(Status.Exception, "en") + " => " + ex.Message;
                    result.msg = msg;
                }

                // The connection is closed after the try/catch, so both normal returns and caught
                // exceptions release it.
                POSTerminal.CommClose();
                Log.Information("Return: " + JsonConvert.SerializeObject(result));
                return result;
            }

            // This point is reached only when CommOpenByType returned false.
            result.success = false;

            var _statusCode = getStatusCode();
            if (_statusCode == POSCode.Status.None)
            {
                result.code = POSCode.Code(Status.ResultCodeIsUnknown);
                result.error = ((int)POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") +
                    " " +
                    (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false ? $": {POSTerminal.LastErrorDescription}" : ": Unknown error");
            }
            else
            {
                // In "commopentcp" mode (compared case-insensitively), any mapped status is
                // replaced by HostNotFound. This applies only when getStatusCode returned
                // something other than None.
                if (config.mode.ToLower().Equals("commopentcp"))
                    _statusCode = POSCode.Status.HostNotFound;

                result.code = POSCode.Code(_statusCode);
                result.error = POSCode.Description(_statusCode, "en");
                if (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) == false)
                    result.error += $". {POSTerminal.LastErrorDescription}";
            }

            Log.Information("Return: " + JsonConvert.SerializeObject(result));
            return result;
        }
    }
}
