/*
 * Base64-wraps UTF-8 text for database columns and maps a stored transaction code to
 * TransactionType, returning undefined for codes the enum does not declare.
 */
namespace POSServer.DataStorage;

public static class ConverData
{
    public static string SetData(string data)
    {
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(data));
    }

    public static string GetData(string base64Data)
    {
        // Null or empty input yields null rather than an empty string.
        if (string.IsNullOrEmpty(base64Data)) return null;
        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64Data));
    }

    public static TransactionType GetTransactionType(byte codeTxnType)
    {
        return Enum.IsDefined(typeof(TransactionType), codeTxnType)
            ? (TransactionType)Enum.ToObject(typeof(TransactionType), codeTxnType)
            : TransactionType.undefined;
    }
}
