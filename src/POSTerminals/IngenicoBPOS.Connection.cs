/*
 * Opens the payment terminal's communication channel in the configured mode and turns the outcome
 * into a response object. OpenConnect rejects a missing terminal driver, then calls
 * CommOpenByType. On failure it uses a mapped status, or builds text from the terminal's last
 * error fields. CommOpenByType closes any current channel, opens a serial, auto-detected or TCP
 * link, and takes success from ReturnValues.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using static POSServer.Interface.POSCode;

namespace POSServer.POSTerminals
{
    public partial class IngenicoBPOS : POSInterfaceBase
    {
        private bool OpenConnect(out BaseResponseDTO response)
        {
            response = new BaseResponseDTO();
            if (POSTerminal == null)
            {
                response.success = false;
                response.code = Code(Status.DriverNotRegistered);
                response.error = Description(Status.DriverNotRegistered, "en");
            }
            else
            {
                if (CommOpenByType(config.mode))
                {
                    response.success = true;
                    return response.success;
                }
                else
                {
                    response.success = false;
                    Status status = getStatusCode();
                    // With no mapped status, the text is raw terminal data, e.g. LastErrorCode 4,
                    // ResponseCode 05 and a blank description give "ResponseCode=05 : Unknown
                    // error".
                    if (status == Status.None)
                    {
                        response.code = Code(Status.ResultCodeIsUnknown);
                        response.error = (POSTerminal.LastErrorCode == 4 ? $"ResponseCode={POSTerminal.ResponseCode}" : $"ErrorCode={POSTerminal.LastErrorCode}") + " " + (string.IsNullOrWhiteSpace(POSTerminal.LastErrorDescription) ? ": Unknown error" : $": {POSTerminal.LastErrorDescription}");
                    }
                    else
                    {
                        response.code = Code(status);
                        response.error = Description(status, "en");
                    }
                }
            }

            return response.success;
        }

        private bool CommOpenByType(string typeConn)
        {
            // Set before the null check, so the flag follows the mode even without a driver;
            // matching ignores case.
            isEthConnected = typeConn.ToLower().Contains("commopentcp");
            if (POSTerminal == null)
                return false;
            Serilog.Log.Information("Start run command \"CommOpen\"");
            // Closing first keeps an earlier channel from staying open when reopening.
            POSTerminal.CommClose();
            switch (typeConn.ToLower())
            {
                case "commopen":
                    Console.WriteLine($"CommOpen({config.serialPort}, {config.baudrate})");
                    // The port value is passed as uint on win_x86 and as string elsewhere.
                    if (OS == OSFamily.win_x86)
                        POSTerminal.CommOpen((uint)config.serialPort, config.baudrate);
                    else
                        POSTerminal.CommOpen((string)config.serialPort, config.baudrate);
                    break;
                case "commopenauto":
                    POSTerminal.CommOpenAuto(config.baudrate);
                    break;
                case "commopentcp":
                    POSTerminal.CommOpenTCP(config.ip, config.portIP.ToString());
                    break;
                // An unknown mode skips ReturnValues, so OpenConnect falls back to getStatusCode
                // for the error.
                default:
                    return false;
            }

            return ReturnValues().success;
        }
    }
}
