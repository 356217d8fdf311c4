/*
 * Turns the payment terminal's last result codes into one POSCode.Status value for the rest of the
 * server. A three-level switch does the work: LastErrorCode on POSTerminal picks connection-level
 * errors. Only error code 4 looks deeper, at ResponseCode. Only ResponseCode 0 looks at
 * LastStatMsgCode, which reports progress inside a transaction. The isEthConnected flag decides
 * whether link failures count as Ethernet or serial-port errors. Any code with no mapping is
 * logged at Fatal level, and the result stays None.
 */
using POSServer.Interface;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Xml.Serialization;
using System.Runtime.CompilerServices;

using System.Security.Cryptography;
namespace POSServer.POSTerminals
{
    public partial class IngenicoBPOS : POSInterfaceBase
    {
        /// <summary>
        /// Reads the terminal's current code properties at call time, so it reflects the last
        /// operation only if called after that operation has finished updating them. Both the raw
        /// codes and the chosen status are logged on every call.
        /// </summary>
        private POSServer.Interface.POSCode.Status getStatusCode()
        {
            Log.Information($"getStatusCode(): ResponseCode={POSTerminal.ResponseCode}, LastErrorCode={POSTerminal.LastErrorCode}");

            // None is the fallback result. It is returned unchanged both for success (error code
            // 0) and for every unmapped code, so callers cannot tell those two cases apart from
            // the return value alone.
            POSServer.Interface.POSCode.Status status = POSServer.Interface.POSCode.Status.None;

            // Casting to int means any error code outside 0 to 4, including negative values, falls
            // to the default branch at the bottom.
            switch ((int)POSTerminal.LastErrorCode)
            {
                //Success
                case 0:
                    // Success deliberately leaves status as None; no dedicated success status is
                    // produced here.
                    break;
                case 1:
                    // The same raw code maps to two statuses depending on the link in use. For
                    // example, with isEthConnected true it gives EthConnectionError, and over
                    // serial it gives SerialPortOpenError.
                    status = isEthConnected ? POSServer.Interface.POSCode.Status.EthConnectionError : POSServer.Interface.POSCode.Status.SerialPortOpenError;
                    break;
                case 2:
                    // Same link-dependent split as code 1, but the serial case reports a timeout
                    // instead of an open failure.
                    status = isEthConnected ? POSServer.Interface.POSCode.Status.EthConnectionError : POSServer.Interface.POSCode.Status.SerialPortTimeout;
                    break;
                case 3:
                    status = POSServer.Interface.POSCode.Status.ConnectionRefused;
                    break;
                case 4:
                    // Error code 4 means the terminal did reply, so its ResponseCode is inspected
                    // to find out what it reported.
                    switch ((ulong)POSTerminal.ResponseCode)
                    {
                        case 0:
                            // A ResponseCode of 0 carries no error, so the status message code is
                            // used instead to report the transaction's current stage.
                            switch ((ulong)POSTerminal.LastStatMsgCode)
                            {
                                case 0:
                                    // Status message 0 maps to an explicit
                                    // StatusCodeIsNotAvailable rather than None, so callers can
                                    // tell "no status yet" from "unknown code".
                                    status = POSServer.Interface.POSCode.Status.StatusCodeIsNotAvailable;
                                    break;
                                case 1:
                                    status = POSServer.Interface.POSCode.Status.CardWasRead;
                                    break;
                                case 2:
                                    status = POSServer.Interface.POSCode.Status.UsedChipCard;
                                    break;
                                case 3:
                                    status = POSServer.Interface.POSCode.Status.AuthorizationInProgress;
                                    break;
                                case 4:
                                    status = POSServer.Interface.POSCode.Status.WaitingForCashierAction;
                                    break;
                                case 5:
                                    status = POSServer.Interface.POSCode.Status.PrintingReceipt;
                                    break;
                                case 6:
                                    status = POSServer.Interface.POSCode.Status.PinEntryIsNeeded;
                                    break;
                                case 7:
                                    status = POSServer.Interface.POSCode.Status.CardWasRemoved;
                                    break;
                                case 8:
                                    status = POSServer.Interface.POSCode.Status.EMVMultiAids;
                                    break;
                                case 9:
                                    status = POSServer.Interface.POSCode.Status.WaitingForCard;
                                    break;
                                case 10:
                                    status = POSServer.Interface.POSCode.Status.InProgress;
                                    break;
                                case 11:
                                    status = POSServer.Interface.POSCode.Status.CorrectTransaction;
                                    break;
                                case 12:
                                    status = POSServer.Interface.POSCode.Status.PinInputWaitKey;
                                    break;
                                case 13:
                                    status = POSServer.Interface.POSCode.Status.PinInputBackspacePressed;
                                    break;
                                case 14:
                                    status = POSServer.Interface.POSCode.Status.PinInputKeyPressed;
                                    break;
                                default:
                                    // An unmapped status message code leaves status as None.
                                    // Building the log text reads terminal properties, so the
                                    // try/catch logs any exception from that step instead of
                                    // letting it escape the method.
                                    try
                                    {
                                        Log.Fatal($"Unsupport state message code \"({POSTerminal.LastStatMsgCode}) {((string.IsNullOrWhiteSpace(POSTerminal.LastStatMsgDescription)) ? "" : POSTerminal.LastStatMsgDescription)}\"");
                                    }
                                    catch (Exception e)
                                    {
                                        Log.Fatal(e.Message);
                                    }
                                    break;
                            }
                            break;
                        // Response codes 1000 through 1008 each map one-to-one to a named error
                        // status, as the inline names show.
                        case 1000:  //ERROR_EXCEPTION
                            status = POSServer.Interface.POSCode.Status.Exception;
                            break;
                        case 1001:  //ERROR_TRANSACTION_CANCELED_BY_USER
                            status = POSServer.Interface.POSCode.Status.TransactionCanceledByUser;
                            break;
                        case 1002:  //ERROR_EMV_DECLINE
                            status = POSServer.Interface.POSCode.Status.EMVDecline;
                            break;
                        case 1003:  //ERROR_TRANSACTION_LOG_IS_FULL
                            status = POSServer.Interface.POSCode.Status.TransactionLogIsFull;
                            break;
                        case 1004:  //ERROR_NO_CONNECTION_WITH_HOST
                            status = POSServer.Interface.POSCode.Status.NoConnectionWithHost;
                            break;
                        case 1005:  //ERROR_NO_PAPER_IN_PRINTER
                            status = POSServer.Interface.POSCode.Status.NoPaperInPrinter;
                            break;
                        case 1006:  //ERROR_CRYPTO_KEYS
                            status = POSServer.Interface.POSCode.Status.ErrorCryptoKeys;
                            break;
                        case 1007:  //ERROR_CARD_READER_IS_NOT_CONNECTED
                            status = POSServer.Interface.POSCode.Status.CardReaderIsNotConnected;
                            break;
                        case 1008:  //ERROR_TRANSACTION_IS_ALREADY_COMPLETE
                            status = POSServer.Interface.POSCode.Status.TransactionIsAlreadyComplete;
                            break;
                        // An unmapped response code is logged together with LastErrorDescription,
                        // not the status message text, and status stays None.
                        default:
                            try
                            {
                                Log.Fatal($"Unsupport response code \"({POSTerminal.ResponseCode}) {((string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) ? "" : POSTerminal.LastErrorDescription)}\"");
                            }
                            catch (Exception e)
                            {
                                Log.Fatal(e.Message);
                            }
                            break;
                    }
                    break;
                // This covers every LastErrorCode other than 0 to 4. Status stays None, and the
                // code is logged with its description when one is present.
                default:
                    try
                    {
                        Log.Fatal($"Unsupport error code \"({POSTerminal.LastErrorCode}) {((string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription)) ? "" : POSTerminal.LastErrorDescription)}\"");
                    }
                    catch (Exception e)
                    {
                        Log.Fatal(e.Message);
                    }
                    break;
            }
            // The chosen status is logged just before it is returned, so each log entry pairs the
            // raw codes above with their mapped result.
            Log.Information("Status: " + status.ToString());
            return status;
        }
    }
}
