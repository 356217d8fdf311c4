/*
 * Binds one command to a device's driver, to its lock and to its stored results. The id
 * constructor reads the device from configuration and reuses the driver cached in
 * Program.deviceObject, so commands on one device id share one driver. SaveResult files the reply
 * under the id given to LockDevice(id), so that call has to come first for the result to be keyed
 * by operation. Dispose releases the lock under this manager's own process id.
 */
using POSServer.Interface;
using POSServer.POSTerminals;

namespace POSServer
{
    // Gives a command the driver of its device, holds the device's lock while the command runs
    // and keeps the command's result.
    public class POSManager : IDisposable
    {
        public DeviceDTO device;
        public IPOSInterface POSInterface;
        private readonly POSInterfaceBase driver;
        /// <summary>
        /// A new GUID per manager lets the driver tell this manager's lock from another's. Dispose
        /// unlocks with the same value.
        /// </summary>
        private readonly string idProcess = Guid.NewGuid().ToString();
        private string idOperation = string.Empty;

        public POSManager(string device_id)
        {
            device = Program.deviceConfig.GetDeviceConfig(device_id);
            if (device == null)
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.DeviceNotFound), POSCode.Description(POSCode.Status.DeviceNotFound, "en"));
            // Locking the shared dictionary keeps two requests for the same id from each creating
            // a driver. A null entry is replaced as if it were missing.
            lock (Program.deviceObject)
            {
                if (!Program.deviceObject.TryGetValue(device_id, out driver) || driver == null)
                {
                    driver = CreateDriver(device);
                    Program.deviceObject[device_id] = driver;
                }
            }
            POSInterface = driver;
        }

        /// <summary>
        /// The driver built here is not put in Program.deviceObject, so it shares no state with
        /// drivers made by the id constructor.
        /// </summary>
        public POSManager(DeviceDTO deviceDTO)
        {
            device = deviceDTO;
            driver = CreateDriver(deviceDTO);
            POSInterface = driver;
        }

        /// <summary>
        /// BPOS1_NO_CONFIRM is served by the same IngenicoBPOS driver. The none and QRPay protocols
        /// fall to the default and throw, with the protocol name appended to the message.
        /// </summary>
        private static POSInterfaceBase CreateDriver(DeviceDTO deviceDTO)
        {
            switch (deviceDTO.protocol)
            {
                case ProtocolType.IngenicoBPOS:
                case ProtocolType.BPOS1_NO_CONFIRM:
                    return new IngenicoBPOS(deviceDTO);
                case ProtocolType.PrivatJSON:
                    return new PrivatJSON(deviceDTO);
                case ProtocolType.VerifonePrintec:
                    return new VerifonePrintec(deviceDTO);
                default:
                    throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ProtocolIsNotSupported), POSCode.Description(POSCode.Status.ProtocolIsNotSupported, "en") + " > " + deviceDTO.protocol);
            }
        }

        public string idLastOperation => driver.idLastOperation;

        public bool LockDevice()
        {
            return driver.LockDevice(idProcess);
        }

        public bool LockDevice(string id)
        {
            // The parameterless overload leaves idOperation unchanged, which is empty on a new
            // manager.
            idOperation = id;
            return driver.LockDevice(idProcess, id);
        }

        public ResponseDTO GetTransactionOperation(string id)
        {
            return Program.storage.GetTransaction(device.id, id);
        }

        public void SaveResult(BaseResponseDTO pDto)
        {
            // A reply counts as a success only when it is non-null and its success is true.
            // Otherwise it is wrapped in an ErrorResponse whose code and text fall back to
            // ValueIsNullOrEmpty when the reply is null. Result.Fail copies the error text but
            // sets ErrorCode 0, so the code lives only inside the ErrorResponse.
            if (pDto != null && pDto.success)
                driver.lastOperationResult = Result.Ok(pDto);
            else
                driver.lastOperationResult = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = pDto?.code ?? POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    error = pDto?.error ?? POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en"),
                    result = pDto
                });
            // The result is kept both on the driver, as lastOperationResult, and in storage keyed
            // by device id and operation id.
            Program.storage.AddResponse(device.id, idOperation, driver.lastOperationResult);
        }

        public Result GetResult(string id)
        {
            return Program.storage.GetResponse(device.id, id);
        }

        /// <summary>
        /// Looks up the device_id passed in, not this manager's device. A missing result throws
        /// ValueIsNullOrEmpty.
        /// </summary>
        public Result LastResultOperation(string device_id)
        {
            Result result = Program.storage.GetLastResult(device_id);
            if (result == null)
                throw new ServiceCommandsExceptions(POSCode.Code(POSCode.Status.ValueIsNullOrEmpty), POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en"));
            return result;
        }

        public void Dispose()
        {
            // Unlocks with this manager's process id, so a using block releases the lock that this
            // manager took.
            driver.UnlockDevice(idProcess);
        }
    }
}
