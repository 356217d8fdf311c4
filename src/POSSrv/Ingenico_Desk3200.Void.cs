/*
 * Voids an earlier card transaction on the terminal. It checks the request, opens the connection
 * in the configured mode, sends the void with the invoice number and merchant id, and turns the
 * terminal's outcome into a BaseResponseDTO. On failure it reports the status-message fields when
 * set, else the error fields, then cancels the pending operation. The connection is closed after
 * any attempt that opened it.
 */
using POSSrv.Interface;
using System;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using Serilog;

namespace POSSrv
{
    public partial class Ingenico_Desk3200 : IPOSInterface
    {
        public BaseResponseDTO Void(PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");

            BaseResponseDTO response = new BaseResponseDTO();

            if (value == null)
            {
                response.success = false;
                response.code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty);
                response.error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en");
                return response;
            }
            else
            {
                if (CommOpenByType(config.mode))
                {
                    try
                    {
                        // byte.Parse throws if merchant_id is not a whole number from 0 to 255
                        // (for example "300"); the catch below reports that exception's HResult
                        // and message.
                        POSTerminal.Void(value.invoicenum, byte.Parse(value.merchant_id));
                        BaseResponseDTO returned = ReturnValues();
                        if (returned.success == true)
                        {
                            response.success = true;
                            response.code = POSTerminal.LastErrorCode;
                            response.result = returned.result;
                        }
                        else
                        {
                            response.success = false;

                            // A status-message code of 0 sends the error code and description
                            // instead; any other value reports the status message itself. Null
                            // descriptions become empty strings.
                            if (POSTerminal.LastStatMsgCode == 0)
                            {
                                response.code = POSTerminal.LastErrorCode;
                                response.error = POSTerminal.LastErrorDescription == null ? string.Empty : POSTerminal.LastErrorDescription;
                            }
                            else
                            {
                                response.code = POSTerminal.LastStatMsgCode;
                                response.error = POSTerminal.LastStatMsgDescription == null ? string.Empty : POSTerminal.LastStatMsgDescription;
                            }

                            // Cancel runs before CommClose so the terminal does not stay in the
                            // failed void.
                            POSTerminal.Cancel();
                        }
                    }
                    catch (Exception ex)
                    {
                        response.success = false;
                        response.code = ex.HResult;
                        response.error = ex.Message;
                    }

                    POSTerminal.CommClose();
                }
                else
                {
                    response.success = false;
                    // When opening fails, the error fields left by that open attempt are returned
                    // as they are.
                    response.code = POSTerminal.LastErrorCode;
                    response.error = POSTerminal.LastErrorDescription;
                }

                return response;
            }
        }
    }
}
