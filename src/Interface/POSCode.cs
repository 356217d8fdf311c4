/*
 * Defines the status codes shared across the server and turns a code into its number or its
 * English text. Codes are grouped by range: 0 and 1 for none and success, 9000–9044 for setup,
 * connection, outcome and terminal progress states, 9201–9211 for device and host failures, and
 * 9999 for exceptions. Description reads the Description attribute by reflection, so each text
 * sits beside its value and needs no separate table.
 */
using System.ComponentModel;
using System.Reflection;

namespace POSServer.Interface;

public static class POSCode
{
    /// <summary>
    /// These numbers are what callers receive through Code, so changing a value changes the
    /// reported code. No values are declared between 9044 and 9201.
    /// </summary>
    public enum Status
    {
        [Description("None")] None = 0,
        [Description("Success")] Success = 1,
        [Description("Value is null")] ValueIsNullOrEmpty = 9000,
        [Description("Driver not registered")] DriverNotRegistered = 9001,
        [Description("Device config not found")] DeviceConfigNotFound = 9002,
        [Description("Device configuration is not saved")] DeviceConfigurationIsNotSaved = 9003,
        [Description("The bank is not supported")] BankIsNotSupported = 9004,
        [Description("POS terminal is not supported")] POSTerminalIsNotSupported = 9005,
        [Description("The method is not supported")] MethodIsNotSupported = 9006,
        [Description("The POS terminal is not connected")] POSTerminalNotConnected = 9007,
        [Description("Command execution error")] CommandExecutionError = 9008,
        [Description("Device is busy")] DeviceBusy = 9009,
        [Description("Device manager is not initialized")] DeviceManagerIsNotInitialized = 9010,
        [Description("Driver not installed")] DriverNotInstalled = 9011,
        [Description("Device not found")] DeviceNotFound = 9012,
        [Description("Connection refused")] ConnectionRefused = 9013,
        [Description("Host not found")] HostNotFound = 9014,
        [Description("Network unreachable")] NetworkUnreachable = 9015,
        [Description("Timed out")] TimedOut = 9016,
        [Description("Error opening COM port")] ErrorOpenComPort = 9017,
        [Description("Need to open COM port")] NeedOpenComPort = 9018,
        [Description("Unauthorized access")] UnauthorizedAccess = 9019,
        [Description("Input/Output error")] InputOutputError = 9020,
        [Description("Argument error")] ArgumentError = 9021,
        [Description("The protocol is not supported")] ProtocolIsNotSupported = 9022,
        [Description("The result code is unknown")] ResultCodeIsUnknown = 9023,
        
        [Description("Error")] Error = 9024,
        [Description("Break")] Break = 9025,
        [Description("Decline")] Decline = 9026,
        [Description("Message")] Message = 9027,
        [Description("Keep alive")] KeepAlive = 9028,
        
        [Description("Wrong MAC")] WrongMAC = 9029,
        [Description("Status code is not available")] StatusCodeIsNotAvailable = 9030,
        [Description("Card was read")] CardWasRead = 9031,
        [Description("Used a chip card")] UsedChipCard = 9032,
        [Description("Authorization in progress")] AuthorizationInProgress = 9033,
        [Description("Waiting for cashier action")] WaitingForCashierAction = 9034,
        [Description("Printing receipt")] PrintingReceipt = 9035,
        [Description("Pin entry is needed")] PinEntryIsNeeded = 9036,
        [Description("Card was removed")] CardWasRemoved = 9037,
        [Description("EMV multi aid’s")] EMVMultiAids = 9038,
        [Description("Waiting for card")] WaitingForCard = 9039,
        [Description("In progress")] InProgress = 9040,
        [Description("Correct transaction")] CorrectTransaction = 9041,
        [Description("Pin input wait key")] PinInputWaitKey = 9042,
        [Description("Pin input backspace pressed")] PinInputBackspacePressed =	9043,
        [Description("Pin input key pressed")] PinInputKeyPressed = 9044,
        
        [Description("Transaction canceled by user")] TransactionCanceledByUser = 9201,
        [Description("EMV Decline")] EMVDecline = 9202,
        [Description("Transaction log is full. Need close batch")] TransactionLogIsFull = 9203,
        [Description("No connection with host")] NoConnectionWithHost = 9204,
        [Description("No paper in printer")] NoPaperInPrinter = 9205,
        [Description("Error Crypto keys")] ErrorCryptoKeys = 9206,
        [Description("Card reader is not connected")] CardReaderIsNotConnected = 9207,
        [Description("Transaction is already complete")] TransactionIsAlreadyComplete = 9208,
        [Description("Ethernet connection error")] EthConnectionError = 9209,
        [Description("Error opening serial port")] SerialPortOpenError = 9210,
        [Description("Serial port timed out")] SerialPortTimeout = 9211,
        [Description("Exception error")]  Exception = 9999
    }
    
    /// <summary>
    /// Returns the enum's integer value; for example, DeviceBusy gives 9009. A value cast from an
    /// undeclared number returns that number unchanged.
    /// </summary>
    public static int Code(Status _status)
    {
        var result = -1;
        try
        {
            result = (int)_status;
        }
        catch (Exception e)
        {
            Serilog.Log.Fatal(e.Message);
        }

        return result;
    }

    /// <summary>
    /// Finds the public static field whose name matches the value and returns its first
    /// Description; for example, TimedOut gives "Timed out". A value without a declared name, such
    /// as (Status)12345, has no such field, so its number text "12345" is returned. A declared
    /// value without the attribute returns its name.
    /// </summary>
    public static string Description(Status _status, string _lang = "en")
    {
        FieldInfo? fi = _status.GetType().GetField(_status.ToString());
        if (fi != null)
        {
            if (fi.GetCustomAttributes(typeof(DescriptionAttribute), false) is DescriptionAttribute[] attributes && attributes.Length > 0) 
                return attributes[0].Description;
        }
        
        return _status.ToString();
    }
    
}
