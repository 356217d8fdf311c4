using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace POSServer.Models
{
    [GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class BaseResponseDTO
    {
        [JsonProperty("id", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string id { get; set; }

        [JsonProperty("message", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string msg { get; set; }

        [JsonProperty("result", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public ResponseDTO result { get; set; }

        [JsonProperty("success", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool success { get; set; } = true;

        [JsonProperty("code", Required = Required.Default)]
        public int code { get; set; } = 0;

        [JsonProperty("error", Required = Required.Default)]
        public string error { get; set; } = string.Empty;

    }
}
