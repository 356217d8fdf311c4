/*
 * Holds the server's network, channel, client and update-check settings and stores them as JSON in
 * a file. The file-path constructor fills the object from an existing file through its public
 * properties. When no client id is stored, it gives the object a fresh GUID and writes the file
 * back; it also writes the file when it was missing. SaveConfig serializes only the public
 * properties, so private fields such as the file path and the pre-generated GUID never reach the
 * file.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using WebSocketSharp;

namespace POSServer
{
    public class ServerConfig
    {
        // Configuration
        readonly string _uuid = Guid.NewGuid().ToString();
        /// <summary>
        /// These defaults stay in effect for any key the config file omits.
        /// </summary>
        private string _server = "localhost";
        private uint _port = 9020;
        private string _channel = "main";
        private string _channelCorporate = "";
        private string _client = string.Empty;

        // Check updates setting
        private uint _check_updates_frequency = 3600;
        private uint _wait_update_day = 0;

        // Сохранения настроек устройства по файлам
        private string fileConfig = string.Empty;

        /// <summary>
        /// Setters assign only when the value differs. The string setters call Equals on the
        /// current value, so that value must not be null.
        /// </summary>
        public string server
        {
            get { return _server; }
            set { if (!_server.Equals(value)) _server = value; }
        }
        public uint port
        {
            get { return _port; }
            set { if (_port != value) _port = value; }
        }
        public string channel
        {
            get { return _channel; }
            set { if (!_channel.Equals(value)) _channel = value; }
        }

        // public корпоративный канал
        public string channelCorporate
        {
            get { return _channelCorporate; }
            set { if (!_channelCorporate.Equals(value)) _channelCorporate = value; }
        }

        // Client ID
        public string client
        {
            get { return _client; }
            set { if (!_client.Equals(value)) _client = value; }
        }

        public uint check_updates_frequency
        {
            get { return _check_updates_frequency; }
            set { if (_check_updates_frequency != value) _check_updates_frequency = value; }
        }
        public uint wait_update_day
        {
            get { return _wait_update_day; }
            set { if (_wait_update_day != value) _wait_update_day = value; }
        }

        /// <summary>
        /// Without a file path, nothing is loaded and SaveConfig returns false.
        /// </summary>
        public ServerConfig()
        {
        }

        public ServerConfig(string _fileConfig)
        {
            // Загрузка конфигурации
            fileConfig = _fileConfig;

            bool enforceSaving = false;

            try
            {
                if (File.Exists(fileConfig))
                {
                    using (StreamReader r = new StreamReader(fileConfig))
                    {
                        // PopulateObject writes through the public setters, overwriting defaults
                        // only for the keys present in the JSON.
                        JsonConvert.PopulateObject(r.ReadToEnd(), this);
                        // IsNullOrEmpty here is the websocket-sharp string extension. A missing or
                        // empty client gets this instance's GUID.
                        if (client.IsNullOrEmpty())
                        {
                            client = _uuid;
                            enforceSaving = true;
                        }
                    }
                }
                else
                {
                    // A missing file is created with the defaults on the first run.
                    enforceSaving = true;
                }

                // Сохранить изменения в конфигурации
                if (enforceSaving) SaveConfig();

            }
            catch (Exception ex)
            {
                // Failures are printed, not thrown. Values set before the error remain, and the
                // rest keep their defaults.
                Console.WriteLine(ex.Message);
            }
        }

        public bool SaveConfig()
        {
            if (String.IsNullOrEmpty(fileConfig)) return false;

            try
            {

                // A missing parent directory is created only before writing a new file; for an
                // existing file the directory is already there.
                if (!File.Exists(fileConfig))
                {
                    // Determine whether a path is a directory or a file
                    var dir_config = System.IO.Path.GetDirectoryName(fileConfig);
                    if (!String.IsNullOrEmpty(dir_config) && !Directory.Exists(dir_config))
                        Directory.CreateDirectory(dir_config);
                }

                // Save Config
                string json = JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> { new Newtonsoft.Json.Converters.StringEnumConverter() }
                });

                // StreamWriter truncates and overwrites the file with the single-line JSON.
                using (StreamWriter outputFile = new StreamWriter(fileConfig))
                {
                    outputFile.WriteLine(json); // Write the file.
                    outputFile.Flush();
                    outputFile.Close();
                }

            }
            catch (Exception ex)
            {
                // Errors are logged and reported as false rather than thrown to the caller.
                Log.Fatal(ex, "Unhandled error");
                return false;
            }
            return true;
        }
    }
}
