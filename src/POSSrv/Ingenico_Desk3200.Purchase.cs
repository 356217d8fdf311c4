/*
 * Runs a card purchase through a late-bound terminal driver object and always reports the outcome
 * as a BaseResponseDTO rather than throwing for driver failures. The request and driver are
 * checked first, then a connection is opened with the configured mode. The purchase is sent, and
 * if it succeeds a confirmation follows, with a cancel if the confirmation fails. Each driver step
 * is judged by ReturnValues, and failure codes come from either the status-message fields or the
 * error fields on the driver. Exceptions raised while the connection is open are caught, so
 * CommClose still runs.
 */
using Serilog;
using Newtonsoft.Json;
using System;

namespace POSSrv
{
    public partial class Ingenico_Desk3200 : Interface.IPOSInterface
    {
        // ПОС-терминал
        private dynamic POSTerminal;
        // Параметры конфигурации
        private Config config;

        /// <summary>
        /// Выполнить покупку тразакции
        /// </summary>
        /// <param name="value">Объект с параметрами для покупки транзакции.</param>
        /// <returns>Объект с результатом операции</returns>
        public BaseResponseDTO Purchase(PerformPurchaseDTO value)
        {
            Log.Information("Start run command \"Purchase\"");
            BaseResponseDTO resultCommand = new BaseResponseDTO();
            // Проверяем параметры
            if (value == null)
            {
                resultCommand.success = false;
                // An early return here skips every driver call, so no connection is opened or
                // closed.
                resultCommand.code = Interface.POSCode.Code(Interface.POSCode.Status.ValueIsNullOrEmpty);
                resultCommand.error = Interface.POSCode.Description(Interface.POSCode.Status.ValueIsNullOrEmpty, "en");
                Log.Information($"Return: {JsonConvert.SerializeObject(resultCommand)}");
                return resultCommand;
            }
            // Драйвер терминала не зарегистрирован
            else if (POSTerminal == null)
            {
                resultCommand.success = false;
                // The driver field is checked before use, because every later step calls members
                // on it dynamically.
                resultCommand.code = Interface.POSCode.Code(Interface.POSCode.Status.DriverNotRegistered);
                resultCommand.error = Interface.POSCode.Description(Interface.POSCode.Status.DriverNotRegistered, "en");
                Log.Information($"Return: {JsonConvert.SerializeObject(resultCommand)}");
                return resultCommand;
            }
            // Открываем соединение с терминалом
            else
            {
                Log.Information("Runing command \"CommOpenByType\"");
                // When opening fails, no purchase is attempted and CommClose is not called.
                if (CommOpenByType(config.mode))
                {
                    try
                    {
                        // Проводим транзакцию
                        Log.Information("Runing command \"Purchase\"");
                        // The merchant id is parsed as a byte, so "12" becomes 12. A non-numeric
                        // value throws FormatException, "300" throws OverflowException and null
                        // throws ArgumentNullException, and the catch below turns any of these
                        // into the response.
                        POSTerminal.Purchase(value.amount, value.discount, byte.Parse(value.merchant_id));
                        BaseResponseDTO result = ReturnValues();
                        // Проверяем результат выполнения команды
                        if (result.success)
                        {
                            // The purchase payload is copied before confirmation, so it stays in
                            // the response even if confirmation then fails.
                            resultCommand.result = result.result;
                            // Если транзакция прошла то подтверждаем ее
                            Log.Information("Runing command \"Confirm\"");
                            POSTerminal.Confirm();
                            // Reassigning result makes the check below reflect the confirmation,
                            // not the purchase.
                            result = ReturnValues();
                            // Прверяем результат выполнения команды
                            if (result.success)
                            {
                                resultCommand.success = true;
                                // On success only code is set, and error keeps its default.
                                resultCommand.code = POSTerminal.LastErrorCode;
                            }
                            else
                            {
                                // Если транзакция не прошла то аннулируем
                                Log.Information("Runing command \"Cancel\"");
                                // The outcome of Cancel is not read, so result still holds the
                                // failed confirmation and the failure branch below fills in the
                                // code.
                                POSTerminal.Cancel();
                            }
                        }
                        // Проверяем результат выполнения команды
                        if (!result.success)
                        {
                            // This branch handles both a failed purchase and a failed
                            // confirmation.
                            resultCommand.success = false;
                            // Если у сервис провайдера нет кода результата, то берем результат выполнения у ПОС терминала,
                            // иначе у сервис провайдера.
                            if (POSTerminal.LastStatMsgCode == 0)
                            {
                                // A zero status-message code falls back to the driver's error
                                // fields, and any nonzero code takes priority. Null descriptions
                                // become an empty string.
                                resultCommand.code = POSTerminal.LastErrorCode;
                                resultCommand.error = POSTerminal.LastErrorDescription == null ? string.Empty : POSTerminal.LastErrorDescription;
                            }
                            else
                            {
                                resultCommand.code = POSTerminal.LastStatMsgCode;
                                resultCommand.error = POSTerminal.LastStatMsgDescription == null ? string.Empty : POSTerminal.LastStatMsgDescription;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        resultCommand.success = false;
                        // The exception's HResult becomes the response code, and its message
                        // becomes the error text.
                        resultCommand.code = ex.HResult;
                        resultCommand.error = ex.Message;
                        // Пишем в лог ошибку 
                        Log.Fatal(ex, ex.Message);
                    }
                    // Закрываем терминал
                    Log.Information("Runing command \"CommClose\"");
                    // Reached after both normal completion and a caught exception, so the
                    // connection opened above is closed.
                    POSTerminal.CommClose();
                }
                // Соединиться с ПОС терминалом не удалось
                else
                {
                    resultCommand.success = false;
                    resultCommand.code = POSTerminal.LastErrorCode;
                    // Unlike the failure branch above, the description is copied as is and may be
                    // null.
                    resultCommand.error = POSTerminal.LastErrorDescription;
                }
                Log.Information($"Return: {JsonConvert.SerializeObject(resultCommand)}");
                return resultCommand;
            }
        }
    }
}
