/*
 * Opens the payment terminal's communication link for this partial class. OpenConnect first checks
 * that a terminal object exists, then CommOpenByType closes any current link and opens a serial,
 * auto-detected or TCP link chosen by config.mode. When opening fails, OpenConnect copies the
 * terminal's last error code and description into the response.
 */
using System;
using POSSrv;
using POSSrv.Interface;
using Serilog;
using System.ServiceProcess;
using System.Text.Json;

namespace POSSrv
{
    public partial class Ingenico_Desk3200 : IPOSInterface
    {
        private bool OpenConnect(out BaseResponseDTO response)
        {
            response = new BaseResponseDTO();

            // With no terminal object, the result is DriverNotRegistered, with its English
            // description.
            if (POSTerminal == null)
            {
                response.success = false;
                response.code = POSCode.Code(POSCode.Status.DriverNotRegistered);
                response.error = POSCode.Description(POSCode.Status.DriverNotRegistered, "en");
                return response.success;
            }

            if (CommOpenByType(config.mode) == true)
            {
                response.success = true;
            }
            else
            {
                response.success = false;
                response.code = POSTerminal.LastErrorCode;
                response.error = POSTerminal.LastErrorDescription;
            }

            return response.success;
        }

        private bool CommOpenByType(string typeConn)
        {
            if (POSTerminal == null) return false;
            Log.Information("Start run command \"CommOpen\"");

            // Any open link is closed first, so each call starts a new connection.
            POSTerminal.CommClose();

            // The mode is matched case-insensitively, and an unknown mode returns false before
            // ReturnValues runs.
            switch (typeConn.ToLower())
            {
                case "commopen":
                    Console.WriteLine($"CommOpen({config.serialPort}, {config.baudrate})");

                    // serialPort is passed as a number on win_x86 and as a string on other
                    // systems.
                    if (OS == OSFamily.win_x86)
                    {
                        POSTerminal.CommOpen((uint)config.serialPort, config.baudrate);
                    }
                    else
                    {
                        POSTerminal.CommOpen((string)config.serialPort, config.baudrate);
                    }
                    break;
                case "commopenauto":
                    POSTerminal.CommOpenAuto(config.baudrate);
                    break;
                case "commopentcp":
                    POSTerminal.CommOpenTCP(config.ip, config.portIP);
                    break;
                default:
                    return false;
            }

            // The outcome of the open call is read back through ReturnValues.
            var stat = ReturnValues();
            return stat.success;
        }
    }

}
