/*
 * Drives a card payment terminal through the CardPay PosApi library to implement the
 * POSInterfaceBase operations. A constructor turns the device settings into a connect path and
 * builds one POSDriver that shares the PosApi instance and the log file path. Most operations then
 * open a CommandBlock on that driver, run one or more PosApi actions inside it and convert the
 * typed Result into the server's DTOs. Sales, refunds and batch operations map a BaseResponseDTO
 * result to the reply, an ErrorResponse result to its code and text, and anything else, or an
 * exception from the command, to a command-execution error. The batch-style operations share
 * RunBatchCommand and differ only in the action they send.
 */
using CardPay;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using POSServer.Interface;
using Serilog;
using Serilog.Debugging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using Action = CardPay.PosApi.Action;

namespace POSServer.POSTerminals
{
    public class VerifonePrintec : POSInterfaceBase
    {
        /// <summary>
        /// Single PosApi instance, also handed to _driver, so the class and the driver refer to the
        /// same object.
        /// </summary>
        private PosApi posApi;
        public string id { get; set; } = string.Empty;
        private string _connectPath = string.Empty;
        /// <summary>
        /// Passed as the second argument to every CommandBlock. No code in this class assigns it,
        /// so it stays true.
        /// </summary>
        private bool _NeedReconnect = true;
        public bool connected { get; set; } = false;
        private bool breakCurrentCommand { get; set; } = false;
        /// <summary>
        /// Field initializers run before either constructor body, so this path is set before the
        /// driver is built. Each instance gets its own file name, stamped with its creation time in
        /// yyyyMMdd_HHmmss form.
        /// </summary>
        private string TerminalLog = Path.Combine(Program.Consts[defConsts.pathLogs], $"printec_{DateTime.Now.ToString("yyyyMMdd_HHmmss")}.log");

        private POSDriver _driver;

        /// <summary>
        /// With no device settings, _connectPath stays empty, so the driver is built with an empty
        /// connect path.
        /// </summary>
        public VerifonePrintec()
        {
            posApi = new PosApi();
            _driver = new POSDriver()
            {
                posApi = posApi,
                connectPath = _connectPath,
                logName = TerminalLog,
            };
        }

        public VerifonePrintec(DeviceDTO deviceConfig)
        {
            id = deviceConfig.id;
            posApi = new PosApi();

            switch (deviceConfig.properties)
            {
                case TCPConnectProperties property:
                    // Port 0 means no port suffix: host pos1 with port 2000 gives pos1:2000, while
                    // pos1 with port 0 gives just pos1.
                    _connectPath = property.host + (property.port == 0 ? "" : $":{property.port}");
                    break;
                case RS232ConnectProperties property:
                    // The serial port number becomes a COM name, so port 3 gives COM3.
                    _connectPath = $"COM{property.port}";
                    break;
                // Any other properties type falls through to here, and so does a null properties
                // value. Construction then fails before a driver exists.
                default:
                    throw new Exception("Unsupport mode connection");
            }

            // The driver gets the connect path value now, after the switch has set it. Reassigning
            // _connectPath later would not change the driver's copy.
            _driver = new POSDriver()
            {
                posApi = posApi,
                connectPath = _connectPath,
                logName = TerminalLog,
            };
        }

        /// <summary>
        /// The caller receives GetTerminalInfo's result, which is obtained in a second block opened
        /// after this one is disposed.
        /// </summary>
        public override Result Ping()
        {
            Log.Information($"Start run command \"Ping\"");
            Result res;

            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters = new Parameters();
                res = block.RunCommand(Action.Ping, parameters);

                if (res.Success)
                {
                }
            }

            return GetTerminalInfo();
        }
        public override Result GetTerminalInfo()
        {
            Log.Information($"Start run command \"GetTerminalInfo\"");
            Result res;

            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                // Sent without parameters, and the Result is returned as it is, whether it
                // succeeded or not.
                res = block.RunCommand(Action.GetTerminalInfo);

                if (res.Success)
                {
                }
            }
            return res;
        }

        /// <summary>
        /// Returns a new empty dictionary without contacting the terminal.
        /// </summary>
        public override Dictionary<int, string> GetAcquirers()
        {
            Log.Information($"Start run command \"GetAcquirers\"");
            Dictionary<int, string> res = new Dictionary<int, string>();


            return res;
        }

        /// <summary>
        /// Reads one host record by its number and returns its name, or Merch. # followed by the
        /// record's merchant_id when the record has no name entry. Returns an empty string when the
        /// command fails or its result is not a Result&lt;BaseResponseDTO&gt;.
        /// </summary>
        private string getMerchantName(int merchantId)
        {
            var res = string.Empty;

            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                Parameters parameters =  new Parameters();

                parameters.values.Add(new Parameter() { name = PosApi.POS_HOST_RECORD, value = merchantId.ToString() });

                var recordResult = block.RunCommand(Action.GetRecordData, parameters);

                if (recordResult.Success)
                {
                    switch (recordResult)
                    {
                        case Result<BaseResponseDTO> response:

                            ResponseDTO resp = response._data.result;

                            // The name entry must hold a string for this cast to succeed.
                            if (resp.AdditionalProperties.TryGetValue(PosApi.POS_HOST_NAME, out object? name))
                                res = (string)name;
                            else res = $"Merch. #{resp.merchant_id}";

                            break;
                        default:
                            break;
                    }
                    
                }
            }

            return res;
        }

        /// <summary>
        /// Asks the terminal how many host records it holds, then reads each record inside the same
        /// block and builds one Merchant for each record that reads successfully.
        /// </summary>
        public override Merchants GetMerchants()
        {
            Log.Information($"Start run command \"GetMerchants\"");
            Result res;

            List<Merchant> merchants = new List<Merchant>();

            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {
                res = block.RunCommand(Action.GetHostsNum);

                // If the count command fails, no record is read and an empty merchant array is
                // returned with no error indication.
                if (res.Success)
                {
                    int num = 0;
                    switch (res)
                    {
                        case Result<BaseResponseDTO> response:

                            BaseResponseDTO receivedData = response._data;
                            ResponseDTO resp = receivedData.result;

                            // The count arrives as a string under POS_DATA. If it is absent, num
                            // stays 0 and the loop is skipped. A non-numeric string makes
                            // Convert.ToInt32 throw, and nothing in this method catches it.
                            if (resp.AdditionalProperties.TryGetValue(PosApi.POS_DATA, out object? count))
                            {
                                num = Convert.ToInt32((string)count);
                            }

                            // Record numbers start at 1 and include num: a count of 3 reads
                            // records 1, 2 and 3.
                            for (int i = 1; i <= num; i++)
                            {
                                Parameters parameters = new Parameters();

                                parameters.values.Add(new Parameter() { name = PosApi.POS_HOST_RECORD, value = i.ToString() });

                                var recordResult = block.RunCommand(Action.GetRecordData, parameters);

                                // A record that fails to read is skipped, so the array can be
                                // shorter than the count.
                                if (recordResult.Success)
                                {
                                    switch (recordResult)
                                    {
                                        case Result<BaseResponseDTO> record:

                                            ResponseDTO resp2 = record._data.result;

                                            // Same naming rule as getMerchantName: the host name
                                            // if present, otherwise Merch. # followed by the
                                            // record's merchant_id.
                                            if (resp2.AdditionalProperties.TryGetValue(PosApi.POS_HOST_NAME, out object? name))
                                                merchants.Add(new Merchant()
                                                {
                                                    id = resp2.merchant_id,
                                                    name = (string)name
                                                });
                                            else merchants.Add(new Merchant()
                                            {
                                                id = resp2.merchant_id,
                                                name = $"Merch. #{resp2.merchant_id}"
                                            });

                                            break;
                                        default:
                                            break;
                                    }

                                }
                            }

                            break;
                    }
                }
            }
            return new Merchants() { merchants = merchants.ToArray() };
        }
        /// <summary>
        /// Sends a sale with the amount, currency and merchant id, and maps the outcome into a
        /// BaseResponseDTO. Exceptions thrown while running or mapping the command become an error
        /// reply instead of propagating.
        /// </summary>
        public override BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information($"Start run command \"Purchase\"");
            BaseResponseDTO res = new BaseResponseDTO();

            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {

                Parameters parameters = new Parameters();
                parameters.values.Add(new Parameter() { name = PosApi.POS_AMOUNT, value = value.amount.ToString() });
                // The currency is a fixed value, not taken from the request.
                parameters.values.Add(new Parameter() { name = PosApi.POS_CURRENCY, value = "980" });
                parameters.values.Add(new Parameter() { name = PosApi.POS_MERCHANT_ID, value = value.merchant_id });
                try
                {
                    var commandResult = block.RunCommand(Action.SalesSaleS, parameters);

                    switch (commandResult)
                    {
                        case Result<BaseResponseDTO> done:

                            // On success the driver's DTO replaces the locally created one, so
                            // success, code and result all come from the terminal's reply.
                            res = done._data;
                        break;

                        case Result<ErrorResponse> failed:

                            res.success = false;
                            res.code = failed._data.code;
                            res.error = failed._data.error;

                            break;

                        // Any other Result type is reported as a command-execution error with its
                        // English description.
                        default:

                            res.success = false;
                            res.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                            res.error = POSCode.Description(POSCode.Status.CommandExecutionError, "en");
                            
                            break;
                    }

                }
                catch (Exception ex)
                {
                    res.success = false;
                    res.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                    // The exception message is appended after " => " so the caller sees both the
                    // generic description and the cause.
                    res.error = $"{POSCode.Description(POSCode.Status.CommandExecutionError, "en")}" + " => " + ex.Message;
                }
            }
            // A zero txn_type is treated as unset and filled in as a purchase. A type the terminal
            // already set is kept.
            if (res.result != null && res.result.txn_type == 0) res.result.txn_type = (byte)TransactionType.purchase;

            return res;
        }
        /// <summary>
        /// Same flow as Purchase but with the refund action. The request's rrn is sent as the
        /// transaction code parameter.
        /// </summary>
        public override BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Log.Information($"Start run command \"Refund\"");
            BaseResponseDTO res = new BaseResponseDTO();

            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {

                Parameters parameters = new Parameters();
                Action action = Action.SalesRefundS;
                parameters.values.Add(new Parameter() { name = PosApi.POS_AMOUNT, value = value.amount.ToString() });
                parameters.values.Add(new Parameter() { name = PosApi.POS_CURRENCY, value = "980" });
                parameters.values.Add(new Parameter() { name = PosApi.POS_TRANS_CODE, value = value.rrn });
                parameters.values.Add(new Parameter() { name = PosApi.POS_MERCHANT_ID, value = value.merchant_id });
                try
                {
                    var commandResult = block.RunCommand(action, parameters);

                    switch (commandResult)
                    {
                        case Result<BaseResponseDTO> done:

                            res = done._data;
                            break;

                        case Result<ErrorResponse> failed:

                            res.success = false;
                            res.code = failed._data.code;
                            res.error = failed._data.error;

                            break;

                        default:

                            res.success = false;
                            res.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                            res.error = POSCode.Description(POSCode.Status.CommandExecutionError, "en");

                            break;
                    }
                }
                catch (Exception ex)
                {
                    res.success = false;
                    res.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                    res.error = $"{POSCode.Description(POSCode.Status.CommandExecutionError, "en")}" + " => " + ex.Message;
                }
            }
            // As in Purchase, only a zero txn_type is replaced, here with the refund type.
            if (res.result != null && res.result.txn_type == 0) res.result.txn_type = (byte)TransactionType.refund;

            return res;
        }
        public override BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information($"Start run command \"Void\"");
            BaseResponseDTO res = new BaseResponseDTO();
            res.result = new ResponseDTO();
            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {

                
            }
            if (res.result != null && res.result.txn_type == 0) res.result.txn_type = (byte)TransactionType.@void;

            return res;
        }
        /// <summary>
        /// The merchant id, empty by default, is passed through. RunBatchCommand leaves it out of
        /// the parameters when it is empty.
        /// </summary>
        public override BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Log.Information($"Start run command \"GetBatchTotals({merchant_id})\"");
            return RunBatchCommand(Action.SalesTotals, merchant_id);
        }
        public override BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintBatchTotals({merchant_id})\"");
            return RunBatchCommand(Action.SalesPrintTotals, merchant_id);
        }
        public override BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintBatchJournal({merchant_id})\"");
            return RunBatchCommand(Action.SalesPrintJournal, merchant_id);
        }
        public override BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information($"Start run command \"Settlement({merchant_id})\"");
            return RunBatchCommand(Action.SalesSettlement, merchant_id);
        }

        /// <summary>
        /// Shared by the totals, print totals, print journal, settlement and settlement-copy
        /// operations. It builds the optional merchant parameter, runs the action and maps the
        /// Result with the same three-way rules as Purchase. Unlike sale and refund, it sets no
        /// txn_type on the reply.
        /// </summary>
        private BaseResponseDTO RunBatchCommand(Action action, string merchant_id)
        {
            BaseResponseDTO res = new BaseResponseDTO();

            using (CommandBlock block = new CommandBlock(_driver, _NeedReconnect))
            {

                Parameters parameters = new Parameters();
                // A null or empty merchant id sends the action with an empty parameter list.
                if (!string.IsNullOrEmpty(merchant_id))
                {
                    parameters.values.Add(new Parameter()
                    {
                        name = PosApi.POS_MERCHANT_ID,
                        value = merchant_id
                    });
                }
                try
                {
                    var commandResult = block.RunCommand(action, parameters);

                    switch (commandResult)
                    {
                        case Result<BaseResponseDTO> done:

                            res = done._data;
                            break;

                        case Result<ErrorResponse> failed:

                            res.success = false;
                            res.code = failed._data.code;
                            res.error = failed._data.error;

                            break;

                        default:

                            res.success = false;
                            res.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                            res.error = POSCode.Description(POSCode.Status.CommandExecutionError, "en");

                            break;
                    }
                }
                catch (Exception ex)
                {
                    res.success = false;
                    res.code = POSCode.Code(POSCode.Status.CommandExecutionError);
                    res.error = $"{POSCode.Description(POSCode.Status.CommandExecutionError, "en")}" + " => " + ex.Message;
                }
            }
            return res;
        }

        public override BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintLastSettleCopy({merchant_id})\"");
            return RunBatchCommand(Action.SalesSettlementCopy, merchant_id);
        }

        /// <summary>
        /// Always returns a failed Result without touching the driver. The breakCurrentCommand
        /// field is not read.
        /// </summary>
        public override Result BreakCurrentCommand()
        {
            Log.Information($"Start run command \"BreakCurrentCommand\"");

            return Result.Fail("This is command not support");
        }
    }
}
