/*
 * Runs two terminal commands, settlement and a reprint of the last settlement copy, through the
 * same steps: open the connection, parse the merchant id into a byte terminal id, issue the
 * command on POSTerminal, copy success and result from ReturnValues, then close the link.
 * Exceptions are logged and turned into a failed response with the exception status code and
 * message.
 */
using Newtonsoft.Json;
using POSSrv.Interface;
using POSSrv.Model;
using Serilog;

namespace POSSrv
{
    public partial class Ingenico_Desk3200 : IPOSInterface
    {
        public BaseResponseDTO Settlement(string merchant_id = "")
        {
            Log.Information($"Start run command \"Settlement({merchant_id})\"");

            BaseResponseDTO result = null;

            // OpenConnect assigns result through its out parameter; on failure that response is
            // returned at once, without reaching CommClose below.
            if (!OpenConnect(out result))
            {
                return result;
            }

            try
            {
                // A blank id maps to 0 and "12" gives 12, while non-numeric text or values outside
                // 0–255 make byte.Parse throw, which lands in the catch.
                byte tid = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);

                POSTerminal.Settlement(tid);

                var respond = ReturnValues();

                result.success = respond.success;
                result.result = respond.result;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message);
                result.success = false;
                result.code = POSCode.Code(POSCode.Status.Exception);
                result.error = ex.Message;
            }

            // Reached after both success and a caught exception, so the link is closed either way.
            POSTerminal.CommClose();

            return result;
        }

        public BaseResponseDTO PrintLastSettleCopy(string merchant_id = "")
        {
            Log.Information($"Start run command \"PrintLastSettleCopy({merchant_id})\"");

            BaseResponseDTO result = null;

            if (!OpenConnect(out result))
            {
                return result;
            }

            try
            {
                // Same id rules as in Settlement.
                byte tid = string.IsNullOrWhiteSpace(merchant_id) ? (byte)0 : byte.Parse(merchant_id);

                POSTerminal.PrintLastSettleCopy(tid);

                var respond = ReturnValues();

                result.success = respond.success;
                result.result = respond.result;
            }
            catch (Exception ex)
            {
                Log.Fatal(ex.Message);
                result.success = false;
                result.code = POSCode.Code(POSCode.Status.Exception);
                result.error = ex.Message;
            }

            POSTerminal.CommClose();

            return result;
        }
    }
}
