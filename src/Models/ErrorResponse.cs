/*
 * Shapes of JSON bodies: an error reply whose result can carry the failed data, validation failure
 * details, and a purchase request with unsigned amount and discount.
 */
namespace POSServer.Models
{
    public class ErrorResponse
    {
        public bool success { get; set; }
        public int code { get; set; }
        public string error { get; set; } = string.Empty;
        public object result { get; set; }
    }

    public class ValidationError
    {
        public string msg { get; set; } = string.Empty;
        public string type { get; set; } = string.Empty;
    }

    public class HTTPValidationError
    {
        public ValidationError[] Detail { get; set; }
    }

    public class PerformPurchaseDTO
    {
        public string id { get; set; }
        public ulong amount { get; set; }
        public ulong discount { get; set; }
        public string merchant_id { get; set; }
    }
}
