/*
 * Wraps an Ingenico BPOS1 payment-terminal driver behind a single dynamic object, choosing the
 * driver at construction by platform: a registered COM class on Windows, or a native
 * shared-library client on Unix and macOS. The device constructor first copies connection settings
 * from the device configuration, then CreateObject loads the driver and switches on driver
 * logging. Failures from either creation path are written to lastValidationError, and the
 * constructors throw its message. WaitResponse and HookLastStatMsgCode then poll the driver's last
 * result and status code until a condition holds or the time limit passes.
 */
using Serilog;

namespace POSServer.POSTerminals
{
    public partial class IngenicoBPOS : POSInterfaceBase
    {
        /// <summary>
        /// Held as dynamic so the COM object and the Linux client can be called through the same
        /// member names; a missing member fails only at run time.
        /// </summary>
        private dynamic POSTerminal;
        private OSFamily OS = OSFamily.unknown;
        public string id { get; set; } = string.Empty;
        /// <summary>
        /// The creation methods fill this on failure, and the constructors throw its msg.
        /// </summary>
        public ValidationError lastValidationError = new ValidationError();
        private Config config = new Config();
        public bool connected { get; set; } = false;
        private bool breakCurrentCommand { get; set; } = false;
        private int TimeOut = 90;
        private bool isEthConnected = false;
        private bool isConfirmEnabled = false;

        public IngenicoBPOS() 
        {
            // Only the port is set here, so the connection mode stays at the Config default.
            config.portIP = 3000;
            if(!CreateObject()) throw new Exception(lastValidationError.msg);
        }
                
        public IngenicoBPOS(DeviceDTO deviceConfig)
        {
            id = deviceConfig.id;
            // Confirmation is on for every protocol except BPOS1_NO_CONFIRM.
            isConfirmEnabled = deviceConfig.protocol != ProtocolType.BPOS1_NO_CONFIRM;
            switch(deviceConfig.properties)
            {
                case TCPConnectProperties properties:
                    config.mode = "commopentcp";
                    config.ip = properties.host;
                    config.portIP = properties.port;
                    break;

                case RS232ConnectProperties properties:
                    // Serial port 0 selects automatic port detection; any other number opens that
                    // port.
                    config.mode = properties.port == 0 ? "commopenauto" : "commopen";
                    config.serialPort = properties.port;
                    break;

                case LinuxRS232ConnectProperties properties:
                    // On Linux the port is a device name string, and a blank or whitespace name
                    // selects automatic detection.
                    config.mode = string.IsNullOrWhiteSpace(properties.port) ? "commopenauto" : "commopen";
                    config.serialPort = properties.port;
                    break;

                // Other property types leave config at its defaults.
                default:
                    break;
            }
            if(!CreateObject()) throw new Exception(lastValidationError.msg);
        }

        ~IngenicoBPOS()
        {
            // This only drops the reference; when the driver object is actually released is up to
            // the runtime.
            if(POSTerminal != null) POSTerminal = null;
        }

        private bool CreateObject()
        {
            bool result = false;

            try
            {
                Log.Information($"Get type platform");
                OperatingSystem os = Environment.OSVersion;
                // .NET reports Linux as PlatformID.Unix, so Linux and macOS both take the
                // shared-library path.
                switch (os.Platform)
                {
                    case PlatformID.Win32S:
                    case PlatformID.Win32Windows:
                    case PlatformID.Win32NT:
                        OS = OSFamily.win_x86;
                        result=CreateObjectWindows();
                        break;

                    case PlatformID.Unix:
                    case PlatformID.MacOSX:
                        OS = OSFamily.linux_x86_64;
                        result=CreateObjectLinux();
                        break;

                    // Any other platform value still tries the Windows driver, and the Fatal entry
                    // is written whatever that attempt returns.
                    default:
                        // Not Suported:
                        OS = OSFamily.win_x86;
                        result=CreateObjectWindows();
                        Log.Fatal("Unsupport OS > "+os.Platform.ToString());
                        break;
                }

                if(result)
                {
                    // The byte casts make the dynamic call bind with byte arguments rather than
                    // int.
                    POSTerminal.SetErrorLang((byte)1);
                    // The yyyyMMdd_HHmmss stamp gives each created object its own log file, unless
                    // two are created within the same second.
                    POSTerminal.useLogging((byte)1,Path.Combine(Program.Consts[defConsts.pathLogs],"ingenico_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".log"));
                }
            }
            catch(Exception ex)
            {
                // If the setup calls above throw after creation succeeded, result is still true,
                // so only the message records the error.
                lastValidationError.msg = ex.Message;
                Log.Fatal("Fatal: "+ex.Message);
            }
            return result;
        }


        private bool CreateObjectWindows()
        {
            Log.Information($"Load protocol driver for Windows ...");
            // GetTypeFromProgID returns null when the ProgID is not registered on the machine.
            Type? type = Type.GetTypeFromProgID("ECRCommX.BPOS1Lib");
            if(type == null){
                lastValidationError.msg = "Driver ECRCommX.BPOS1Lib not installed.";
                lastValidationError.type = "driver";
                return false;
            }
            try
            {
                POSTerminal = Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex,ex.Message);
                lastValidationError.msg = ex.Message;
                lastValidationError.type = "driver";
                return false;
            }
            return true;
        }

        private bool CreateObjectLinux()
        {
            Log.Information($"Load protocol driver for Linux ...");
            bool result = false;
            string pathLib = "libcBPOSLib.so";
            POSTerminal = new Ingenico_linux.CBPOSClient(pathLib);
            Console.WriteLine(string.Format("initializeStatus => {0}", POSTerminal.initializeStatus));
            // Only an initializeStatus of zero counts as success; any other value goes into the
            // error message.
            if (POSTerminal.initializeStatus == 0) {
                result = true;
            }
            else lastValidationError.msg = $"Driver {pathLib} is not initialized: initializeStatus={POSTerminal.initializeStatus}";
            return result;
        }

        /// <summary>
        /// Last finished operation result = ECR_COMMAND_COMPLETE 
        /// and last result message is specified => LastStatMsgCode = uiCode
        /// </summary>
        public bool HookLastStatMsgCode(uint statMsgCode, uint waitSec=0)
        {
            bool inWait=true;
            bool result=false;
            DateTime dtStart = DateTime.Now;
            // The loop polls with no pause, so it runs at least once even with waitSec 0 and
            // otherwise spins until the code matches or the time is up.
            while(inWait)
            {
                if(POSTerminal.LastResult()==2 && statMsgCode==POSTerminal.LastStatMsgCode) // ECR_COMMAND_COMPLETE
                {
                    result=true;
                    inWait=false;
                }
                if(inWait && (DateTime.Now-dtStart).TotalSeconds>=waitSec)
                {
                    inWait=false;
                }
            }
            return result;
        }

        public bool WaitResponse(int waitSec=0)
        {
            Log.Information($"WaitResponse({waitSec})");
            bool inWait=true;
            bool result=false;
            int lastResult=0;
            int statMsgCode=0;
            int loggedStatMsgCode=0;
            DateTime dtStart = DateTime.Now;
            while(inWait)
            {
                // A LastResult of 2 keeps the loop waiting, any other value ends it, and only 0
                // counts as success.
                lastResult = POSTerminal.LastResult;
                if(lastResult==2) // ECR_COMMAND_COMPLETE
                {
                    // Find LastStatMsgCode
                    statMsgCode = POSTerminal.LastStatMsgCode;
                    // Each new nonzero status code is logged once, and repeats of the same code
                    // are skipped.
                    if( statMsgCode!=0 && statMsgCode!=loggedStatMsgCode ) 
                    {
                        loggedStatMsgCode=statMsgCode;
                        Log.Information(string.Format("LastStatMsgCode={0}, LastStatMsgDescription={1}", statMsgCode, POSTerminal.LastStatMsgDescription));
                    }
                    // With waitSec 10 and LastResult staying at 2, about 20 half-second polls run
                    // before the timeout below ends the wait.
                    Thread.Sleep(500);
                }
                else
                {
                    result = lastResult==0;
                    inWait=false;
                    Log.Information(string.Format("result={0}, LastResult={1}, LastStatMsgCode={2}, LastStatMsgDescription={3}", result, lastResult, statMsgCode, POSTerminal.LastStatMsgDescription));
                }
                if(inWait && (DateTime.Now-dtStart).TotalSeconds >= waitSec)
                {
                    // A timeout always returns false; with the default waitSec of 0, a first
                    // reading of 2 sleeps once and then times out.
                    result=false;
                    inWait=false;
                    Log.Information($"result={result}, Timeout");
                }
            }
            Log.Information($"Wait response return {result}");
            return result;
        }
    }
}
