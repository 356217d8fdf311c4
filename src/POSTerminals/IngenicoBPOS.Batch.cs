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
            List<Merchant> Merchants = new List<Merchant>();
            if (POSTerminal != null)
            {
                if (CommOpenByType(config.mode))
                {
                    Boolean flagFind = true;
                    for (byte i = 1; flagFind && i < 255; i++)
                    {
                        try
                        {
                            POSTerminal.CheckConnection(i);
                            BaseResponseDTO result = ReturnValues();
                            if (result.success && !string.IsNullOrWhiteSpace(result.result.merchant_id))
                            {
                                Log.Information(string.Format("{0} => {1}", i, POSTerminal.MerchantID));
                                Merchants.Add(new Merchant
                                {
                                    id = i.ToString(),
                                    name = result.result.merchant_id
                                });
                            }
                            else
                            {
                                flagFind = false;
                            }
                        }
                        catch (Exception e)
                        {
                            flagFind = false;
                            Log.Fatal(e.Message);
                        }

                    }
                    POSTerminal.CommClose();
                }
            }
            return new Merchants
            {
                merchants = Merchants.ToArray()
            };
        }
        public override BaseResponseDTO GetBatchTotals(String merchant_id = "")
        {
            Log.Information("Start run command \"GetBatchTotals(" + merchant_id + ")\"");
            BaseResponseDTO Result = null;
            if (OpenConnect(out Result))
            {
                byte _merchant_id = 0;
                try { _merchant_id = byte.Parse(merchant_id); } catch (Exception e) { Log.Fatal(e.Message ?? ""); }
                POSTerminal.GetBatchTotals(_merchant_id);
                BaseResponseDTO r = ReturnValues();
                Result.success = r.success;
                Result.result = r.result;
                POSTerminal.CommClose();
                return Result;
            }
            else
            {
                return Result;
            }
        }
        public override BaseResponseDTO PrintBatchTotals(String merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchTotals(" + merchant_id + ")\"");
            BaseResponseDTO Result = null;
            if (OpenConnect(out Result))
            {
                byte _merchant_id = 0;
                try { _merchant_id = byte.Parse(merchant_id); } catch (Exception e) { Log.Fatal(e.Message ?? ""); }
                POSTerminal.PrintBatchTotals(_merchant_id);
                BaseResponseDTO r = ReturnValues();
                Result.success = r.success;
                Result.result = r.result;
                POSTerminal.CommClose();
                return Result;
            }
            else
            {
                return Result;
            }
        }
        public override BaseResponseDTO PrintBatchJournal(String merchant_id = "")
        {
            Log.Information("Start run command \"PrintBatchJournal(" + merchant_id + ")\"");
            BaseResponseDTO Result = null;
            if (OpenConnect(out Result))
            {
                byte _merchant_id = 0;
                try { _merchant_id = byte.Parse(merchant_id); } catch (Exception e) { Log.Fatal(e.Message ?? ""); }
                POSTerminal.PrintBatchJournal(_merchant_id);
                BaseResponseDTO r = ReturnValues();
                Result.success = r.success;
                Result.result = r.result;
                POSTerminal.CommClose();
                return Result;
            }
            else
            {
                return Result;
            }
        }
        public override BaseResponseDTO Settlement(String merchant_id = "")
        {
            Log.Information("Start run command \"Settlement(" + merchant_id + ")\"");
            BaseResponseDTO Result = null;
            if (OpenConnect(out Result))
            {
                try
                {
                    byte _merchant_id = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);
                    POSTerminal.Settlement(_merchant_id);
                    BaseResponseDTO r = ReturnValues();
                    Result.success = r.success;
                    Result.result = r.result;
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
                POSTerminal.CommClose();
                return Result;
            }
            else
            {
                return Result;
            }
        }
        public override BaseResponseDTO PrintLastSettleCopy(String merchant_id = "")
        {
            Log.Information("Start run command \"PrintLastSettleCopy(" + merchant_id + ")\"");
            BaseResponseDTO Result = null;
            if (OpenConnect(out Result))
            {
                try
                {
                    byte _merchant_id = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);
                    POSTerminal.PrintLastSettleCopy(_merchant_id);
                    BaseResponseDTO r = ReturnValues();
                    Result.success = r.success;
                    Result.result = r.result;
                }
                catch (Exception e)
                {
                    Log.Fatal(e.Message ?? "");
                }
                POSTerminal.CommClose();
                return Result;
            }
            else
            {
                return Result;
            }
        }
        public override Result BreakCurrentCommand()
        {
            Log.Information("Start run command \"BreakCurrentCommand\"");
            return Result.Fail("This is command not support");
        }
    }
}
