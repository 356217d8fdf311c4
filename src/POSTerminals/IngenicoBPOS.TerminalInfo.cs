/*
 * Queries an Ingenico terminal for its information and turns the outcome into a Result for the POS
 * server. GetTerminalInfo checks that the terminal object exists, opens communication according to
 * config.mode, sends the info request, and wraps the values from ReturnValues in a success
 * response. On any failure it maps getStatusCode to an error response, or builds a message from
 * the terminal's last error fields when no status matches. GetAcquirers logs its start and returns
 * a dictionary.
 */
using Serilog;
using System.Linq.Expressions;
using POSServer.Interface;
using System.Collections.Generic;

namespace POSServer.POSTerminals
{
    public partial class IngenicoBPOS : POSInterfaceBase
    {
        /*
         * *********************************************************************
         * *************** GetTerminalInfo *************************************
         * *********************************************************************
         */
        public override Result GetTerminalInfo()
        {
            Log.Information("Start run command \"GetTerminalInfo\"");
            // A null POSTerminal means no driver is registered, so the call fails before any
            // communication is tried.
            if (POSTerminal == null)
                return Result.Fail(new ErrorResponse{ success = false,
                    code = POSCode.Code(POSCode.Status.DriverNotRegistered),
                    error = POSCode.Description(POSCode.Status.DriverNotRegistered, "en") });

            if (CommOpenByType(config.mode))
            {
                Result result;
                POSTerminal.POSGetInfo();
                var res = ReturnValues();

                if (res.success)
                {
                    result = Result.Ok(new BaseResponseDTO
                                    {
                                        success = res.success,
                                        result = res.result
                                    });
                }
                else
                {
                    // A known status becomes its code and English description, the same mapping
                    // used on the open-failure path below.
                    POSCode.Status statusCode = getStatusCode();
                    // With no known status, the text is built from the raw error fields, and a
                    // LastErrorCode of 4 shows ResponseCode instead. For example, LastErrorCode 7
                    // with a blank description gives "ErrorCode=7 : Unknown error".
                    if (statusCode == POSCode.Status.None)
                        result = Result.Fail(new ErrorResponse{   success = false,
                                 code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown),
                                 error = (POSTerminal.LastErrorCode == 4 ?
                                            "ResponseCode=" + POSTerminal.ResponseCode :
                                            "ErrorCode=" + POSTerminal.LastErrorCode) +
                                         " " +
                                         (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ?
                                            ": Unknown error" : ": " + POSTerminal.LastErrorDescription)});
                    else
                        result = Result.Fail(new ErrorResponse{ success = false,
                                           code = POSCode.Code(statusCode), error = POSCode.Description(statusCode, "en")});
                }

                // The connection is closed on both the success and failure branches, after the
                // response has been built from the terminal's fields.
                POSTerminal.CommClose();
                return result;
            }

            // This path runs when CommOpenByType returns false, and CommClose is not called on it.
            POSCode.Status status = getStatusCode();
            if (status == POSCode.Status.None)
                return Result.Fail(new ErrorResponse{   success = false,
                        code = POSCode.Code(POSCode.Status.ResultCodeIsUnknown),
                        error = (POSTerminal.LastErrorCode == 4 ?
                                    "ResponseCode=" + POSTerminal.ResponseCode :
                                    "ErrorCode=" + POSTerminal.LastErrorCode) +
                                " " +
                                (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ?
                                ": Unknown error" : ": " + POSTerminal.LastErrorDescription)});
            else
                return Result.Fail(new ErrorResponse{ success = false,
                                    code = POSCode.Code(status), error = POSCode.Description(status, "en")});
        }

        public override Dictionary<int, string> GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");
            // Nothing is added, so callers always get an empty dictionary.
            var acquirers = new Dictionary<int, string>();

            return acquirers;
        }
    }
}
