/*
 * Runs terminal commands and wraps each outcome in a Result for the caller. Most commands build a
 * POSManager for one call inside a using block, take the device lock, and call one method on the
 * manager's POSInterface. They map ServiceCommandsExceptions to the exception's own code, and any
 * other exception to the generic Exception status, both with status 400. Purchase and Cancel key
 * their work on the request id: an id with a recorded transaction is answered from that record,
 * and a locked device running the same id returns that operation's result. State is shared through
 * Program: deviceObject, deviceConfig, storage and GA4.
 */
using POSServer.DataStorage;
using POSServer.Interface;
using Newtonsoft.Json;
using POSServer.Models;

namespace POSServer
{
#pragma warning disable IDE1006
    public static class ServiceCommand
    {
        /// <summary>
        /// Waits until the terminal is gone from deviceObject or reports not connected, then reads
        /// the stored record for terminalId and requestId and parses its Response. The outcome is a
        /// parsed BaseResponseDTO, a parsed ErrorResponse, or a built failure.
        /// </summary>
        private static Result GetResultOperation(string terminalId, string requestId)
        {
            // Sleeps in 500 ms steps and re-checks both conditions on each pass, so the calling
            // thread stays blocked for as long as the terminal stays registered and connected.
            while (Program.deviceObject.ContainsKey(terminalId) && Program.deviceObject[terminalId].connected)
            {
                Thread.Sleep(500);
            }
            TerminalResponse response = Program.storage.GetRequest(terminalId, requestId);
            // The null-conditional sends a missing record and an empty Response down the same
            // path: a ValueIsNullOrEmpty failure with status 400.
            string? result = response?.Response;
            if (string.IsNullOrEmpty(result))
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.ValueIsNullOrEmpty),
                    error = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en"),
                }, 400);
            }
            Result? operationResult = null;
            Serilog.Log.Information("GetResultAsync > " + result);
            try
            {
                // The stored text goes through storage.GetData before parsing, and the converted
                // text replaces result, so the ErrorResponse fallback below parses the same
                // converted text.
                result = Program.storage.GetData(result);
                // A JsonSerializationException here means the text does not fit BaseResponseDTO,
                // and the text is then tried as an ErrorResponse. Malformed JSON raises Json.NET's
                // JsonReaderException instead, which is not a JsonSerializationException, so it
                // skips the retry and lands in the general catch.
                var pDto = JsonConvert.DeserializeObject<BaseResponseDTO>(result);
                operationResult = Result.Ok(pDto);
            }
            catch (JsonSerializationException)
            {
                try
                {
                    var error = JsonConvert.DeserializeObject<ErrorResponse>(result);
                    operationResult = Result.Fail(error);
                }
                catch (JsonSerializationException e)
                {
                    // The second failure is logged as Fatal, and its message is appended after " :
                    // " to the generic Exception description.
                    Serilog.Log.Fatal(e.Message ?? "");
                    operationResult = Result.Fail(new ErrorResponse()
                    {
                        success = false,
                        code = POSCode.Code(POSCode.Status.Exception),
                        error = POSCode.Description(POSCode.Status.Exception, "en") + " : " + e.Message,
                    });
                }
            }
            catch (Exception e)
            {
                Serilog.Log.Fatal(e.Message ?? "");
                operationResult = Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.Exception),
                    error = POSCode.Description(POSCode.Status.Exception, "en") + " : " + e.Message,
                });
            }
            return operationResult;
        }

        /// <summary>
        /// Returns the terminal list from deviceConfig. Any exception becomes a 400 failure whose
        /// text is the Exception description followed by " &gt; " and the exception message.
        /// </summary>
        public static Result GetDevices()
        {
            try
            {
                return Result.Ok(Program.deviceConfig.POSTerminalsInfo());
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.Exception),
                    error = POSCode.Description(POSCode.Status.Exception, "en") + " > " + e.Message
                }, 400);
            }
        }

        /// <summary>
        /// A null DTO yields status 422 with an HTTPValidationError. Any other DTO is handed to
        /// deviceConfig.RegisterDevice, and the same object is echoed back.
        /// </summary>
        public static Result DeviceRegister(DeviceDTO deviceDTO)
        {
            // Logging comes before the null check, so empty calls are recorded as "Empty device"
            // rather than being serialized.
            Serilog.Log.Information(deviceDTO == null ? "Empty device" : JsonConvert.SerializeObject(deviceDTO));
            if (deviceDTO == null)
            {
                // Detail starts as an empty array, is copied into a list, gets one entry and is
                // turned back into an array, so it ends up holding exactly one ValidationError.
                var error = new HTTPValidationError();
                error.Detail = new ValidationError[] { };
                var errors = error.Detail.ToList();
                errors.Add(new ValidationError()
                {
                    msg = POSCode.Description(POSCode.Status.DeviceConfigNotFound, "en"),
                    type = "POS terminal"
                });
                error.Detail = errors.ToArray();
                return Result.Fail(error, 422);
            }
            Program.deviceConfig.RegisterDevice(deviceDTO);
            return Result.Ok(deviceDTO);
        }

        /// <summary>
        /// Three outcomes are possible. A true return from SaveConfig gives Ok with success true
        /// and the config file path in msg, or "" when that path is null. A false return also gives
        /// Ok, but with success false. An exception gives a 400 failure.
        /// </summary>
        public static Result SaveConfig()
        {
            try
            {
                if (Program.deviceConfig.SaveConfig())
                    return Result.Ok(new BaseResponseDTO()
                    {
                        success = true,
                        msg = Program.deviceConfig.fileConfig ?? ""
                    });
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.Exception),
                    error = POSCode.Description(POSCode.Status.Exception, "en") + " > " + e.Message
                }, 400);
            }
            // Reached only when SaveConfig returned false, so callers must read the success field
            // and not only the Result's own status.
            return Result.Ok(new BaseResponseDTO()
            {
                success = false,
                msg = "Config is not saved successfully"
            });
        }

        /// <summary>
        /// Pings through a locked POSManager. Leaving the using block, even through a return or an
        /// exception, still runs the manager's Dispose.
        /// </summary>
        public static Result Ping(string device_id)
        {
            Serilog.Log.Information("Ping("+device_id+")");
            Result? result = null;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    // LockDevice is called without an id here, so a busy device gives DeviceBusy
                    // and has none of the same-id replay that Purchase uses.
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.Ping();
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            // A failed ping Result is passed through unchanged. A successful Result or a null one
            // is replaced by Ok("ping"), so the terminal's success payload is not returned.
            if (result != null && !result.Success)
            {
                return result;
            }
            return Result.Ok("ping");
        }

        /// <summary>
        /// Request flow: validate the body, fill a missing id, look up a recorded transaction for
        /// that id, lock the device under the id, store the request, run the purchase, save its
        /// result, send analytics on success, then return the interface's lastOperationResult.
        /// </summary>
        public static Result Purchase(string device_id, PerformPurchaseDTO value)
        {
            Console.WriteLine("Starting run command Purchase()");
            Result result;
            if (value == null)
            {
                Console.WriteLine("Parameters is empty");
                // A null body fails with status 400 and a bare ValidationError, not the 422
                // HTTPValidationError that DeviceRegister uses.
                return Result.Fail(new ValidationError() { msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en"), type = "Exception params" }, 400);
            }
            // A blank id is replaced with a new GUID, so the transaction lookup, the lock and the
            // stored request always have a key.
            if (string.IsNullOrWhiteSpace(value.id)) value.id = Guid.NewGuid().ToString();
            BaseResponseDTO? pDto = null;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    // A non-null transaction means this id has already been handled. It is wrapped
                    // as a successful BaseResponseDTO further down without the terminal being used
                    // or locked.
                    var transaction = manager.GetTransactionOperation(value.id);
                    if (transaction == null)
                    {
                        // The lock is tagged with the request id; if it fails, that id is compared
                        // with manager.idLastOperation below.
                        if (manager.LockDevice(value.id))
                        {
                            // A missing merchant_id falls back to the merchant configured for this
                            // device, and the filled-in value is what is logged and stored.
                            if (string.IsNullOrWhiteSpace(value.merchant_id)) { value.merchant_id = manager.device.properties.merchant_id; }
                            Serilog.Log.Information("Purchase(" + JsonConvert.SerializeObject(value) + ")");

                            // The request is stored under device_id and id before the terminal is
                            // called, so a record exists even if Purchase throws.
                            Program.storage.AddRequest(device_id, value.id, JsonConvert.SerializeObject(value));

                            pDto = manager.POSInterface.Purchase(value);
                            // SaveResult runs before the Result is read. The returned Result is
                            // the interface's lastOperationResult, not one built from pDto.
                            manager.SaveResult(pDto);
                            result = manager.POSInterface.lastOperationResult;
                            // Analytics are sent only when the terminal reported success == true;
                            // failed or null responses send nothing.
                            if (pDto != null && pDto.success == true)
                            {

                                // The empty catch keeps an analytics failure from replacing the
                                // payment result that has already been obtained.
                                try
                                {
                                    // The value field is amount divided by 100. With an integer
                                    // amount this division truncates: 12345 gives 123.
                                    var ga4Event = new Event
                                    {
                                        name = "purchase",
                                        @params = new Dictionary<string, object> {
                                            { "items" , new List<Dictionary<string,object>> { new Dictionary<string,object> { } } },
                                            { "transaction_id" , value.id },
                                            { "currency", "UAH" },
                                            { "value" , value.amount / 100 }
                                        }
                                    };
                                    Program.GA4.RegisterEvent(ga4Event);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        else
                        {
                            // When the lock fails for this same id, the caller gets
                            // manager.GetResult(value.id) instead of DeviceBusy, so a repeated
                            // request receives the outcome of the matching operation.
                            if (manager.idLastOperation.Equals(value.id))
                            {
                                return manager.GetResult(value.id);
                            }
                            return Result.Fail(new ErrorResponse()
                            {
                                success = false,
                                code = POSCode.Code(POSCode.Status.DeviceBusy),
                                error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                            }, 400);
                        }
                    }
                    else
                    {
                        pDto = new BaseResponseDTO() { success = true, code = 0, error = string.Empty, msg = string.Empty, result = transaction };
                        result = Result.Ok(pDto);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                // pDto is non-null here only if the exception came after Purchase returned, for
                // example from SaveResult, so the caller may still see the terminal's response
                // next to the error.
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                    result = pDto,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                    result = pDto,
                }, 400);
            }
            return result;
        }

        /// <summary>
        /// Runs a refund with the same id, lookup, lock and replay flow as Purchase. Unlike
        /// Purchase, it does not store the request before calling the terminal.
        /// </summary>
        public static Result Cancel(string device_id, PerformVoidDTO value)
        {
            Console.WriteLine("Starting run command Refund()");
            Result result;
            if (value == null)
            {
                Console.WriteLine("Parameters is empty");
                // A null body gives the same 400 ValidationError as Purchase.
                return Result.Fail(new ValidationError() { msg = POSCode.Description(POSCode.Status.ValueIsNullOrEmpty, "en"), type = "Exception params" }, 400);
            }
            if (string.IsNullOrWhiteSpace(value.id)) value.id = Guid.NewGuid().ToString();
            BaseResponseDTO? pDto = null;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    var transaction = manager.GetTransactionOperation(value.id);
                    if (transaction == null)
                    {
                        if (manager.LockDevice(value.id))
                        {
                            if (string.IsNullOrWhiteSpace(value.merchant_id)) { value.merchant_id = manager.device.properties.merchant_id; }
                            Serilog.Log.Information("Refund(" + JsonConvert.SerializeObject(value) + ")");

                            // The PerformVoidDTO is passed to POSInterface.Refund, and then
                            // SaveResult runs before lastOperationResult is read, as in Purchase.
                            pDto = manager.POSInterface.Refund(value);
                            manager.SaveResult(pDto);
                            result = manager.POSInterface.lastOperationResult;
                            if (pDto != null && pDto.success == true)
                            {

                                try
                                {
                                    // The refund event gets a fresh GUID as transaction_id, not
                                    // the request id, so it cannot be matched by id to the
                                    // purchase event.
                                    var ga4Event = new Event
                                    {
                                        name = "refund",
                                        @params = new Dictionary<string, object> {
                                            { "items" , new List<Dictionary<string,object>> { new Dictionary<string,object> { } } },
                                            { "transaction_id" , Guid.NewGuid().ToString() },
                                            { "currency", "UAH" },
                                            { "value" , (value.amount==0?pDto.result.amount:value.amount)/100}
                                        }
                                    };
                                    Program.GA4.RegisterEvent(ga4Event);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                        else
                        {
                            // The same-id check as in Purchase: a repeated refund id returns its
                            // recorded result instead of DeviceBusy.
                            if (manager.idLastOperation.Equals(value.id))
                            {
                                return manager.GetResult(value.id);
                            }
                            return Result.Fail(new ErrorResponse()
                            {
                                success = false,
                                code = POSCode.Code(POSCode.Status.DeviceBusy),
                                error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                            }, 400);
                        }
                    }
                    else
                    {
                        pDto = new BaseResponseDTO() { success = true, code = 0, error = string.Empty, msg = string.Empty, result = transaction };
                        result = Result.Ok(pDto);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                // pDto is included for the same reason as in Purchase: it carries the terminal's
                // response when the exception followed Refund.
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                    result = pDto,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                    result = pDto,
                }, 400);
            }
            return result;
        }

        /// <summary>
        /// Builds the POSManager from the passed DeviceDTO instead of a device id. The terminal's
        /// Result is returned as is, so a failed query keeps the terminal's own error.
        /// </summary>
        public static Result GetTerminalInfo(DeviceDTO deviceConfig)
        {
            Serilog.Log.Information("GetTerminalInfo()");
            Result result;
            try
            {
                using (POSManager manager = new POSManager(deviceConfig))
                {
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.GetTerminalInfo();
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return result;
        }

        /// <summary>
        /// Returns the acquirer map wrapped in Ok, after the same lock and exception mapping as the
        /// other commands; a null map still comes back as Ok.
        /// </summary>
        public static Result GetAcquirers(string device_id)
        {
            Serilog.Log.Information("GetAcquirers()");
            Dictionary<int, string>? result;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.GetAcquirers();
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return Result.Ok(result);
        }

        /// <summary>
        /// Like GetTerminalInfo, this builds the manager from a DeviceDTO. The Merchants object is
        /// wrapped in Ok.
        /// </summary>
        public static Result GetMerchants(DeviceDTO deviceConfig)
        {
            Serilog.Log.Information("GetMerchants()");
            Merchants result;
            try
            {
                using (POSManager manager = new POSManager(deviceConfig))
                {
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.GetMerchants();
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return Result.Ok(result);
        }

        /// <summary>
        /// Takes no device lock, so it can run while another command holds the device, and it
        /// returns whatever the manager reports for this device.
        /// </summary>
        public static Result LastResultOperation(string device_id)
        {
            Serilog.Log.Information("LastResultOperation(" + device_id + ")");
            Result result;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    result = manager.LastResultOperation(device_id);
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return result;
        }

        /// <summary>
        /// merchant_id is passed through as given, with no fallback to the device's merchant as in
        /// Purchase. The DTO is wrapped in Ok even when it reports success false, so callers must
        /// check the DTO's own success field.
        /// </summary>
        public static Result GetBatchTotals(string device_id, string merchant_id = "")
        {
            Serilog.Log.Information("GetBatchTotals(" + merchant_id + ")");
            BaseResponseDTO? result = null;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.GetBatchTotals(merchant_id);
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return Result.Ok(result);
        }

        /// <summary>
        /// Same lock, call and wrapping pattern as GetBatchTotals, but calls PrintBatchTotals.
        /// </summary>
        public static Result PrintBatchTotals(string device_id, string merchant_id = "")
        {
            Serilog.Log.Information("PrintBatchTotals(" + merchant_id + ")");
            BaseResponseDTO? result = null;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.PrintBatchTotals(merchant_id);
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return Result.Ok(result);
        }

        /// <summary>
        /// Same pattern, but calls PrintBatchJournal; the DTO is wrapped in Ok whatever its success
        /// field says.
        /// </summary>
        public static Result PrintBatchJournal(string device_id, string merchant_id = "")
        {
            Serilog.Log.Information("PrintBatchJournal(" + merchant_id + ")");
            BaseResponseDTO result = null;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.PrintBatchJournal(merchant_id);
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return Result.Ok(result);
        }

        /// <summary>
        /// Runs settlement for merchant_id, or passes "" on to the terminal when none is given. It
        /// uses the same busy and exception handling as the other batch commands.
        /// </summary>
        public static Result Settlement(string device_id, string merchant_id = "")
        {
            Serilog.Log.Information("Settlement(" + merchant_id + ")");
            BaseResponseDTO result = null;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.Settlement(merchant_id);
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return Result.Ok(result);
        }
        /// <summary>
        /// Reprints the last settlement slip through the same locked-manager pattern.
        /// </summary>
        public static Result PrintLastSettleCopy(string device_id, string merchant_id = "")
        {
            Serilog.Log.Information("PrintLastSettleCopy(" + merchant_id + ")");
            BaseResponseDTO result = null;
            try
            {
                using (POSManager manager = new POSManager(device_id))
                {
                    if (manager.LockDevice())
                    {
                        result = manager.POSInterface.PrintLastSettleCopy(merchant_id);
                    }
                    else
                    {
                        return Result.Fail(new ErrorResponse()
                        {
                            success = false,
                            code = POSCode.Code(POSCode.Status.DeviceBusy),
                            error = POSCode.Description(POSCode.Status.DeviceBusy, "en"),
                        }, 400);
                    }
                }
            }
            catch (ServiceCommandsExceptions e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = e.ErrorCode,
                    error = e.Message,
                }, 400);
            }
            catch (Exception e)
            {
                return Result.Fail(new ErrorResponse()
                {
                    success = false,
                    code = Interface.POSCode.Code(Interface.POSCode.Status.Exception),
                    error = e.Message ?? "",
                }, 400);
            }
            return Result.Ok(result);
        }

        /// <summary>
        /// Uses the terminal object in Program.deviceObject directly, with no POSManager and no
        /// lock, so it can reach a terminal while another command holds that device.
        /// </summary>
        public static Result BreakCurrentCommand(string device_id)
        {
            Result result;
            Serilog.Log.Information("Start run command \"BreakCurrentCommand(terminal=" + device_id + ")\"");
            // An unknown id gives DeviceNotFound. A registered id whose object is null or not
            // connected gives POSTerminalNotConnected. These failures are built without an
            // explicit status code.
            if (Program.deviceObject.ContainsKey(device_id))
            {
                POSTerminals.POSInterfaceBase POS = Program.deviceObject[device_id];
                if (POS == null || !POS.connected)
                {
                    result = Result.Fail(new ErrorResponse
                    {
                        success = false,
                        code = POSCode.Code(POSCode.Status.POSTerminalNotConnected),
                        error = POSCode.Description(POSCode.Status.POSTerminalNotConnected, "en")
                    });
                }
                else
                {
                    result = POS.BreakCurrentCommand();
                }
            }
            else
            {
                result = Result.Fail(new ErrorResponse
                {
                    success = false,
                    code = POSCode.Code(POSCode.Status.DeviceNotFound),
                    error = POSCode.Description(POSCode.Status.DeviceNotFound, "en")
                });
            }
            // The final Result is serialized into the log whichever branch produced it.
            Serilog.Log.Information("BreakCurrentCommand > " + JsonConvert.SerializeObject(result));
            return result;
        }
    }
#pragma warning restore IDE1006
}
