/*
 * Declares what a terminal driver exposes: a ping, terminal, acquirer and merchant lookups,
 * purchase and refund, and per-merchant batch totals, journal, settlement and last-settlement
 * printing, most returning a BaseResponseDTO.
 */
namespace POSServer.Interface;

// The commands that the program runs on a terminal driver.
public interface IPOSInterface
{
    Result lastOperationResult { get; set; }

    Result Ping();

    Result GetTerminalInfo();

    Dictionary<int, string> GetAcquirers();

    Merchants GetMerchants();

    BaseResponseDTO Purchase(PerformPurchaseDTO value);

    BaseResponseDTO Refund(PerformVoidDTO value);

    BaseResponseDTO GetBatchTotals(string merchant_id = "");

    BaseResponseDTO PrintBatchTotals(string merchant_id = "");

    BaseResponseDTO PrintBatchJournal(string merchant_id = "");

    BaseResponseDTO Settlement(string merchant_id = "");

    BaseResponseDTO PrintLastSettleCopy(string merchant_id = "");
}
