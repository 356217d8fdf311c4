using System.CodeDom.Compiler;
using Newtonsoft.Json;

namespace POSSrv
{
    [GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class ResponseDTO
    {
        [JsonProperty("terminal_id", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? terminal_id { get; set; }

        [JsonProperty("merchant_id", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? merchant_id { get; set; }
        
        [JsonProperty("pan", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? pan { get; set; }

        [JsonProperty("rrn", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? rrn { get; set; }

        [JsonProperty("currency", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? currency { get; set; }

        [JsonProperty("currency_code", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? currency_code { get; set; }

        [JsonProperty("auth_code", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string? auth_code { get; set; }

        [JsonProperty("date_time", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public string? date_time { get; set; }

        [JsonProperty("invoice_num", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public uint invoice_num { get; set; }

        [JsonProperty("exp_date", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public string? exp_date { get; set; }

        [JsonProperty("card_holder", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string? card_holder { get; set; }

        [JsonProperty("issuer_name", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? issuer_name { get; set; }

        [JsonProperty("totals_debit_num", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_debit_num { get; set; }

        [JsonProperty("totals_debit_amt", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_debit_amt { get; set; }

        [JsonProperty("totals_credit_num", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_credit_num { get; set; }

        [JsonProperty("totals_credit_amt", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_credit_amt { get; set; }

        [JsonProperty("totals_cancelled_num", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_cancelled_num { get; set; }

        [JsonProperty("totals_cancelled_amt", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_cancelled_amt { get; set; }

        [JsonProperty("sign_verif", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public bool sign_verif { get; set; }

        [JsonProperty("txn_num", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public uint txn_num { get; set; }

        [JsonProperty("amount", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint amount { get; set; }

        [JsonProperty("add_amount", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint add_amount { get; set; }

        [JsonProperty("txn_type", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public byte txn_type { get; set; }

        [JsonProperty("entry_mode", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public byte entry_mode { get; set; }

        [JsonProperty("emv_aid", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? emv_aid { get; set; }

        [JsonProperty("scenario_data", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? scenario_data { get; set; }

        [JsonProperty("terminal_info", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? terminal_info { get; set; }

        [JsonProperty("receipt", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string? receipt { get; set; }
    }
}
