/*
 * Replaces a device's connection properties with a concrete subtype chosen by the JSON object's
 * mode field. SetConnectParams reads mode with System.Text.Json, then hands the whole object's
 * text to Newtonsoft.Json. Newtonsoft deserializes it into the TCP, RS232 or Linux serial
 * properties class. The previous properties are kept aside and restored when no new object is
 * produced or an exception occurs, so a failed call leaves the device as it was.
 */
using System;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json;

namespace POSServer
{
    public static class ConnectParams
    {
        public static bool SetConnectParams(DeviceDTO deviceDTO, JsonElement connectParams)
        {
            bool result = false;

            ConnectProperties previousProperties = deviceDTO.properties;
            // Cleared so the null check below can tell whether any case produced an object.
            deviceDTO.properties = null;

            try
            {
                if (connectParams.TryGetProperty("mode", out JsonElement mode))
                {
                    // Enum.TryParse without ignoreCase is case-sensitive, so "TCP" does not match
                    // tcp and leaves the properties null.
                    if (Enum.TryParse(mode.GetString(), out ConnectType connectType))
                    {
                        switch (connectType)
                        {
                            case ConnectType.tcp:
                                deviceDTO.properties = JsonConvert.DeserializeObject<TCPConnectProperties>(connectParams.ToString());
                                break;
                            case ConnectType.rs232:
                                deviceDTO.properties = JsonConvert.DeserializeObject<RS232ConnectProperties>(connectParams.ToString());
                                break;
                            case ConnectType.serial:
                                deviceDTO.properties = JsonConvert.DeserializeObject<LinuxRS232ConnectProperties>(connectParams.ToString());
                                break;
                        }
                    }
                }

                if (deviceDTO.properties == null)
                {
                    deviceDTO.properties = previousProperties;
                }
                else
                {
                    result = true;
                }

            }
            catch (Exception ex)
            {
                // A mode that is not a JSON string makes GetString throw, which ends up here,
                // returns false and keeps the old properties.
                Serilog.Log.Fatal(ex.Message ?? "");
                deviceDTO.properties = previousProperties;
            }

            return result;
        }
    }
}
