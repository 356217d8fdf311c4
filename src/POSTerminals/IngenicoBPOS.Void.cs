/*
 * Carries out a void of a terminal operation by invoice number and reports the outcome as a
 * BaseResponseDTO. Void rejects a null request, opens the link to the terminal in the configured
 * mode, sends the void command, then reads the reply through ReturnValues. Failures are turned
 * into a code and text from getStatusCode, or from the terminal's raw error fields when no status
 * is known. The connection is closed after the command and reply handling, whether they succeeded
 * or threw, and is only closed if it was opened.
 */
using System;
using System.Linq.Expressions;
using Serilog;

namespace POSServer.POSTerminals
{
    public partial class IngenicoBPOS : POSTerminals.POSInterfaceBase
    {
        //
        // Summary:
        //     Отмена операции по номеру чека.
        //
        // Parameters:
        //   value:
        //     Параметры запроса.
        //
        // Returns:
        //     Результат выполнения команды отмены.
        public override Models.BaseResponseDTO Void(Models.PerformVoidDTO value)
        {
            Log.Information("Start run command \"Void\"");
            var response = new Models.BaseResponseDTO();

            // A null request ends the call before any terminal connection is attempted.
            if(value is null)
            {
                response.success = false;
                response.code = Interface.POSCode.Code(Interface.POSCode.Status.ValueIsNullOrEmpty);
                response.error = Interface.POSCode.Description(Interface.POSCode.Status.ValueIsNullOrEmpty, "en");
                return response;
            }

            if(CommOpenByType(config.mode))//Установка связи
            {
                try
                {
                    // merchant_id must parse as a number from 0 to 255; a null, non-numeric or
                    // larger value such as "300" throws, and the catch below reports it as code
                    // 500.
                    POSTerminal.Void(value.invoicenum, byte.Parse(value.merchant_id));

                    var returned = ReturnValues();
                    if(returned.success)
                    {
                        response.success = true;
                        // On success the code is whatever LastErrorCode the terminal left, not a
                        // code from POSCode.
                        response.code = POSTerminal.LastErrorCode;
                        response.result = returned.result;
                    }
                    else
                    {
                        response.success = false;
                        Interface.POSCode.Status statusCode = getStatusCode();

                        if(statusCode == Interface.POSCode.Status.None)
                        {
                            response.code = Interface.POSCode.Code(Interface.POSCode.Status.ResultCodeIsUnknown);
                            // The error text names the raw ErrorCode unless LastErrorCode is 4,
                            // when ResponseCode is shown instead; for example LastErrorCode 2 with
                            // a blank description gives "ErrorCode=2 : Unknown error".
                            response.error = $"{(POSTerminal.LastErrorCode != 4 ? $"ErrorCode={POSTerminal.LastErrorCode}" : $"ResponseCode={POSTerminal.ResponseCode}")} {(!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown error")}";
                        }
                        else
                        {
                            response.code = Interface.POSCode.Code(statusCode);
                            response.error = Interface.POSCode.Description(statusCode, "en");

                            if(!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                            {
                                // The terminal's own description, if any, is appended after the
                                // mapped English description.
                                response.error = $"{response.error}. {POSTerminal.LastErrorDescription}";
                            }
                        }

                        response.msg = response.error;

                        // Cancel is sent only after a failed reply, while the connection is still
                        // open.
                        POSTerminal.Cancel();//Прерывание текущей команды
                    }
                }
                catch(Exception ex)
                {
                    // Any exception from the command or reply handling, including parse errors,
                    // becomes code 500 with its HResult and message.
                    response.success = false;
                    response.code = 500;
                    response.error = $"{ex.HResult} : {ex.Message}";
                    response.msg = response.error;
                }

                // This runs after both the try and the catch, so the connection opened above is
                // closed on every path through them.
                POSTerminal.CommClose();//Закрытие связи
            }
            else
            {
                response.success = false;
                // When the connection could not be opened, the same error mapping is used, but no
                // Cancel or CommClose is sent.
                Interface.POSCode.Status statusCode = getStatusCode();

                if(statusCode == Interface.POSCode.Status.None)
                {
                    response.code = Interface.POSCode.Code(Interface.POSCode.Status.ResultCodeIsUnknown);
                    response.error = $"{(POSTerminal.LastErrorCode != 4 ? $"ErrorCode={POSTerminal.LastErrorCode}" : $"ResponseCode={POSTerminal.ResponseCode}")} {(!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? $": {POSTerminal.LastErrorDescription}" : ": Unknown error")}";
                }
                else
                {
                    response.code = Interface.POSCode.Code(statusCode);
                    response.error = Interface.POSCode.Description(statusCode, "en");

                    if(!string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                    {
                        response.error = $"{response.error}. {POSTerminal.LastErrorDescription}";
                    }
                }

                response.msg = response.error;
            }

            return response;
        }
    }
}
