using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace POSServer.Models
{
    [GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class PerformVoidDTO
    {
        [JsonProperty("id", Required = Required.Default)]
        public string id { get; set; }

        [JsonProperty("merchant_id", Required = Required.Default)]
        public string? merchant_id { get; set; }

        [JsonProperty("invoicenum", Required = Required.Default)]
        public string invoicenum { get; set; } = string.Empty;

        [JsonProperty("rrn", Required = Required.Default)]
        public string rrn { get; set; } = string.Empty;

        [JsonProperty("amount", Required = Required.Default)]
        public ulong amount { get; set; } = 0;

        [JsonProperty("discount", Required = Required.Default)]
        public ulong discount { get; set; } = 0;
    }
}
