/*
 * Waits for the terminal to answer, copies its result properties into a ResponseDTO, and returns
 * it inside a BaseResponseDTO together with a success flag. The wait result picks the path: on
 * success every field is copied, while on failure fields are copied only when the terminal's
 * LastResult, ResponseCode and LastErrorCode match one fixed combination. An exception while
 * reading terminal properties forces success to false and is written to both the console and the
 * Serilog log. All data comes from the shared POSTerminal object and the TimeOut setting, so the
 * terminal must have been sent a request before this runs.
 */
using System;
using System.Diagnostics;

namespace POSServer.POSTerminals
{
    /// <summary>
    /// Represents an Ingenico BPOS terminal and provides methods for interacting with it.
    /// </summary>
    public partial class IngenicoBPOS : POSInterfaceBase
    {
        /// <summary>
        /// Returns the response values from the Ingenico BPOS terminal.
        /// </summary>
        /// <returns>The base response DTO with success and result properties.</returns>
        private BaseResponseDTO ReturnValues()
        {
            ResponseDTO responseDTO = new ResponseDTO();
            // The boolean from WaitResponse becomes the initial success flag and decides which
            // branch fills the DTO; it is only ever lowered afterwards, never raised.
            var success = WaitResponse(TimeOut);

            Serilog.Log.Information($"Start response processing. Success = {success}");

            // LastResult is read once, after the wait, and the same value is used both in the
            // failure test and in the final log line.
            int lastResult = POSTerminal.LastResult;

            if (success)
            {
                // Try to retrieve the response values and assign them to the response DTO
                try
                {
                    responseDTO.terminal_id = POSTerminal.TerminalID;
                    responseDTO.merchant_id = POSTerminal.MerchantID;
                    responseDTO.pan = POSTerminal.PAN;
                    responseDTO.rrn = POSTerminal.RRN;
                    responseDTO.currency = POSTerminal.Currency;
                    responseDTO.currency_code = POSTerminal.CurrencyCode;
                    responseDTO.auth_code = POSTerminal.AuthCode;
                    responseDTO.date_time = POSTerminal.DateTime;
                    responseDTO.invoice_num = POSTerminal.InvoiceNum;
                    responseDTO.exp_date = POSTerminal.ExpDate;
                    responseDTO.card_holder = POSTerminal.CardHolder;
                    responseDTO.issuer_name = POSTerminal.IssuerName;
                    responseDTO.payment_system = POSTerminal.IssuerName;
                    responseDTO.totals_debit_num = POSTerminal.TotalsDebitNum;
                    responseDTO.totals_debit_amt = POSTerminal.TotalsDebitAmt;
                    responseDTO.totals_credit_num = POSTerminal.TotalsCreditNum;
                    responseDTO.totals_credit_amt = POSTerminal.TotalsCreditAmt;
                    responseDTO.totals_cancelled_num = POSTerminal.TotalsCancelledNum;
                    responseDTO.totals_cancelled_amt = POSTerminal.TotalsCancelledAmt;
                    // sign_verif is true only when SignVerif is exactly 1; a value of 0 or 2, for
                    // example, gives false.
                    responseDTO.sign_verif = POSTerminal.SignVerif == 1;
                    responseDTO.txn_num = POSTerminal.TxnNum;
                    responseDTO.amount = POSTerminal.Amount;
                    responseDTO.add_amount = POSTerminal.AddAmount;
                    responseDTO.txn_type = POSTerminal.TxnType;
                    responseDTO.entry_mode = POSTerminal.EntryMode;
                    responseDTO.emv_aid = POSTerminal.emvAID;
                    responseDTO.scenario_data = POSTerminal.ScenarioData;
                    responseDTO.terminal_info = POSTerminal.TerminalInfo;
                }
                catch(Exception ex) 
                {
                    // Properties assigned before the failing one stay set, so a partly filled DTO
                    // is still logged and returned, but with success false.
                    success = false;

                    Console.WriteLine($"{ex.Message}\n{ex.StackTrace}");
                    Serilog.Log.Information($"{ex.Message}\n{ex.StackTrace}");
                }
            }
            else
            {
                try 
                {
                    // Fields are copied on the failure path only when LastResult is 1,
                    // ResponseCode is not 20 and LastErrorCode is 4. For example, LastResult 1,
                    // ResponseCode 5 and LastErrorCode 4 fills the DTO, while any other
                    // combination returns it with default values.
                    if (lastResult == 1 && (ulong)POSTerminal.ResponseCode != 20)
                    {
                        if (POSTerminal.LastErrorCode == 4)
                        {
                            // This list matches the success branch except that scenario_data and
                            // terminal_info are not copied, so they keep their default values on
                            // this path.
                            responseDTO.terminal_id = POSTerminal.TerminalID;
                            responseDTO.merchant_id = POSTerminal.MerchantID;
                            responseDTO.pan = POSTerminal.PAN;
                            responseDTO.rrn = POSTerminal.RRN;
                            responseDTO.currency = POSTerminal.Currency;
                            responseDTO.currency_code = POSTerminal.CurrencyCode;
                            responseDTO.auth_code = POSTerminal.AuthCode;
                            responseDTO.date_time = POSTerminal.DateTime;
                            responseDTO.invoice_num = POSTerminal.InvoiceNum;
                            responseDTO.exp_date = POSTerminal.ExpDate;
                            responseDTO.card_holder = POSTerminal.CardHolder;
                            responseDTO.issuer_name = POSTerminal.IssuerName;
                            responseDTO.payment_system = POSTerminal.IssuerName;
                            responseDTO.totals_debit_num = POSTerminal.TotalsDebitNum;
                            responseDTO.totals_debit_amt = POSTerminal.TotalsDebitAmt;
                            responseDTO.totals_credit_num = POSTerminal.TotalsCreditNum;
                            responseDTO.totals_credit_amt = POSTerminal.TotalsCreditAmt;
                            responseDTO.totals_cancelled_num = POSTerminal.TotalsCancelledNum;
                            responseDTO.totals_cancelled_amt = POSTerminal.TotalsCancelledAmt;
                            responseDTO.sign_verif = POSTerminal.SignVerif == 1;
                            responseDTO.txn_num = POSTerminal.TxnNum;
                            responseDTO.amount = POSTerminal.Amount;
                            responseDTO.add_amount = POSTerminal.AddAmount;
                            responseDTO.txn_type = POSTerminal.TxnType;
                            responseDTO.entry_mode = POSTerminal.EntryMode;
                            responseDTO.emv_aid = POSTerminal.emvAID;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // success is already false on this branch; the assignment keeps it false, and
                    // the exception is logged the same way as on the success path.
                    success = false;

                    Console.WriteLine($"{ex.Message}\n{ex.StackTrace}");
                    Serilog.Log.Information($"{ex.Message}\n{ex.StackTrace}");
                }
            }

            // The logged anonymous object leaves out pan, auth_code, exp_date, card_holder,
            // scenario_data and terminal_info, so those values never reach the log even when they
            // are set.
            var loggedResponse = new
            {
                responseDTO.terminal_id,
                responseDTO.merchant_id,
                responseDTO.rrn,
                responseDTO.currency,
                responseDTO.currency_code,
                responseDTO.date_time,
                responseDTO.invoice_num,
                responseDTO.issuer_name,
                responseDTO.payment_system,
                responseDTO.totals_debit_num,
                responseDTO.totals_debit_amt,
                responseDTO.totals_credit_num,
                responseDTO.totals_credit_amt,
                responseDTO.totals_cancelled_num,
                responseDTO.totals_cancelled_amt,
                responseDTO.sign_verif,
                responseDTO.txn_num,
                responseDTO.amount,
                responseDTO.add_amount,
                responseDTO.txn_type,
                responseDTO.entry_mode,
                responseDTO.emv_aid
            };

            // ResponseCode and LastErrorCode are read from the terminal again here rather than
            // taken from earlier reads, and this line sits outside both try blocks.
            Serilog.Log.Information($"ReturnValues(): LastResult={lastResult}, ResponseCode={POSTerminal.ResponseCode}, LastErrorCode={POSTerminal.LastErrorCode}, responseDTO={Newtonsoft.Json.JsonConvert.SerializeObject(loggedResponse)}");

            // Return the response DTO with success and result properties
            return new BaseResponseDTO
            {
                success = success,
                result = responseDTO
            };
        }
    }
}
