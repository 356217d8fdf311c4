/*
 * Supplies card-payment terminal support for a POS server in two parts. The static Terminals class
 * lists which terminal models each bank supports and which protocols each model can use, with
 * display text taken from enum Description attributes. CommandBlock runs commands on a terminal
 * through the PosApi held in a POSDriver: it opens the connection on first use, sets any command
 * parameters, sends the action, and keeps reading responses until a final code arrives. It copies
 * the returned name/value pairs into a ResponseDTO and turns the final code into a Result. Create
 * it, call RunCommand one or more times, then Dispose it to close the terminal connection.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using CardPay;
using POSServer.Interface;
using Serilog;
using WebSocketSharp;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// Holds one answer dictionary from string keys to string values, created null because it has
    /// no initializer.
    /// </summary>
    public class Params
    {
        public Dictionary<string, string> answer { get; set; }
    }

    /// <summary>
    /// Message envelope with a method name, a string-to-string parameter map, a step counter, and
    /// an error flag with its description text.
    /// </summary>
    public class RootObject
    {
        public string method { get; set; }
        /// <summary>
        /// The @ prefix lets the C# keyword params be used as a field name. Unlike its neighbours
        /// this member is a public field, not a property.
        /// </summary>
        public Dictionary<string, string> @params;
        public int step { get; set; }
        public bool error { get; set; }
        public string errorDescription { get; set; }
    }

    /// <summary>
    /// Every field starts as String.Empty rather than null, so a new instance can be read or
    /// concatenated without null checks.
    /// </summary>
    public class ReservedMerchantData
    {
        public string serviceId = String.Empty;
        public string serviceName = String.Empty;
        public string Description = String.Empty;
        public string merchantId = String.Empty;
    }

    /// <summary>
    /// Static lookup tables used to build selection lists: bank to terminal models, and terminal
    /// model to protocols.
    /// </summary>
    public static class Terminals
    {
        /// <summary>
        /// One selectable terminal model: the enum value plus the text GetDescription resolves for
        /// it.
        /// </summary>
        public class Device
        {
            public DeviceModel Value { get; set; }

            public string Description { get; set; }
        }

        /// <summary>
        /// One selectable protocol: the enum value plus its resolved display text.
        /// </summary>
        public class Protocol
        {
            public ProtocolType Value { get; set; }

            public string Description { get; set; }
        }

        // Formation a list of bank terminals
        // Adding new banking terminal = adding new Enum with a Description
        public static List<Device> GetBankDevices(DeviceType deviceType)
        {
            // A new list is built on every call, so callers may change it freely. Each entry's
            // Description is resolved from the enum member's Description attribute.
            var devices = new List<Device>();
            
            // Each bank gets a fixed set of models. A DeviceType with no case here falls to
            // default and yields an empty list.
            switch (deviceType)
            {
                case DeviceType.oschadbank:
                    devices.Add(new Device {Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All)});
                    break;

                // PrivatBank
                case DeviceType.privatbank:
                    // privatbank is the only bank with more than one model: Ingenico_All first,
                    // then the two PAX and the two Verifone models, in this order.
                    devices.Add(new Device {Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All)});
                    
                    devices.Add(new Device {Value = DeviceModel.PAX_A930, Description = GetDescription(DeviceModel.PAX_A930)});
                    devices.Add(new Device {Value = DeviceModel.PAX_S800, Description = GetDescription(DeviceModel.PAX_S800)});
                    devices.Add(new Device {Value = DeviceModel.Verifone_V520, Description = GetDescription(DeviceModel.Verifone_V520)});
                    devices.Add(new Device {Value = DeviceModel.Verifone_V675, Description = GetDescription(DeviceModel.Verifone_V675)});
                    break;

                // Monobank = QR
                case DeviceType.monobank:
                    // monobank offers only the QR model, which GetProtocolType maps to QRPay.
                    devices.Add(new Device {Value = DeviceModel.QR, Description = GetDescription(DeviceModel.QR)});
                    break;

                // Pivdenniy Bank
                case DeviceType.pivdennyybank:
                    devices.Add(new Device {Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All)});
                    break;

                // UkrGasBank
                case DeviceType.ukrgasbank:
                    devices.Add(new Device {Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All)});
                    break;

                // Ukrsibbank
                case DeviceType.ukrsibbank:
                    devices.Add(new Device {Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All)});
                    break;

                case DeviceType.vostokbank:
                    devices.Add(new Device {Value = DeviceModel.Ingenico_All, Description = GetDescription(DeviceModel.Ingenico_All)});
                    break;

                case DeviceType.avalbank:
                    // avalbank and pumb both use the generic Verifone_All model, which maps to the
                    // VerifonePrintec protocol.
                    devices.Add(new Device {Value = DeviceModel.Verifone_All, Description = GetDescription(DeviceModel.Verifone_All)});
                    break;

                case DeviceType.pumb:
                    devices.Add(new Device {Value = DeviceModel.Verifone_All, Description = GetDescription(DeviceModel.Verifone_All)});
                    break;

                default:
                    break;
            }
            
            return devices;
        }

        /// <summary>
        /// Works for any enum value passed here. Returns the Description attribute text if the
        /// member has one, otherwise the member name from ToString.
        /// </summary>
        private static string GetDescription<T>(T value)
        {
            // Looks up the enum field whose name matches the value's text. This relies on the
            // value being a single named member, which holds for every call in this class.
            var fi = value.GetType().GetField(value.ToString());

            // DescriptionAttribute cannot be applied more than once, so SingleOrDefault returns
            // the one attribute or null. The cast with as yields null if it is absent.
            DescriptionAttribute attribute = Attribute.GetCustomAttributes(fi, typeof(DescriptionAttribute), false).SingleOrDefault() as DescriptionAttribute;

            return attribute == null ? value.ToString() : attribute.Description;
        }

        /// <summary>
        /// Returns the default protocol for a model. For every model it matches the first entry
        /// that the list overload returns.
        /// </summary>
        public static ProtocolType GetProtocolType(DeviceModel deviceModel)
        {
            // Models with no case keep ProtocolType.none.
            ProtocolType protocolType = ProtocolType.none;
            
            switch (deviceModel)
            {
                case DeviceModel.Ingenico_All:
                    protocolType = ProtocolType.IngenicoBPOS;
                    break;
                case DeviceModel.PAX_A930:
                    protocolType = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.PAX_S800:
                    protocolType = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.Verifone_V520:
                    protocolType = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.Verifone_V675:
                    protocolType = ProtocolType.PrivatJSON;
                    break;
                case DeviceModel.QR:
                    protocolType = ProtocolType.QRPay;
                    break;
                case DeviceModel.Verifone_All:
                    protocolType = ProtocolType.VerifonePrintec;
                    break;
                default:
                    break;
            }
            
            return protocolType;
        }

         /// <summary>
         /// Lists every protocol allowed for a model. The bank matters only for Ingenico_All, where
         /// privatbank gets extra choices. Unknown models give an empty list.
         /// </summary>
         public static List<Protocol> GetProtocolType(DeviceType deviceType,
                                                      DeviceModel deviceModel)
         {
             var protocols = new List<Protocol>();

               switch (deviceModel)
                {
                    case DeviceModel.Ingenico_All:
                       // IngenicoBPOS is always added first, so it is the default choice for every
                       // bank that uses Ingenico_All.
                       protocols.Add(new Protocol { Value = ProtocolType.IngenicoBPOS, Description = GetDescription(ProtocolType.IngenicoBPOS) });
                       
                        // With privatbank, Ingenico_All yields three options: IngenicoBPOS,
                        // PrivatJSON, then BPOS1_NO_CONFIRM.
                        if (deviceType == DeviceType.privatbank)
                        {
                            protocols.Add(new Protocol { Value = ProtocolType.PrivatJSON, Description = GetDescription(ProtocolType.PrivatJSON) });
                            protocols.Add(new Protocol {Value = ProtocolType.BPOS1_NO_CONFIRM, Description = GetDescription(ProtocolType.BPOS1_NO_CONFIRM)});
                         }
                      
                       break;
                    case DeviceModel.PAX_A930:
                        protocols.Add(new Protocol { Value = ProtocolType.PrivatJSON, Description = GetDescription(ProtocolType.PrivatJSON) });
                        break;
                   case DeviceModel.PAX_S800:
                        protocols.Add(new Protocol { Value = ProtocolType.PrivatJSON, Description = GetDescription(ProtocolType.PrivatJSON) });
                        break; 
                   case DeviceModel.Verifone_V520:
                       protocols.Add(new Protocol { Value = ProtocolType.PrivatJSON, Description = GetDescription(ProtocolType.PrivatJSON) });
                        break;
                    case DeviceModel.Verifone_V675:
                        protocols.Add(new Protocol { Value = ProtocolType.PrivatJSON, Description = GetDescription(ProtocolType.PrivatJSON) });
                        break;
                    case DeviceModel.QR:
                        protocols.Add(new Protocol { Value = ProtocolType.QRPay, Description = GetDescription(ProtocolType.QRPay) });
                        break;
                    case DeviceModel.Verifone_All:
                        protocols.Add(new Protocol { Value = ProtocolType.VerifonePrintec, Description = GetDescription(ProtocolType.VerifonePrintec) });
                        break;
                    default:
                        break;
                }
            
                return protocols;
         }
    }

    /// <summary>
    /// Bundles the PosApi instance with the connection path and log name that Connect passes to
    /// posOpen.
    /// </summary>
    public class POSDriver
    {
        public PosApi posApi;
        public string connectPath = String.Empty;
        public string logName     = String.Empty;
    }

    /// <summary>
    /// Scope for one or more terminal commands on a shared POSDriver. Any method that opens the
    /// connection leaves it open until Dispose or a reconnect closes it.
    /// </summary>
    public class CommandBlock : IDisposable
    {
        private readonly POSDriver _posDriver;
        /// <summary>
        /// When true, every Connect call closes an open connection and opens it again. When false,
        /// the first connection is reused for later commands.
        /// </summary>
        private readonly bool      _needReconnect;

        /// <summary>
        /// Tracks whether posOpen succeeded, so that posClose is called only for a connection this
        /// block opened.
        /// </summary>
        private bool _IsConnected = false;

        public CommandBlock(POSDriver posDriver, bool needReconnect)
        {
            _posDriver     = posDriver;
            _needReconnect = needReconnect;
        }

        /// <summary>
        /// Closes the terminal connection. Use it with a using block so the connection is released
        /// even if a command throws.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Never throws. Both a false return from posOpen and an exception become a
        /// NoConnectionWithHost failure; an exception also has its message appended to the error
        /// text.
        /// </summary>
        private Result Connect()
        {
            Result result;

            try
            {
                // An open connection is reused only when reconnecting was not requested.
                if (_IsConnected && !_needReconnect)
                    return Result.Ok();

                // When reconnecting, the old session is closed before posOpen, so two sessions are
                // never open at once.
                if (_IsConnected)
                    Disconnect();

                // _IsConnected is set only when posOpen returns true, so a failed open leaves the
                // block disconnected.
                if (_posDriver.posApi.posOpen(_posDriver.connectPath, _posDriver.logName))
                {
                    _IsConnected = true;

                    result = Result.Ok();
                }
                else
                {
                    result = Result.Fail<ErrorResponse>(new ErrorResponse
                    {
                        code  = POSCode.Code(POSCode.Status.NoConnectionWithHost),
                        error = POSCode.Description(POSCode.Status.NoConnectionWithHost, "en")
                    });
                }
            }
            catch (Exception e)
            {
                // The coalesce guards the logger against a null exception message.
                Log.Fatal(e.Message ?? "");

                result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.NoConnectionWithHost), error = (POSCode.Description(POSCode.Status.NoConnectionWithHost, "en") + " => " + e.Message)});
            }

            return result;
        }

        /// <summary>
        /// Ignores any exception from posClose apart from logging it, so it can run safely from
        /// Dispose.
        /// </summary>
        private void Disconnect()
        {
            try
            {
                if (_IsConnected)
                    _posDriver.posApi.posClose();
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message ?? "");
            }

            // The flag is cleared even if posClose threw, so the next Connect opens a fresh
            // session instead of reusing a broken one.
            _IsConnected = false;
        }

        /// <summary>
        /// Passes each name/value pair to posSet in list order and stops at the first one rejected.
        /// Values set before the rejection are not reverted here. An empty list gives Ok.
        /// </summary>
        private Result SetCommandParameters(Parameters parameters)
        {
            bool   isSetParameter = true;
            Result result         = null;
            
            try
            {
                // If values is null, foreach throws; the catch below turns that into a
                // CommandExecutionError failure.
                foreach (var parameter in parameters.values)
                {
                    isSetParameter = _posDriver.posApi.posSet(parameter.name, parameter.value);

                    // The failure names the rejected pair, for example "=> amount = 1250", so the
                    // caller can see which setting failed.
                    if (!isSetParameter)
                    {
                        Log.Information($"Can't set provided parameters {parameter.name} -> {parameter.value}.");

                        result = Result.Fail<ErrorResponse>(new ErrorResponse {success=false,code = POSCode.Code(POSCode.Status.ArgumentError), error = $"{POSCode.Description(POSCode.Status.ArgumentError, "en")} => {parameter.name} = {parameter.value}"});

                        break;
                    }
                }

                // This is reached with isSetParameter true only when every posSet succeeded, or
                // when there was nothing to set.
                if (isSetParameter)
                    result = Result.Ok();
            }
            catch (Exception e)
            {
                // Exceptions from posSet are reported as CommandExecutionError with the exception
                // message appended. This differs from the ArgumentError used for a plain
                // rejection.
                result = Result.Fail<ErrorResponse>(new ErrorResponse {success=false,code = POSCode.Code(POSCode.Status.CommandExecutionError), error = (POSCode.Description(POSCode.Status.CommandExecutionError, "en") + " => " + e.Message)});
            }
            
            return result;
        }

        /// <summary>
        /// Runs an action with no parameters: connect, send, then wait for the terminal's final
        /// answer. A connection failure is returned at once without sending anything.
        /// </summary>
        public Result RunCommand(PosApi.Action action)
        {
            // The Result from Connect is also the one returned on failure, so the caller receives
            // the NoConnectionWithHost error unchanged.
            Result result = Connect();

            if (!result.Success)
                return result;
            
            // A false return from posSend means nothing was sent, so no response is awaited and a
            // CommandExecutionError that names the action is returned.
            if (_posDriver.posApi.posSend(action))
            {
                result = getResponse();
            }
            else
            {
                Log.Information($"Can't send a request \"{action.ToString()}\" to POS.");

                result = Result.Fail<ErrorResponse>(new ErrorResponse {success = false, code = POSCode.Code(POSCode.Status.CommandExecutionError), error = POSCode.Description(POSCode.Status.CommandExecutionError, "en") + " => " + action.ToString()});
            }
            
            return result;
        }

        /// <summary>
        /// A null parameter set or one with no values goes through the parameterless overload.
        /// Otherwise the order is connect, set parameters, send, receive; any failed step skips the
        /// rest.
        /// </summary>
        public Result RunCommand(PosApi.Action action, Parameters parameters)
        {
            // If parameters exists but its values list is null, Count throws here, outside any
            // try, so the exception reaches the caller.
            if (parameters == null || parameters.values.Count == 0)
                return RunCommand(action);
            
            Result result = Connect();

            if (!result.Success)
                return result;

            // Parameters are set only after the connection is open, because posSet acts on the
            // open session.
            result = SetCommandParameters(parameters);
            
            if (result.Success)
            {
                if (_posDriver.posApi.posSend(action))
                {
                    result = getResponse();
                }
                else
                {
                    Log.Information($"Can't send a request \"{action.ToString()}\" to POS.");

                    result = Result.Fail<ErrorResponse>(new ErrorResponse {success = false, code = POSCode.Code(POSCode.Status.CommandExecutionError), error = POSCode.Description(POSCode.Status.CommandExecutionError, "en") + " => " + action.ToString()});
                }
            }

            return result;
        }

        /// <summary>
        /// Reads responses until one ends the exchange. timeOut is in milliseconds, 90000 by
        /// default, and applies to each posReceive call rather than to the whole exchange.
        /// </summary>
        private Result getResponse(int timeOut = 90000)
        {
            Result           result             = null;
            // The DTO is created before reading, and every failure Result below carries it. The
            // caller therefore gets whatever fields were parsed before an error, decline or break.
            BaseResponseDTO  baseResponseDTO    = new BaseResponseDTO() { success = false, result = new ResponseDTO() };
            ResponseDTO      responseDTO        = baseResponseDTO.result;

            /* receive response */
            try
            {
                PosApi.Response response;
                
                // MESSAGE, TIMEOUT and DONE keep the loop going, so a timeout only starts another
                // wait. Fields from several responses collect in the same DTO, and later values
                // overwrite earlier ones.
                do
                {
                    // The block waits here for up to timeOut milliseconds per call.
                    response = _posDriver.posApi.posReceive(timeOut);
                    
                    // Parameters are read for any positive response code except TIMEOUT. Each
                    // value is matched to a DTO field by case-insensitive comparison of its name.
                    if (response > 0 && response != PosApi.Response.TIMEOUT)
                    {   /* have a response */

                        Log.Information("response = {0:X}", response);
                        /* parse parameters of the response */
                        CardPay.Parameters pars = _posDriver.posApi.posGetAll();

                        // Every parameter is logged with its name and value before it is mapped,
                        // including card data such as the PAN, the expiry date and the holder
                        // name.
                        foreach (CardPay.Param param in pars)
                        {
                            Log.Information("{0} = \"{1}\"", param.name, param.value);
                            
                            switch (param.name)
                            {
                                // The amount is kept in minor units as a uint. A value with a
                                // separator counts as major units and is multiplied by 100; a
                                // plain integer is taken as already in minor units.
                                case string name when string.Compare(name, PosApi.POS_AMOUNT, StringComparison.OrdinalIgnoreCase) == 0:
                                    // Either separator works: "12,5" becomes "12.5", which times
                                    // 100 gives 1250. Grouped values like "1,234.56" become
                                    // "1.234.56", fail to parse and end in the Exception result.
                                    if (param.value.Contains(".") || param.value.Contains(","))
                                    {
                                        // Only a decimal point is allowed by the number style, so
                                        // a sign fails to parse. The uint cast drops any fraction
                                        // left after multiplying, so "12.345" gives 1234.
                                        decimal amountDecimal = decimal.Parse(param.value.Replace(",", "."), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)*100;
                                        
                                        responseDTO.amount = (uint)amountDecimal;
                                    }
                                    else
                                    {
                                        // uint.Parse throws on an empty, negative or non-numeric
                                        // value. The outer catch turns that into the Exception
                                        // result, and parsing stops there.
                                        responseDTO.amount = uint.Parse(param.value);
                                    }

                                    break;
                                case string name when string.Compare(name, PosApi.POS_CURRENCY, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.currency_code = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_TRANS_ID, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.receipt = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_TRANS_CODE, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.rrn = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_TRANS_RECEIPT, StringComparison.OrdinalIgnoreCase) == 0:
                                    // The receipt parameter goes into invoice_num and must be an
                                    // unsigned integer. The transaction id goes into receipt, and
                                    // the transaction code into rrn.
                                    responseDTO.invoice_num = uint.Parse(param.value);
                                    break;
                                case string name when string.Compare(name, PosApi.POS_TRANS_APPROVAL, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.auth_code = param.value; // auth_code (big)
                                    break;
                                case string name when string.Compare(name, PosApi.POS_DATE_TIME, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.date_time = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CARD_PAN, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.pan = param.value; // PAN or masked_pan
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CARD_EXPIRY, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.exp_date = param.value; // expiration date
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CARD_HOLDER, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.card_holder = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_MERCHANT_ID, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.merchant_id = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_TERMINAL_ID, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.terminal_id = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_SOFT_VER, StringComparison.OrdinalIgnoreCase) == 0:
                                    // terminal_info collects the version, licence and serial
                                    // number in arrival order. The version and licence are
                                    // appended; the serial is put in front.
                                    responseDTO.terminal_info = responseDTO.terminal_info.IsNullOrEmpty() ? "vers. " + param.value : responseDTO.terminal_info + " vers. " + param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_BANK_ACQUIRER, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.bankAcquirer = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CARD_PAYMENT_SYS, StringComparison.OrdinalIgnoreCase) == 0:
                                    // The payment-system value fills both payment_system and
                                    // issuer_name.
                                    responseDTO.payment_system = param.value; // payment_system
                                    responseDTO.issuer_name = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CARD_EMV_AID, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.emv_aid = param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_LICENSE, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.terminal_info = responseDTO.terminal_info.IsNullOrEmpty() ? "Lic. " + param.value : responseDTO.terminal_info + " Lic. " + param.value;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_SERIAL_NUMBER, StringComparison.OrdinalIgnoreCase) == 0:
                                    // The serial number always goes first. Version "1.2", licence
                                    // "A" and then serial "7" give "S/N 7 vers. 1.2 Lic. A".
                                    responseDTO.terminal_info = responseDTO.terminal_info.IsNullOrEmpty() ? "S/N " + param.value : "S/N " + param.value + " " + responseDTO.terminal_info;
                                    break;
                                case string name when string.Compare(name, PosApi.POS_DEBIT_NUMBER, StringComparison.OrdinalIgnoreCase) == 0:
                                    // All six totals fields are parsed as uint, so a non-numeric
                                    // or negative total ends the read with the Exception result.
                                    responseDTO.totals_debit_num = uint.Parse(param.value);
                                    break;
                                case string name when string.Compare(name, PosApi.POS_DEBIT_AMOUNT, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.totals_debit_amt = uint.Parse(param.value);
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CREDIT_NUMBER, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.totals_credit_num = uint.Parse(param.value);
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CREDIT_AMOUNT, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.totals_credit_amt = uint.Parse(param.value);
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CANCELLED_NUMBER, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.totals_cancelled_num = uint.Parse(param.value);
                                    break;
                                case string name when string.Compare(name, PosApi.POS_CANCELLED_AMOUNT, StringComparison.OrdinalIgnoreCase) == 0:
                                    responseDTO.totals_cancelled_amt = uint.Parse(param.value);
                                    break;
                                // Any name not matched above is kept in AdditionalProperties, and
                                // a repeated name keeps its latest value. The BREAK handling below
                                // reads its message keys from here.
                                default:
                                    try
                                    {
                                        Log.Fatal($"Unsupport key \"{param.name}\"; value = \"{param.value}\"");


                                        // Checking the key first avoids the exception Add would
                                        // throw for a duplicate name. The try still logs any other
                                        // failure without ending the loop.
                                        if (responseDTO.AdditionalProperties.ContainsKey(param.name))
                                        {
                                            responseDTO.AdditionalProperties[param.name] = param.value;
                                        }
                                        else
                                        {
                                            responseDTO.AdditionalProperties.Add(param.name, param.value);
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Fatal(e.Message);
                                    }
                                    break;
                            }
                        } // end for each parameter

                    Log.Information("\n");
                    } // end if have a response

                    else if (response == PosApi.Response.ERROR)
                        Log.Information("ERROR: Zero response code!\n");
                    
                } while (response == PosApi.Response.MESSAGE || response == PosApi.Response.TIMEOUT || response == PosApi.Response.DONE);

                // have a normal response
                switch (response)
                {
                    // After the loop, the last response code decides the Result. Only CONFIRM and
                    // DONE set success to true on the DTO.
                    case PosApi.Response.ERROR:
                        result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.Error),       error = POSCode.Description(POSCode.Status.Error, "en")??"", result = baseResponseDTO});
                        break;
                    case PosApi.Response.BREAK:
                        // A break gives the terminal's own "title: body" text when the break-flag
                        // parameter parses to 1. Otherwise the generic Break description is used.
                        string breakMessage = string.Empty;

                        if (responseDTO.AdditionalProperties.ContainsKey(PosApi.POS_MSG_BREAK))
                        {
                            int resBreak = 0;

                            // The flag was stored under its raw name, so it is found here only if
                            // that name matches POS_MSG_BREAK exactly, including case.
                            if (int.TryParse(responseDTO.AdditionalProperties[PosApi.POS_MSG_BREAK].ToString(), out resBreak))
                            {
                                if(resBreak == 1)
                                {
                                    // Both the title and the body must be present. If either key
                                    // is missing, the indexer throws and the outer catch returns
                                    // the Exception result.
                                    breakMessage = responseDTO.AdditionalProperties[PosApi.POS_MSG_TITLE].ToString() + ": " + responseDTO.AdditionalProperties[PosApi.POS_MSG_BODY].ToString();
                                }
                            }
                        }


                        // The break message replaces the generic description only when it is not
                        // empty.
                        result = Result.Fail<ErrorResponse>(new ErrorResponse { code = POSCode.Code(POSCode.Status.Break), error = (breakMessage.IsNullOrEmpty() ? POSCode.Description(POSCode.Status.Break, "en") : breakMessage )??"", result = baseResponseDTO });
                        break;
                    case PosApi.Response.TIMEOUT:
                        result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.TimedOut), error = POSCode.Description(POSCode.Status.TimedOut, "en")??"", result = baseResponseDTO});
                        break;
                    // CONFIRM returns Ok with the filled DTO and success set to true.
                    case PosApi.Response.CONFIRM:
                        baseResponseDTO.success = true;
                        result                  = Result.Ok(baseResponseDTO);
                        break;
                    case PosApi.Response.DECLINE:
                        result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.Decline),   error = POSCode.Description(POSCode.Status.Decline, "en")??"", result = baseResponseDTO});
                        break;
                    case PosApi.Response.MESSAGE:
                        result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.Message),   error = POSCode.Description(POSCode.Status.Message, "en")??"", result = baseResponseDTO});
                        break;
                    // No Result is built for REQUEST, so result stays null and null is returned to
                    // RunCommand's caller.
                    case PosApi.Response.REQUEST:
                        //Request answer only for sale answer
                        break;
                    case PosApi.Response.DONE:
                        baseResponseDTO.success = true;
                        result                  = Result.Ok(baseResponseDTO);
                        break;
                    case PosApi.Response.KEEPALIVE:
                        result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.KeepAlive), error = POSCode.Description(POSCode.Status.KeepAlive, "en")??"", result = baseResponseDTO});
                        break;
                    case PosApi.Response.WRONGMAC:
                        result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.WrongMAC),   error = POSCode.Description(POSCode.Status.WrongMAC, "en")??"", result = baseResponseDTO});
                        break;
                    default:
                        // An unrecognised code is appended to the error text, so the raw response
                        // value shows up in the message.
                        result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown), error = (POSCode.Description(POSCode.Status.ResultCodeIsUnknown, "en")+$" => {response}")??"", result = baseResponseDTO});
                        break;
                }
                
            }
            catch (Exception e)
            {
                // The full exception is logged. The failure Result still carries the partly filled
                // DTO, and the exception message is appended to the generic Exception description.
                Log.Fatal(e, e.Message);
                
                result = Result.Fail<ErrorResponse>(new ErrorResponse {code = POSCode.Code(POSCode.Status.Exception), error = (POSCode.Description(POSCode.Status.Exception, "en") + " => " + e.Message), result = baseResponseDTO});
            }

            return result;
        }
    }

    /// <summary>
    /// One name/value pair for posSet. Both parts default to empty strings, not null.
    /// </summary>
    public class Parameter
    {
        public string name { get; set; } = string.Empty;

        public string value { get; set; } = string.Empty;
    }
    
    /// <summary>
    /// Ordered list of parameters that SetCommandParameters applies one by one. It starts as an
    /// empty list, and an empty list makes RunCommand skip the setting step.
    /// </summary>
    public class Parameters  
    {
        public List<Parameter> values = new List<Parameter>();
    }

    /// <summary>
    /// Holds one answer dictionary from string keys to string values. Unlike Params, it starts as
    /// an empty dictionary rather than null.
    /// </summary>
    public class Answer  
    {
        public Dictionary<string, string> answer { get; set; } = new Dictionary<string, string>();
    }
}
