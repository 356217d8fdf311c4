/*
 * Keeps POS terminal configurations in memory, keyed by device id, and reads and writes them as
 * one JSON array file. LoadConfig parses the file, replaces the Ingenico_Desk_3200 model with
 * Ingenico_All, derives a missing protocol from the model, and puts each entry both into the
 * dictionary and, as a Device, into Program.devices. RegisterDevice does the same for one entry at
 * runtime, while Add, Delete and SetDeviceConfig change only the dictionary. SaveConfig writes
 * every entry back to fileConfig after marking it not connected.
 */
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;
using POSServer;
using System.Text.Json;
using System;
using System.Collections.Generic;
using System.IO;
using Serilog;
using System.Linq;

namespace POSServer
{
    public class DeviceConfig
    {
        private readonly object lockDevice = new object();

        /// <summary>
        /// Add, Delete and POSTerminalsInfo lock on this dictionary itself; Count, GetDeviceConfig,
        /// SetDeviceConfig and SaveConfig use it without that lock.
        /// </summary>
        private Dictionary<string, DeviceDTO> POSTerminals = new Dictionary<string, DeviceDTO>();

        public int Count { get { return POSTerminals.Count; } }

        // Сохранения настроек устройства по файлам
        public string fileConfig = string.Empty;

        public DeviceConfig()
        {
        }

        /// <summary>
        /// Stores fname so SaveConfig writes back to the same file, then loads it; LoadConfig's
        /// result is discarded, so a missing file just leaves the store empty.
        /// </summary>
        public DeviceConfig(string fname)
        {
            fileConfig = fname;
            LoadConfig(fname);
        }

        /// <summary>
        /// Returns true only if the file exists and every entry was handled; any exception is
        /// logged as fatal and gives false, and entries added before it stay registered.
        /// </summary>
        public bool LoadConfig(string fname)
        {
            bool result = false;

            if (File.Exists(fname))
            {
                using (StreamReader r = new StreamReader(fname))
                {
                    // Read configuration
                    try
                    {
                        var devices = JsonConvert.DeserializeObject<List<DeviceDTO>>(r.ReadToEnd());

                        foreach (var device in devices)
                        {
                            if (device != null)
                            {
                                // The model is replaced before the protocol lookup below, so the
                                // lookup uses Ingenico_All, and a later SaveConfig writes the new
                                // model back to the file.
                                if (device.model == DeviceModel.Ingenico_Desk_3200)
                                {
                                    device.model = DeviceModel.Ingenico_All;
                                }

                                // A protocol already set in the file is kept; only none is filled
                                // in from the model.
                                if (device.protocol == ProtocolType.none)
                                {
                                    device.protocol = POSServer.POSTerminals.Terminals.GetProtocolType(device.model);
                                }
                            }

                            Add(device.id, device);
                            Program.devices.Add(device.id, new POSServer.Device(device));
                        }
                        Serilog.Log.Information("Load devices > " + JsonConvert.SerializeObject(Program.devices));

                        result = true;

                    }
                    catch (Exception ex)
                    {
                        Log.Fatal(ex, "Unhandled error");
                    }
                }
            }

            return result;

        }

        public bool SaveConfig()
        {
            // With no file name set, as after the parameterless constructor, nothing is written
            // and false is returned.
            if (String.IsNullOrEmpty(fileConfig)) return false;

            try
            {

                // The folder is created only for a new file with a directory part, e.g. "conf" for
                // "conf/pos.json"; a bare file name is skipped.
                if (!File.Exists(fileConfig))
                {
                    // Determine whether a path is a directory or a file
                    var dir_config = System.IO.Path.GetDirectoryName(fileConfig);
                    if (!String.IsNullOrEmpty(dir_config) && !Directory.Exists(dir_config))
                        Directory.CreateDirectory(dir_config);
                }

                var devices = new List<DeviceDTO>();

                foreach (var pos in this.POSTerminals)
                {
                    // This resets the flag on the stored objects themselves, so after a save every
                    // in-memory entry also reads as not connected.
                    pos.Value.connected = false;
                    devices.Add(pos.Value);
                }

                // StringEnumConverter writes enums such as the model and protocol as names, not
                // numbers.
                var json = JsonConvert.SerializeObject(devices, Formatting.None, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> { new StringEnumConverter() }
                });
                using (StreamWriter outputFile = new StreamWriter(fileConfig))
                {
                    outputFile.WriteLine(json); // Write the file.
                    outputFile.Flush();
                    outputFile.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Fatal(ex, "Unhandled error");
                return false;
            }
            return true;
        }

        // Добавления POS для обслуживания
        public string RegisterDevice(DeviceDTO device)
        {
            // A null, empty or whitespace id becomes a new GUID string, which is also what the
            // caller gets back.
            if (String.IsNullOrWhiteSpace(device.id))
            {
                Guid newId = Guid.NewGuid();
                device.id = newId.ToString();
            }

            Add(device.id, device);
            // Registering a known id again replaces its stored configuration but keeps the Device
            // already in Program.devices.
            if (!Program.devices.ContainsKey(device.id)) Program.devices.Add(device.id, new Device(device));
            return device.id;
        }

        public void Add(string device_id, DeviceDTO config)
        {
            lock (POSTerminals)
            {
                if (POSTerminals.ContainsKey(device_id))
                {
                    POSTerminals[device_id] = config;
                }
                else
                {
                    POSTerminals.Add(device_id, config);
                }
            }
        }

        /// <summary>
        /// Removes only the configuration, not the Device in Program.devices; an unknown id still
        /// gives true, and false comes only from an exception such as a null id.
        /// </summary>
        public bool Delete(string device_id)
        {
            bool result = true;
            lock (POSTerminals)
            {
                try
                {
                    if (POSTerminals.ContainsKey(device_id))
                    {
                        POSTerminals.Remove(device_id);
                    }
                }
                catch (Exception ex)
                {
                    result = false;
                    Log.Fatal(ex, "Unhandled error");
                }
            }
            return result;
        }

        public DeviceDTO GetDeviceConfig(string device_id)
        {
            DeviceDTO deviceConfig;
            POSTerminals.TryGetValue(device_id, out deviceConfig);
            return deviceConfig;
        }

        /// <summary>
        /// Unlike Add, an unknown id is not inserted; the method returns false and stores nothing.
        /// </summary>
        public bool SetDeviceConfig(DeviceDTO config)
        {
            if (POSTerminals.ContainsKey(config.id))
            {
                POSTerminals[config.id] = config;
            }
            else return false;
            return true;
        }

        /// <summary>
        /// The array is new, but its elements are the stored objects, so changes to them show in
        /// the store.
        /// </summary>
        public DeviceDTO[] POSTerminalsInfo()
        {

            var res = new List<DeviceDTO>();

            lock (POSTerminals)
            {
                foreach (KeyValuePair<string, DeviceDTO> kvp in POSTerminals)
                {
                    res.Add(kvp.Value);
                }
            }
            return res.ToArray();
        }

    }
}
