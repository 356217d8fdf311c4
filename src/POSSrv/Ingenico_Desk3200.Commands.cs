/*
 * Runs commands on the terminal through POSTerminal. Each command opens the link, issues one
 * terminal call, copies success and result from ReturnValues into a BaseResponseDTO, then calls
 * CommClose. Ping and GetInfo first check POSTerminal for null and open with
 * CommOpenByType(config.mode). The batch commands use OpenConnect instead, and return its out
 * response unchanged when it fails. GetAcquirers and GetMerchants return empty dictionaries.
 */
using System;
using System.Collections.Generic;
using POSSrv.Controllers;
using POSSrv.Interface;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;

namespace POSSrv
{
    public partial class Ingenico_Desk3200 : IPOSInterface
    {
        /// <summary>
        /// Reports as a Result rather than a DTO; the local DTO only carries the success flag from
        /// ReturnValues to the final return.
        /// </summary>
        public Result Ping() 
        {
            Serilog.Log.Information("Start run command \"Ping\"");
            if (POSTerminal == null)
            {
                var validationErrors = new ValidationError();
                validationErrors.msg = "Driver not registered";
                validationErrors.type = "POS terminal";
                return Result.Fail<DeviceDTO>("Driver not registered");
            }

            BaseResponseDTO _responseDTO = new BaseResponseDTO();

            // The ping is sent only when the link opens in the configured mode.
            if (CommOpenByType(config.mode))
            {
                POSTerminal.Ping();
                // Read right after the command and before the link is closed.
                var valRes = ReturnValues();

                _responseDTO.success = valRes.success;
                _responseDTO.result = valRes.result;

                POSTerminal.CommClose();
            }
            else
            {
                _responseDTO.success = false;
                // Whether or not LastResult is 1, a failed open ends in a Fail with
                // LastErrorDescription, here or at the final return, because success is false.
                if (POSTerminal.LastResult == 1)
                {
                    return Result.Fail<DeviceDTO>(POSTerminal.LastErrorDescription);   
                }
            }
            return _responseDTO.success ? Result.Ok() : Result.Fail<DeviceDTO>(POSTerminal.LastErrorDescription);
        }

        /*
         * External commands
         */

        public BaseResponseDTO GetInfo()
        {
            // Unlike Ping, failures go back inside the DTO as code and error. A missing driver
            // gives the DriverNotRegistered code with its English description.
            Serilog.Log.Information("Start run command \"GetInfo\"");
            BaseResponseDTO _responseDTO = new BaseResponseDTO();
            // Проверка подключения библиотеки
            if (POSTerminal == null)
            {
                _responseDTO.success = false;
                _responseDTO.code = POSCode.Code(POSCode.Status.DriverNotRegistered);
                _responseDTO.error = POSCode.Description(POSCode.Status.DriverNotRegistered, "en");
                return _responseDTO;
            }
                if (CommOpenByType(config.mode))
                {
                    POSTerminal.POSGetInfo();
                    var valRes = ReturnValues();

                    _responseDTO.success = valRes.success;
                    _responseDTO.result = valRes.result;

                    POSTerminal.CommClose();
                }
                else
                {
                    _responseDTO.success = false;
                    // A failed open copies the terminal's last error code and text into the
                    // response.
                    _responseDTO.code = POSTerminal.LastErrorCode;
                    _responseDTO.error = POSTerminal.LastErrorDescription;
                }
            return _responseDTO;

        }

        public Dictionary<int, string> GetAcquirers()
        {
            Log.Information("Start run command \"GetAcquirers\"");
            // No entries are ever added, so callers always get an empty dictionary.
            Dictionary<int, string> _res = new Dictionary<int, string>();

            return _res;
        }

        public Dictionary<int, string> GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");

            // Always empty, like GetAcquirers.
            Dictionary<int, string> _res = new Dictionary<int, string>();

            return _res;
        }

        public BaseResponseDTO GetBatchTotals(string merchant_id = "")
        {
            Serilog.Log.Information($"Start run command \"GetBatchTotals({merchant_id})\"");
            BaseResponseDTO _responseDTO =null;
            // On success, OpenConnect leaves the link open and supplies the DTO that is filled
            // below. On failure, that DTO already describes the error.
            if(!OpenConnect(out _responseDTO))
            {
                return _responseDTO; // failed connection
            } 

            byte merchant = 0;
            try
            {
                // merchant_id must be a decimal number from 0 to 255, so "12" gives 12. The
                // default "" and "300" both throw, the message is logged, and merchant stays 0.
                // The command is still sent with merchant 0.
                merchant = (byte)byte.Parse(merchant_id);
            }
            catch(Exception ex)
            {
                Log.Fatal(ex.Message);
            }


                POSTerminal.GetBatchTotals(merchant);
                var valRes = ReturnValues();

                // Overwrites whatever OpenConnect put in success and result.
                _responseDTO.success = valRes.success;
                _responseDTO.result = valRes.result;

                // Closes the link that OpenConnect opened, after the values were read.
                POSTerminal.CommClose();

            return _responseDTO;
        }

        public BaseResponseDTO PrintBatchTotals(string merchant_id = "")
        {
            // Same sequence as GetBatchTotals, including the fallback to merchant 0 when parsing
            // fails.
            Serilog.Log.Information($"Start run command \"PrintBatchTotals({merchant_id})\"");
            BaseResponseDTO _responseDTO = null;
            if (!OpenConnect(out _responseDTO))
            {
                return _responseDTO; // failed connection
            }

            byte merchant = 0;
            try
            {
                merchant = (byte)byte.Parse(merchant_id);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message);
            }


            POSTerminal.PrintBatchTotals(merchant);
            var valRes = ReturnValues();

            _responseDTO.success = valRes.success;
            _responseDTO.result = valRes.result;

            POSTerminal.CommClose();

            return _responseDTO;
        }

        public BaseResponseDTO PrintBatchJournal(string merchant_id = "")
        {
            // Same sequence again; only the terminal call differs.
            Serilog.Log.Information($"Start run command \"PrintBatchJournal({merchant_id})\"");
            BaseResponseDTO _responseDTO = null;
            if (!OpenConnect(out _responseDTO))
            {
                return _responseDTO; // failed connection
            }

            byte merchant = 0;
            try
            {
                merchant = (byte)byte.Parse(merchant_id);
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message);
            }


            
            POSTerminal.PrintBatchJournal(merchant);
            var valRes = ReturnValues();

            _responseDTO.success = valRes.success;
            _responseDTO.result = valRes.result;

            // Closed on every path that got past OpenConnect.
            POSTerminal.CommClose();

            return _responseDTO;
        }

    }
}
