/*
 * Batch and merchant commands for an Ingenico terminal: finding merchant slots, reading and
 * printing batch totals and the journal, settling, and reprinting the last settlement. Each
 * command opens the terminal link, sends one POSTerminal call with a merchant index byte, reads
 * the outcome through ReturnValues, copies success and result into the response, and then calls
 * CommClose. GetMerchants instead probes indexes upward from 1 with CheckConnection. Merchant IDs
 * arrive as decimal strings and are parsed into that byte index.
 */
using System;
using System.Collections.Generic;
using Serilog;

namespace POSServer.POSTerminals
{
    public partial class IngenicoBPOS : POSInterfaceBase
    {
        public override Merchants GetMerchants()
        {
            Log.Information("Start run command \"GetMerchants\"");
            List<Merchant> merchants = new List<Merchant>();
            if (POSTerminal != null)
            {
                if (CommOpenByType(config.mode))
                {
                    // The scan ends on the first index that yields no merchant ID or throws. The
                    // byte bound stops at 254, because i++ from 254 gives 255 and fails the test;
                    // a bound of 255 would wrap i to 0 and never end.
                    Boolean flagFind = true;
                    for (byte i = 1; flagFind && i < 255; i++)
                    {
                        try
                        {
                            // CheckConnection leaves its outcome on the terminal, and ReturnValues
                            // turns it into a response whose result.merchant_id names the slot.
                            POSTerminal.CheckConnection(i);
                            BaseResponseDTO result = ReturnValues();
                            if (result.success && !string.IsNullOrWhiteSpace(result.result.merchant_id))
                            {
                                // This logs the terminal's MerchantID property, while the stored
                                // name is taken from the response.
                                Log.Information(string.Format("{0} => {1}", i, POSTerminal.MerchantID));
                                merchants.Add(new Merchant
                                {
                                    id = i.ToString(),
                                    name = result.result.merchant_id
                                });
                            }
                            else
                            {
                                // Indexes are treated as contiguous: with slots 1 and 2 filled and
                                // 3 empty, the list holds two merchants and index 4 is never
                                // probed.
                                flagFind = false;
                            }
                        }
                        catch (Exception e)
                        {
                            flagFind = false;
                            Log.Fatal(e.Message);
                        }

                    }
                    // The link is closed only in the branch where CommOpenByType succeeded.
                    POSTerminal.CommClose();
                }
            }
            // A missing terminal or a failed open gives an empty array, not null.
            return new Merchants
            {
                merchants = merchants.ToArray()
            };
        }
        public override BaseResponseDTO GetBatchTotals(String merchant_id = "")
        {
            Log.Information("Start run command \"GetBatchTotals(" + merchant_id + ")\"");
            BaseResponseDTO response = null;
            // When opening fails, the response is returned exactly as OpenConnect filled it.
            if (OpenConnect(out response))
            {
                byte merchantIdx = 0;
                // Blank, non-numeric or out-of-range text such as "300" fails to parse and is only
                // logged, so the command still goes out for index 0.
                try { merchantIdx = byte.Parse(merchant_id); } catch (Exception e) { Log.Fatal(e.Message ?? ""); }
                POSTerminal.GetBatchTotals(merchantIdx);
                BaseResponseDTO returned = ReturnValues();
                // Only success and result are overwritten; any other fields OpenConnect set on the
                // response are kept.
                response.success = returned.success;
                response.result = returned.result;
                POSTerminal.CommClose();
                return response;
            }
            else
            {
                return response;
            }
        }
        public override BaseResponseDTO PrintBatchTotals(String merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchTotals(" + merchant_id + ")\"");
            BaseResponseDTO response = null;
            if (OpenConnect(out response))
            {
                byte merchantIdx = 0;
                // Same parsing rule as the totals query: bad text falls back to index 0 and the
                // print is still sent.
                try { merchantIdx = byte.Parse(merchant_id); } catch (Exception e) { Log.Fatal(e.Message ?? ""); }
                POSTerminal.PrintBatchTotals(merchantIdx);
                BaseResponseDTO returned = ReturnValues();
                response.success = returned.success;
                response.result = returned.result;
                POSTerminal.CommClose();
                return response;
            }
            else
            {
                return response;
            }
        }
        public override BaseResponseDTO PrintBatchJournal(String merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchJournal(" + merchant_id + ")\"");
            BaseResponseDTO response = null;
            if (OpenConnect(out response))
            {
                byte merchantIdx = 0;
                // Same fallback to index 0 on unparsable text.
                try { merchantIdx = byte.Parse(merchant_id); } catch (Exception e) { Log.Fatal(e.Message ?? ""); }
                POSTerminal.PrintBatchJournal(merchantIdx);
                BaseResponseDTO returned = ReturnValues();
                response.success = returned.success;
                response.result = returned.result;
                POSTerminal.CommClose();
                return response;
            }
            else
            {
                return response;
            }
        }
        public override BaseResponseDTO Settlement(String merchant_id = "")
        {
            Log.Information("Start run command \"Settlement(" + merchant_id + ")\"");
            BaseResponseDTO response = null;
            if (OpenConnect(out response))
            {
                try
                {
                    // Only blank text maps to 0 here. Text like "abc" throws into the catch below,
                    // so no settlement is sent and the caller gets an Exception status instead of
                    // a silent index 0.
                    byte merchantIdx = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);
                    POSTerminal.Settlement(merchantIdx);
                    BaseResponseDTO returned = ReturnValues();
                    response.success = returned.success;
                    response.result = returned.result;
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                    response.success = false;
                    response.code = Interface.POSCode.Code(Interface.POSCode.Status.Exception);
                    response.error = e.Message;
                }
                // Placed after the catch, so the link is closed whether the command succeeded or
                // threw.
                POSTerminal.CommClose();
                return response;
            }
            else
            {
                return response;
            }
        }
        public override BaseResponseDTO PrintLastSettleCopy(String merchant_id = "")
        {
            Log.Information("Start run command \"PrintLastSettleCopy(" + merchant_id + ")\"");
            BaseResponseDTO response = null;
            if (OpenConnect(out response))
            {
                try
                {
                    // Same rule as Settlement: blank means 0, and bad text is reported as an
                    // exception rather than falling back to 0.
                    byte merchantIdx = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);
                    POSTerminal.PrintLastSettleCopy(merchantIdx);
                    BaseResponseDTO returned = ReturnValues();
                    response.success = returned.success;
                    response.result = returned.result;
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                    response.success = false;
                    response.code = Interface.POSCode.Code(Interface.POSCode.Status.Exception);
                    response.error = e.Message;
                }
                POSTerminal.CommClose();
                return response;
            }
            else
            {
                return response;
            }
        }
        public override Result BreakCurrentCommand()
        {
            Log.Information("Start run command \"BreakCurrentCommand\"");
            // The terminal is never contacted; every call returns a failed Result.
            return Result.Fail("This is command not support");
        }
    }
}
