/*
 * Maps POS service status values to numeric codes and human-readable English descriptions. Each
 * Status member carries a code from 9000 upward and a DescriptionAttribute text. Code returns the
 * number, and Description reads the attribute through reflection.
 */
using System;
using System.ComponentModel;

namespace POSSrv.Interface
{
    public static class POSCode
    {
        /// <summary>
        /// Specific failures use 9000 to 9006, and 9999 marks a general exception; each member's
        /// text comes from its DescriptionAttribute.
        /// </summary>
        public enum Status
        {
            [Description("Value is null")]
            ValueIsNullOrEmpty = 9000,
            [Description("Driver not registered")]
            DriverNotRegistered = 9001,
            [Description("Device config not found")]
            DeviceConfigNotFound = 9002,
            [Description("Device configuration is not saved")]
            DeviceConfigurationIsNotSaved = 9003,
            [Description("The bank is not supported")]
            BankIsNotSupported = 9004,
            [Description("POS terminal is not supported")]
            POSTerminalIsNotSupported = 9005,
            [Description("The method is not supported")]
            MethodIsNotSupported = 9006,

            [Description("Exception error")]
            Exception = 9999,
        }

        /// <summary>
        /// Returns the enum's integer value, e.g. BankIsNotSupported gives 9004; the catch branch
        /// logs the message and yields -1.
        /// </summary>
        public static int Code(Status _status)
        {
            int result;
            try
            {
                result = (int)_status;
            }
            catch (Exception e)
            {
                Serilog.Log.Fatal(e.Message);
                result = -1;
            }
            return result;
        }
        /// <summary>
        /// Finds the enum field with the value's name and returns the first DescriptionAttribute
        /// text, or the member name if there is none; the _lang argument is never read.
        /// </summary>
        public static string Description(Status _status, string _lang = "en")
        {
            System.Reflection.FieldInfo fi = _status.GetType().GetField(_status.ToString());
            DescriptionAttribute[] attributes = fi.GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];
            if (attributes.Length != 0) return attributes[0].Description;
            return _status.ToString();
        }
    }
}
