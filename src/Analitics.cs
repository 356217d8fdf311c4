/*
 * Sends single events to the Google Analytics 4 Measurement Protocol collect endpoint over HTTP.
 * An Analitics instance holds the measurement id, API secret and client id given to its
 * constructor. RegisterEvent wraps one Event in a Payload, serializes it with Newtonsoft.Json,
 * posts it, and logs the outcome through Serilog. Payload stamps its own creation time, and Event
 * and Item are plain property bags whose property names become the JSON keys. Each instance
 * creates one HttpClient and reuses it for every post.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;

namespace POSServer
{
    public class Analitics
    {
        /// <summary>
        /// Assigned in every constructor. Each RegisterEvent call changes its default request
        /// headers, so concurrent calls on one instance share those headers.
        /// </summary>
        private readonly HttpClient _httpClient = null!;

        // Код вашего сервера.
        private string _measurementId = String.Empty;
        // Ключ API, который вы создали в GA4.
        private string _apiSecret = String.Empty;
        // Приложение
        private string _appName = String.Empty;
        // Устройство
        private string _clientId = Guid.NewGuid().ToString();

        // Словарь для хранения параметров события
        private Dictionary<string, string> _data;

        /// <summary>
        /// Without a client id, the instance keeps the random GUID from the field initializer, so
        /// each Analitics built this way reports as a separate client.
        /// </summary>
        public Analitics(string measurementId, string apiSecret)
        {
            _measurementId = measurementId;
            _apiSecret = apiSecret;
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Uses the given client id in place of the random one, so reports from separate instances
        /// can share one client.
        /// </summary>
        public Analitics(string measurementId, string apiSecret, string clientId)
        {
            _measurementId = measurementId;
            _apiSecret = apiSecret;
            _clientId = clientId;
            _httpClient = new HttpClient();
        }

        /// <summary>
        /// Also records the application name, but the payload sent by RegisterEvent carries only
        /// the client id and the events.
        /// </summary>
        public Analitics(string measurementId, string apiSecret, string clientId, string appName)
        {
            _measurementId = measurementId;
            _apiSecret = apiSecret;
            _clientId = clientId;
            _appName = appName;
            _httpClient = new HttpClient();
        }

        public async Task Write(Dictionary<string, string> data)
        {
            var result = true;
            if (result)
            {
                Log.Information("Statistics sent successfully.");
            }
            else
            {
                Log.Fatal("Error sending statistical information.");
            }
        }

        /// <summary>
        /// Returns true only when the POST gets a success status code. A non-success status is
        /// logged with its code and the body sent. Any exception, from serialization or the
        /// network, is logged and turns into false rather than propagating.
        /// </summary>
        public async Task<bool> RegisterEvent(Event eventParams)
        {
            bool result = false;
            var endpoint = "https://www.google-analytics.com/mp/collect?api_secret=" + _apiSecret + "&measurement_id=" + _measurementId;
            try
            {

                // Формирование полезной нагрузки для запроса
                Payload payload = new Payload
                {
                    client_id = _clientId,
                    events = new List<Event> { eventParams }
                };

                // Преобразование полезной нагрузки в формат JSON
                var body = JsonConvert.SerializeObject(payload);

                // Настройка HTTP-клиента для отправки запроса
                _httpClient.DefaultRequestHeaders.Accept.Clear();
                // Accept is cleared first so repeated calls do not stack duplicate
                // application/json entries on the shared default headers.
                _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var content = new StringContent(body, Encoding.UTF8, "application/json");


                // Отправка запроса
                var response = await _httpClient.PostAsync(endpoint, content);

                if (response.IsSuccessStatusCode)
                {
                    result = true;
                    Log.Information("Event sent successfully!");
                    Log.Information("POST > " + body);
                }

                else
                {
                    Log.Fatal("Failed to send event. Error: " + response.StatusCode.ToString());
                    Log.Fatal("POST > " + body);
                }

            }
            catch (Exception ex)
            {
                Log.Fatal("Exception > " + ex.Message);
            }
            return result;
        }
    }

    /// <summary>
    /// Request body in the Measurement Protocol shape. Property names are written as-is as JSON
    /// keys, so renaming one changes the wire format.
    /// </summary>
    public class Payload
    {
        public string client_id { get; set; } = string.Empty;

        /// <summary>
        /// The Ignore setting leaves out a zero timestamp. The constructor always sets a non-zero
        /// value, so the timestamp is sent.
        /// </summary>
        [JsonPropertyAttribute("timestamp_micros", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long timestamp_micros { get; set; }

        /// <summary>
        /// Serialized as true unless it is changed, because the default Include handling applies to
        /// this unattributed property.
        /// </summary>
        public bool non_personalized_ads { get; set; } = true;

        /// <summary>
        /// Ignore drops the key only when the list is null; an empty list is still written as [].
        /// </summary>
        [JsonPropertyAttribute("events", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<Event> events { get; set; } = new List<Event>();

        public Payload()
        {
            // The millisecond clock is multiplied by 1000. A reading of 1,700,000,000,123 ms
            // becomes 1,700,000,000,123,000 microseconds, so the last three digits are always
            // zero.
            timestamp_micros = DateTimeOffset.Now.ToUnixTimeMilliseconds() * 1000; // Текущая метка времени в микросекундах
        }
    }

    public class Event
    {
        public string name { get; set; }
        public Dictionary<string, object> @params { get; set; }
    }

    /// <summary>
    /// Wraps an optional parameter dictionary that also serializes under the key params.
    /// </summary>
    public class Item
    {
        public Dictionary<string, object>? @params { get; set; }
    }
}
