/*
 * Row model for Batch rows read by GetTransactionsByCondition; columns left NULL keep these
 * defaults, such as the undefined type.
 */
namespace POSServer.DataStorage;

public class TerminalTransaction
{
    public string Id_Request { get; set; } = string.Empty;
    public string Id_Terminal { get; set; } = string.Empty;
    public byte TxnTypeCode { get; set; } = 0;
    public TransactionType TxnType { get; set; } = TransactionType.undefined;
    public string TransactionData { get; set; } = string.Empty;
    public DateTime TransactionDate { get; set; } = DateTime.Now;
}
