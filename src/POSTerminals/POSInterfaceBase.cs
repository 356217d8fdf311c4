/*
 * Defines terminal connection settings, a base class for payment-terminal drivers, and byte-level
 * transport clients. Config holds connection parameters, and its serial port can be either a
 * number or a device name. POSInterfaceBase keeps a per-instance ownership lock keyed by a process
 * id: a caller takes it with LockDevice and releases it with UnlockDevice using the same id. Its
 * command methods only log, then return a failure, empty data or null, so derived drivers override
 * what they support. ClientRS232 builds a SerialPort from device properties and opens it on the
 * first Read or Write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using System.IO;

using Newtonsoft.Json;

using POSServer.Interface;
using POSServer.Controllers;

using Serilog;
using System.Reflection.PortableExecutable;
using static System.Net.Mime.MediaTypeNames;
using System.Diagnostics.Metrics;
using System.Data.Common;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;

using System.Xml.Serialization;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// Connection settings for a terminal; serialPort is stored in one of two typed fields
    /// depending on what was assigned.
    /// </summary>
    public class Config
    {
        /// <summary>
        /// Selects which backing field serialPort returns; it is flipped by every assignment to
        /// serialPort.
        /// </summary>
        private bool isPortStringValue = false;
        /// <summary>
        /// A uint assignment stores a number, and anything else is cast to String. For example,
        /// assigning 3u later returns 3 as uint, and "COM3" returns the string. An int such as 3 is
        /// not a uint, so the String cast throws InvalidCastException.
        /// </summary>
        public object serialPort
        {
            get
            {
                return isPortStringValue ? strSerialPort : uintSerialPort;
            }
            set
            {
                if (value is uint t)
                {
                    isPortStringValue = false;
                    uintSerialPort = t;
                }
                else
                {
                    isPortStringValue = true;
                    strSerialPort = (String)value;
                }

            }
        }

        /// <summary>
        /// The trailing comment lists the accepted mode values.
        /// </summary>
        public String mode = "commopenauto"; //"commopen" / "commopenauto" / "posnet"
        public UInt32 portIP = 3000;
        /// <summary>
        /// Returned by serialPort until a string is assigned.
        /// </summary>
        private UInt32 uintSerialPort = 1;
        private String strSerialPort = String.Empty;



        public String ip = "127.0.0.1";
        public UInt32 baudrate = 115200; //9600, 19200, 31250, 38400, 57600, 115200


    }
    
    //Implementation of POSInterface driver

    public partial class IngenicoBPOS : POSInterfaceBase
    {
    }

    /// <summary>
    /// Shared behaviour for terminal drivers: device ownership locking plus virtual commands with
    /// fallback results.
    /// </summary>
    public abstract class POSInterfaceBase : POSServer.Interface.IPOSInterface
    {
        public POSInterfaceBase()
        { }


        public string id { get; set; } = String.Empty;

        /// <summary>
        /// Guards isLocked, id_process, id_operation and connected so that lock and unlock changes
        /// happen as one step.
        /// </summary>
        private Object lockObject = new Object();
        protected String id_process { get; set; } = String.Empty;

        protected String id_operation { get; set; } = String.Empty;

        /// <summary>
        /// Set true on a successful lock and false on unlock; the public setter lets other code
        /// change it too.
        /// </summary>
        public Boolean connected { get; set; } = false;
        protected Boolean isLocked = false;
        public Boolean isDeviceLocked
        { get { return isLocked; } }

        public Result lastOperationResult { get; set; }

        public String idLastOperation
        { get { return id_operation; } }




        /// <summary>
        /// A null or empty id returns false without touching state. If the device is already
        /// locked, the result is true only for the owning id and the state is unchanged. Example:
        /// locked by "A", LockDevice("B") gives false and LockDevice("A") gives true.
        /// </summary>
        public Boolean LockDevice(String idProcess)
        {
            Boolean result = false;

            if (String.IsNullOrEmpty(idProcess))
                return result;
            lock (lockObject)
            {
                if (isLocked)
                    result = id_process.Equals(idProcess);
                else
                {
                    // Установить блокировку
                    isLocked = true;
                    id_process = idProcess;

                    connected = true;

                    result = true;
                }
            }

            return result;
        }
        /// <summary>
        /// id_operation is recorded only when a new lock is taken. A repeated lock by the owner
        /// keeps the earlier operation id in idLastOperation.
        /// </summary>
        public Boolean LockDevice(String idProcess, String idOperation)
        {
            Boolean result = false;

            if (String.IsNullOrEmpty(idProcess))
                return result;
            lock (lockObject)
            {
                if (isLocked)
                    result = id_process.Equals(idProcess);
                else
                {
                    // Установить блокировку
                    isLocked = true;
                    id_process = idProcess;
                    id_operation = idOperation;

                    connected = true;

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Releases the lock for the owning id, or for a null or empty id. The lock stays if
        /// another id is passed. The result is true whenever the device ends up unlocked, including
        /// when it was never locked. id_operation is not cleared, so idLastOperation keeps its
        /// value.
        /// </summary>
        public Boolean UnlockDevice(String idProcess)
        {
            // Обязательно снимать блокировку по idProcess        
            lock (lockObject)
            {
                if (isLocked && (id_process.Equals(idProcess) || String.IsNullOrEmpty(idProcess)))
                {
                    isLocked = false;
                    id_process = String.Empty;
                    connected = false;
                }
            }

            return !isLocked;
        }

        //Команды драйвера

        public virtual Result Ping()
        {
            // Default command: logs the call and reports failure through Result.Fail instead of
            // throwing.
            Serilog.Log.Information("Start run command \"Ping\"");

            return Result.Fail("This is command not support");
        }

        public virtual BaseResponseDTO GetInfo()
        {
            Serilog.Log.Information("Start run command \"GetInfo\"");

               // Returns a new empty DTO rather than null.
               BaseResponseDTO response = new BaseResponseDTO();
            return response;
        }

        public virtual Result GetTerminalInfo()
        {
            Serilog.Log.Information("Start run command \"GetTerminalInfo\"");

            return Result.Fail("This is command not support");
        }

        public virtual Dictionary<int, string> GetAcquirers()
        {
            Serilog.Log.Information("Start run command \"GetAcquirers\"");

            Dictionary<int, string> acquires = new Dictionary<int, string>();
            return acquires;
        }

        public virtual Merchants GetMerchants()
        {
            Serilog.Log.Information("Start run command \"GetMerchants\"");

            // A zero-length array lets callers enumerate merchants without a null check.
            POSServer.Merchant[] merchants = new POSServer.Merchant[0];

            return new Merchants() { merchants = merchants };
        }

        public virtual BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Serilog.Log.Information("Start run command \"Purchase\"");

            // Returns null when not overridden, so callers must check the response before using
            // it.
            return null;
        }

        public virtual BaseResponseDTO Refund(PerformVoidDTO value)
        {
            Serilog.Log.Information("Start run command \"Refund\"");

            return null;
        }

        public virtual BaseResponseDTO Void(PerformVoidDTO value)
        {
            Serilog.Log.Information("Start run command \"Void\"");

            return null;
        }

        public virtual BaseResponseDTO GetBatchTotals(String merchant_id = "")
        {
            // merchant_id is concatenated into the log text; the empty default logs
            // "GetBatchTotals()".
            Serilog.Log.Information("Start run command \"GetBatchTotals(" + merchant_id + ")\"");

            return null;
        }
        public virtual BaseResponseDTO PrintBatchTotals(String merchant_id = "")
        {
            Serilog.Log.Information("Start run command \"PrintBatchTotals(" + merchant_id + ")\"");

            return null;
        }

        public virtual BaseResponseDTO PrintBatchJournal(String merchant_id = "")
        {
            Serilog.Log.Information("Start run command \"PrintBatchJournal(" + merchant_id + ")\"");

            return null;
        }

        public virtual BaseResponseDTO Settlement(String merchant_id = "")
        {
            Serilog.Log.Information("Start run command \"Settlement(" + merchant_id + ")\"");

            return null;
        }

        public virtual BaseResponseDTO PrintLastSettleCopy(String merchant_id = "")
        {
            Serilog.Log.Information("Start run command \"PrintLastSettleCopy(" + merchant_id + ")\"");

            return null;
        }

        public virtual Result BreakCurrentCommand()
        {
            Serilog.Log.Information("Start run command \"BreakCurrentCommand\"");

            // Fallback for drivers that cannot interrupt a running command.
            return Result.Fail("This is command not support");
        }


    }

    /// <summary>
    /// Transport abstraction. By default Read reports 0 bytes, Write discards the data and
    /// ExecuteCommand returns an empty array.
    /// </summary>
    public abstract class BaseClient
    {
        public BaseClient()
        {

        }

        public virtual int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public virtual void Write(byte[] buffer, int offset, int count)
        {

        }

        public virtual byte[] ExecuteCommand(byte[] buffer, int offset, int count)
        {
            // ToArray on a zero-capacity stream yields an empty byte array.
            MemoryStream ms = new MemoryStream(0);

            return ms.ToArray();
        }
    }

    /// <summary>
    /// Serial-port transport built from a DeviceDTO and released through Dispose.
    /// </summary>
    public class ClientRS232 : BaseClient, IDisposable
    {
        /// <summary>
        /// Becomes "commopen" when the constructor receives a port; otherwise it stays
        /// "commopenauto".
        /// </summary>
        [Obsolete]
        private String mode = "commopenauto";
        private String serialPort = string.Empty;
        private UInt32 baudrate = 115200;
        private String defaultMerchant = string.Empty;
        private System.IO.Ports.SerialPort client = new System.IO.Ports.SerialPort();
        private System.IO.MemoryStream stream = new System.IO.MemoryStream();

        /// <summary>
        /// Reads the properties by their runtime type. A numeric port gets a "COM" prefix, so port
        /// 3 becomes "COM3". Port 0 becomes "COM0" and leaves mode on auto. A string port is used
        /// as given. Any other properties type throws ArgumentError with the DTO serialized into
        /// the message.
        /// </summary>
        public ClientRS232(DeviceDTO deviceDTO)
        {
            switch (deviceDTO.properties)
            {
                case RS232ConnectProperties
                properties:
                    if (properties.port != 0)
                        mode = "commopen";
                    serialPort = "COM" + properties.port;
                    baudrate = properties.baudrate;
                    defaultMerchant = properties.merchant_id;

                    break;
                case LinuxRS232ConnectProperties
                properties:
                    if (!String.IsNullOrEmpty(properties.port))
                        mode = "commopen";
                    serialPort = properties.port;
                    baudrate = properties.baudrate;
                    defaultMerchant = properties.merchant_id;

                    break;
                    
                default: throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ArgumentError), POSCode.Description(POSCode.Status.ArgumentError, "en") + " > " + JsonConvert.SerializeObject(deviceDTO));
            }
            
            try
            {
                // Configures 8 data bits, no parity and one stop bit; the port is not opened here.
                client = new System.IO.Ports.SerialPort(serialPort,
                                                        (int)baudrate,
                                                        System.IO.Ports.Parity.None,
                                                        8,
                                                        System.IO.Ports.StopBits.One);

                // 60000 ms is 60 seconds; a Read with no incoming data for that long throws
                // TimeoutException.
                client.ReadTimeout = 60000;
            }
            catch (System.IO.IOException ex)
            {
                // IOException maps to ErrorOpenComPort, and any other exception maps to the
                // generic Exception status.
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ErrorOpenComPort), POSCode.Description(POSCode.Status.ErrorOpenComPort, "en") + " > " + ex.Message);
            }
            catch (System.Exception ex)
            {
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.Exception), POSCode.Description(POSCode.Status.Exception, "en") + " > " + ex.Message);
            }

        }

        public void Dispose()
        {
            if (client != null)
                client.Dispose();
        }

        /// <summary>
        /// Opens the port on first use. The return value is the number of bytes actually read,
        /// which may be fewer than count.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!client.IsOpen) client.Open();
            return client.Read(buffer, offset, count);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!client.IsOpen) client.Open();
            client.Write(buffer, offset, count);
        }

        /// <summary>
        /// SerialPort.BaseStream throws InvalidOperationException while the port is closed, so this
        /// is usable only after a Read or Write has opened it.
        /// </summary>
        public Stream streamBuffer
        {
            get
            {
                if (client == null) return null;

                return client.BaseStream;
            }
        }
    }
}
