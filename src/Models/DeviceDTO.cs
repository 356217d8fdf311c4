/*
 * Describes a configured payment device for JSON: its bank, model, protocol and connection
 * settings. The enum member names are the text values that appear in that JSON. Newtonsoft reads
 * the properties field through ConnectPropertiesConverter, which picks the subclass from the mode
 * value. The JsonDerivedType attributes on ConnectProperties list the same three subclasses for
 * System.Text.Json polymorphic serialization.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace POSServer.Models
{
    public enum DeviceType { oschadbank, privatbank, monobank, pivdennyybank, ukrgasbank, ukrsibbank, vostokbank, avalbank, pumb }

    public enum DeviceModel { Ingenico_All, Ingenico_Desk_3200, PAX_A930, PAX_S800, QR, Verifone_All, Verifone_V520, Verifone_V675 }

    public enum ProtocolType { none, IngenicoBPOS, BPOS1_NO_CONFIRM, PrivatJSON, QRPay, VerifonePrintec }

    public enum OSFamily { unknown, win_x86, linux_x86_64 }

    public enum ConnectType { tcp, rs232, serial }

    public enum TransactionType : byte { undefined = 0, purchase = 1, refund = 2, @void = 3 }

    public class DeviceDTO
    {
        public string id { get; set; }
        public string name { get; set; }
        public DeviceType type { get; set; }
        public DeviceModel model { get; set; }
        public ProtocolType protocol { get; set; }
        [JsonConverter(typeof(ConnectPropertiesConverter))]
        public ConnectProperties properties { get; set; }
        public bool connected { get; set; }
    }

    [System.Text.Json.Serialization.JsonDerivedType(typeof(TCPConnectProperties))]
    [System.Text.Json.Serialization.JsonDerivedType(typeof(RS232ConnectProperties))]
    [System.Text.Json.Serialization.JsonDerivedType(typeof(LinuxRS232ConnectProperties))]
    public class ConnectProperties
    {
        public ConnectType mode { get; set; }
        public string merchant_id { get; set; }
    }

    public class TCPConnectProperties : ConnectProperties
    {
        public string host { get; set; }
        public uint port { get; set; }
    }

    public class RS232ConnectProperties : ConnectProperties
    {
        public uint port { get; set; }
        public uint baudrate { get; set; }
    }

    public class LinuxRS232ConnectProperties : ConnectProperties
    {
        public string port { get; set; }
        public uint baudrate { get; set; }
    }

    // Reads a device's connection properties as the subclass that its mode names.
    public class ConnectPropertiesConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => objectType == typeof(ConnectProperties);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            JObject json = JObject.Load(reader);
            // A mode that is missing or not a ConnectType name gives the base class, which holds
            // only mode and merchant_id; for example, "TCP" fails because the parse is
            // case-sensitive. A parsed mode other than tcp and rs232 gives the Linux variant,
            // whose port is a string. Enum.TryParse also accepts numeric strings, so "5" parses to
            // an undefined ConnectType and falls to the Linux case.
            ConnectProperties properties = !Enum.TryParse((string)json["mode"], out ConnectType mode) ? new ConnectProperties() : mode switch
            {
                ConnectType.tcp => new TCPConnectProperties(),
                ConnectType.rs232 => new RS232ConnectProperties(),
                _ => new LinuxRS232ConnectProperties()
            };
            // Populate fills the chosen instance from a fresh reader over the already-loaded
            // object. This sets the shared mode and merchant_id as well as the subclass's own
            // fields from the same JSON.
            serializer.Populate(json.CreateReader(), properties);
            return properties;
        }

        /// <summary>
        /// Never reached for writing because CanWrite is false, so the serializer writes the
        /// object's properties by its default means.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
