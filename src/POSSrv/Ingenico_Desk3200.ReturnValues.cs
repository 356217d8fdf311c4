/*
 * Waits for the terminal to answer and copies its transaction, card, totals and scenario fields
 * into a ResponseDTO. It returns that DTO wrapped in a BaseResponseDTO with a success flag. After
 * a successful wait, every field is copied. After a failed wait, most fields are copied only for
 * one combination of LastResult, ResponseCode and LastErrorCode, and success stays false. All
 * values come from the shared POSTerminal state, and one log entry is written on every path.
 */
using System;
using Serilog;
using POSSrv.Interface;
using System.Collections.Concurrent;
using System.Dynamic;

namespace POSSrv
{
    public partial class Ingenico_Desk3200 : IPOSInterface
    {
        /// <summary>
        /// Success is true only when WaitResponse succeeds and every property read completes. The
        /// result is never null, but its fields stay at their defaults on paths that copy nothing.
        /// </summary>
        private BaseResponseDTO ReturnValues()
        {
            ResponseDTO result = new ResponseDTO();
            bool success = WaitResponse(TimeOut);
            // LastResult is captured right after the wait. It both chooses the failure branch
            // below and appears in the log.
            int LastResult = POSTerminal.LastResult;
            if (success == true)
            {
                try
                {
                    // The markers printed between groups of reads narrow down which read threw,
                    // since the catch prints only the message and stack trace.
                    Console.WriteLine("352");
                    result.terminal_id = POSTerminal.TerminalID;
                    result.merchant_id = POSTerminal.MerchantID;
                    result.pan = POSTerminal.PAN;
                    result.rrn = POSTerminal.RRN;
                    result.currency = POSTerminal.Currency;
                    result.currency_code = POSTerminal.CurrencyCode;
                    result.auth_code = POSTerminal.AuthCode;
                    Console.WriteLine("361");
                    result.date_time = POSTerminal.DateTime;
                    result.invoice_num = POSTerminal.InvoiceNum;
                    result.exp_date = POSTerminal.ExpDate;
                    result.card_holder = POSTerminal.CardHolder;
                    result.issuer_name = POSTerminal.IssuerName;
                    Console.WriteLine("369");
                    result.totals_debit_num = POSTerminal.TotalsDebitNum;
                    result.totals_debit_amt = POSTerminal.TotalsDebitAmt;
                    result.totals_credit_num = POSTerminal.TotalsCreditNum;
                    result.totals_credit_amt = POSTerminal.TotalsCreditAmt;
                    result.totals_cancelled_num = POSTerminal.TotalsCancelledNum;
                    result.totals_cancelled_amt = POSTerminal.TotalsCancelledAmt;
                    // SignVerif becomes a bool by comparing with 1, so 0 or any other value gives
                    // false.
                    result.sign_verif = POSTerminal.SignVerif == 1;
                    result.txn_num = POSTerminal.TxnNum;
                    result.amount = POSTerminal.Amount;
                    result.add_amount = POSTerminal.AddAmount;
                    result.txn_type = POSTerminal.TxnType;
                    result.entry_mode = POSTerminal.EntryMode;
                    result.emv_aid = POSTerminal.emvAID;
                    Console.WriteLine("387");
                    result.scenario_data = POSTerminal.ScenarioData;
                    Console.WriteLine("391");
                    result.terminal_info = POSTerminal.TerminalInfo;
                    Console.WriteLine("395");
                }
                catch (Exception ex)
                {
                    // A read that throws turns the call into a failure. The partly filled result
                    // is still returned, keeping whatever fields were set before the exception.
                    success = false;
                    Console.WriteLine(ex.Message + "\n" + ex.StackTrace);
                }
            }
            else if ((LastResult == 1) && ((uint)POSTerminal.ResponseCode != 20))
            {
                // Reached only after a failed wait with LastResult 1 and a ResponseCode, cast to
                // uint, other than 20. For example, LastResult 1, ResponseCode 5 and LastErrorCode
                // 4 copy the same fields as the success path except scenario data and terminal
                // info, yet success stays false; any other LastErrorCode copies nothing.
                if (POSTerminal.LastErrorCode == 4)
                {
                    result.terminal_id = POSTerminal.TerminalID;
                    result.merchant_id = POSTerminal.MerchantID;
                    result.pan = POSTerminal.PAN;
                    result.rrn = POSTerminal.RRN;
                    result.currency = POSTerminal.Currency;
                    result.currency_code = POSTerminal.CurrencyCode;
                    result.auth_code = POSTerminal.AuthCode;
                    result.date_time = POSTerminal.DateTime;
                    result.invoice_num = POSTerminal.InvoiceNum;
                    result.exp_date = POSTerminal.ExpDate;
                    result.card_holder = POSTerminal.CardHolder;
                    result.issuer_name = POSTerminal.IssuerName;
                    result.totals_debit_num = POSTerminal.TotalsDebitNum;
                    result.totals_debit_amt = POSTerminal.TotalsDebitAmt;
                    result.totals_credit_num = POSTerminal.TotalsCreditNum;
                    result.totals_credit_amt = POSTerminal.TotalsCreditAmt;
                    result.totals_cancelled_num = POSTerminal.TotalsCancelledNum;
                    result.totals_cancelled_amt = POSTerminal.TotalsCancelledAmt;
                    result.sign_verif = POSTerminal.SignVerif == 1;
                    result.txn_num = POSTerminal.TxnNum;
                    result.amount = POSTerminal.Amount;
                    result.add_amount = POSTerminal.AddAmount;
                    result.txn_type = POSTerminal.TxnType;
                    result.entry_mode = POSTerminal.EntryMode;
                    result.emv_aid = POSTerminal.emvAID;
                }
            }
            // ResponseCode and LastErrorCode are read again at this point rather than taken from
            // earlier captures.
            Log.Information(string.Format("ReturnValues(): LastResult={0}, ResponseCode={1}, LastErrorCode={2}", LastResult, POSTerminal.ResponseCode, POSTerminal.LastErrorCode));
            return new BaseResponseDTO { success = success, result = result };
        }
    }
}
