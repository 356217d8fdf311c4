using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace POSServer
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class ResponseDTO
    {

        /// <summary>Ідентифікатор терміналу (застаріло)</summary>
        [Description("Ідентифікатор терміналу (застаріло)")]
        [JsonProperty("terminal_id", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string terminal_id { get; set; }

        /// <summary>Ідентифікатор терміналу</summary>
        [Description("Ідентифікатор терміналу")]
        [JsonProperty("terminal", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string terminal { get { return terminal_id; } }

        /// <summary>Ідентифікатор продавця</summary>
        [Description("Ідентифікатор продавця")]
        [JsonProperty("merchant_id", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string merchant_id { get; set; }

        /// <summary>PAN</summary>
        [Description("PAN")]
        [JsonProperty("pan", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string pan { get; set; }

        /// <summary>Номер карти з накладеною маскою</summary>
        [Description("Номер карти з накладеною маскою")]
        [JsonProperty("card_mask", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string card_mask { get { return pan; } }

        /// <summary>Номер транзакції</summary>
        [Description("Номер транзакції")]
        [JsonProperty("rrn", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string rrn { get; set; }

        /// <summary>Назва грошової одиниці згідно стандарту. Наприклад, ГРН</summary>
        [Description("Назва грошової одиниці згідно стандарту. Наприклад, ГРН")]
        [JsonProperty("currency", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string currency { get; set; }

        /// <summary>Код грошової одиниці. Наприклад, 980</summary>
        [Description("Код грошової одиниці. Наприклад, 980")]
        [JsonProperty("currency_code", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string currency_code { get; set; }

        /// <summary>Код авторизації</summary>
        [Description("Код авторизації")]
        [JsonProperty("auth_code", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string auth_code { get; set; }

        private string _date_time = DateTime.Now.ToString();
        /// <summary>Дата та час проведення операції</summary>
        [Description("Дата та час проведення операції")]
        [JsonProperty("date_time", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public string date_time
        {
            get
            {
                if (string.IsNullOrEmpty(_date_time))
                    return DateTime.Now.ToString();
                else
                    return _date_time;
            }
            set { _date_time = value; }
        }

        /// <summary>Термін придатності картки у форматі РРММ</summary>
        [Description("Термін придатності картки у форматі РРММ")]
        [JsonProperty("exp_date", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string exp_date { set; get; }

        /// <summary>Номер чеку (застаріло)</summary>
        [Description("Номер чеку (застаріло)")]
        [JsonProperty("invoice_num", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public uint invoice_num { set; get; }

        /// <summary>Номер чеку</summary>
        [Description("Номер чеку")]
        [JsonProperty("receipt_no", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string receipt_no { get { return invoice_num.ToString(); } }

        /// <summary>Власник картки (застаріло)</summary>
        [Description("Власник картки (застаріло)")]
        [JsonProperty("card_holder", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string card_holder { get; set; }

        /// <summary>Власник картки</summary>
        [Description("Власник картки")]
        [JsonProperty("owner_name", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string owner_name { get { return card_holder; } }

        /// <summary>Назва емітента</summary>
        [Description("Назва емітента")]
        [JsonProperty("issuer_name", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string issuer_name { get; set; }

        /// <summary>Платіжна система</summary>
        [Description("Платіжна система")]
        [JsonProperty("payment_system", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string payment_system { get; set; }

        /// <summary>Загальна кількість чеків за операційний день</summary>
        [Description("Загальна кількість чеків за операційний день")]
        [JsonProperty("totals_debit_num", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_debit_num { get; set; }

        [JsonProperty("totals_debit_amt", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_debit_amt { get; set; }

        /// <summary>Загальна кількість чеків за операційний день</summary>
        [Description("Загальна кількість чеків за операційний день")]
        [JsonProperty("totals_credit_num", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_credit_num { get; set; }

        [JsonProperty("totals_credit_amt", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_credit_amt { get; set; }

        /// <summary>Загальна кількість чеків повернення за операційний день</summary>
        [Description("Загальна кількість чеків повернення за операційний день")]
        [JsonProperty("totals_cancelled_num", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_cancelled_num { get; set; }

        [JsonProperty("totals_cancelled_amt", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint totals_cancelled_amt { get; set; }

        /// <summary>Підпис власника (застаріло)</summary>
        [Description("Підпис власника (застаріло)")]
        [JsonProperty("sign_verif", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public bool sign_verif { get; set; }

        /// <summary>Підпис власника</summary>
        [Description("Підпис власника")]
        [JsonProperty("signature_required", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public bool signature_required { get { return sign_verif; } }

        /// <summary>Номер транзакції</summary>
        [Description("Номер транзакції")]
        [JsonProperty("txn_num", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public uint txn_num { get; set; }

        /// <summary>Сума операції (застаріло)</summary>
        [Description("Сума операції (застаріло)")]
        [JsonProperty("amount", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint amount { get; set; }

        /// <summary>Сума операції</summary>
        [Description("Сума операції")]
        [JsonProperty("value", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint value { get { return amount; } }

        /// <summary>Сума знижки</summary>
        [Description("Сума знижки")]
        [JsonProperty("add_amount", Required = Required.Always, NullValueHandling = NullValueHandling.Ignore)]
        public uint add_amount { get; set; }

        /// <summary>Тип транзакції</summary>
        [Description("Тип транзакції")]
        [JsonProperty("txn_type", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public byte txn_type { get; set; }

        /// <summary>Метод введення картки</summary>
        [Description("Метод введення картки")]
        [JsonProperty("entry_mode", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public ushort entry_mode { get; set; }

        [JsonProperty("emv_aid", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string emv_aid { get; set; }

        [JsonProperty("scenario_data", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string scenario_data { get; set; }

        /// <summary>Інформація про термінал</summary>
        [Description("Інформація про термінал")]
        [JsonProperty("terminal_info", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string terminal_info { get; set; }

        [JsonProperty("receipt", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string receipt { get; set; }

        private string _bankAcquirer = string.Empty;
        /// <summary>Банк-еквайринг (застаріло)</summary>
        [Description("Банк-еквайринг (застаріло)")]
        [JsonProperty("bank_acquirer", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string bankAcquirer
        {
            get
            {
                if (string.IsNullOrEmpty(_bankAcquirer))
                    return terminal_id;
                else
                    return _bankAcquirer;
            }
            set
            {
                _bankAcquirer = value;
            }
        }

        /// <summary>Банк-еквайринг</summary>
        [Description("Банк-еквайринг")]
        [JsonProperty("bank_name", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string bank_name { get { return bankAcquirer; } }

        [JsonProperty("acquirer_and_seller", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string acquirer_and_seller { get { return bankAcquirer; } }

        /// <summary>Тип провайдера</summary>
        [Description("Тип провайдера")]
        [JsonProperty("provider_type", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string provider_type { get { return "POSCONTROL"; } }

        [Description("Додаткова інформація від терміналу")]
        [JsonProperty("data", Required = Required.Default)]
        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties; }
            set { _additionalProperties = value; }
        }

        private IDictionary<string, object> _additionalProperties = new Dictionary<string, object>();
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class Merchant
    {

        [JsonProperty("id", Required = Required.Always)]
        public string id { get; set; } = string.Empty;

        [JsonProperty("name", Required = Required.Default)]
        public string name { get; set; } = string.Empty;
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "10.3.1.0 (Newtonsoft.Json v11.0.0.0)")]
    public class Merchants
    {

        [JsonProperty("merchants", Required = Required.Always)]
        public Merchant[] merchants { get; set; }
    }
}
