/*
 * Checks that the Ingenico terminal answers a ping by opening a connection in the configured mode,
 * pinging, reading the result and closing again. When something fails, the error code and text
 * come from a mapped status if one exists. Otherwise they come from the terminal's raw error code
 * or response code. The caller gets either a plain success or a failed Result carrying the
 * response.
 */
using POSServer.Interface;
using System;
using Newtonsoft.Json;
using Serilog;

namespace POSServer.POSTerminals
{
    public partial class IngenicoBPOS : POSInterfaceBase
    {
        public override Result Ping()
        {
            Log.Information("Start run command \"Ping\"");
            if (POSTerminal == null)
            {
                // No connection is attempted when no terminal object is registered.
                return Result.Fail<DeviceDTO>("Driver not registered");
            }

            var response = new BaseResponseDTO();
            
            // Connect
            if (CommOpenByType(config.mode))
            {                
                // The ping's outcome is read afterwards through ReturnValues and the terminal's
                // last-error properties, not from a return value.
                POSTerminal.Ping();

                var result = ReturnValues();
                response.success = result.success;
                response.result = result.result;
                if (!result.success)
                {
                    POSServer.Interface.POSCode.Status status = getStatusCode();
                    if (status == POSServer.Interface.POSCode.Status.None)
                    {
                        response.code = POSServer.Interface.POSCode.Code(POSServer.Interface.POSCode.Status.ResultCodeIsUnknown);
                        // When LastErrorCode is 4, the terminal's ResponseCode is reported
                        // instead. For example, code 4 with an empty description gives
                        // "ResponseCode=X : Unknown error".
                        response.error = $"{(POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}")} {(String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": Unknown error" : $": {POSTerminal.LastErrorDescription}")}";
                    } else
                    {
                        response.code = POSServer.Interface.POSCode.Code(status);
                        response.error = POSServer.Interface.POSCode.Description(status, "en");
                        if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                            response.error = string.Format("{0}. {1}", response.error, POSTerminal.LastErrorDescription);
                    }
                }

                // The connection is closed only on this branch, where opening succeeded.
                POSTerminal.CommClose();
            }
            else
            {
                // Opening failed, so the same error mapping is applied to whatever state the
                // failed open left on the terminal.
                response.success = false;
                POSServer.Interface.POSCode.Status status = getStatusCode();
                if (status == POSServer.Interface.POSCode.Status.None)
                {
                    response.code = POSServer.Interface.POSCode.Code(POSServer.Interface.POSCode.Status.ResultCodeIsUnknown);
                    response.error = $"{(POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}")} {(String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": Unknown error" : $": {POSTerminal.LastErrorDescription}")}";
                }
                else
                {
                    response.code = POSServer.Interface.POSCode.Code(status);
                    response.error = POSServer.Interface.POSCode.Description(status, "en");
                    if (!String.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription))
                        response.error = string.Format("{0}. {1}", response.error, POSTerminal.LastErrorDescription);
                }
            }
            if (!response.success)
            {
                return Result.Fail<BaseResponseDTO>(response);
            }
            // A success returns no response data.
            return Result.Ok();
        }
    }
}
