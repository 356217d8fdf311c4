/*
 * Keeps POS terminal configurations in a dictionary keyed by device id, and loads and saves them
 * as a single JSON array file. LoadConfig puts each entry from the file into the dictionary and,
 * as a Device, into Program.devices, storing the entries exactly as read. RegisterDevice, Add and
 * SetDeviceConfig change only the dictionary, and SaveConfig writes its contents back to the file
 * name given to the constructor.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace POSSrv
{
    public class DeviceConfig
    {

        private Dictionary<string, DeviceDTO> POSTerminals = new Dictionary<string, DeviceDTO>();

        public string fileConfig = string.Empty;

        public DeviceConfig()
        {
        }

        /// <summary>
        /// Remembers fname for SaveConfig and then loads it; the success flag is dropped, so a
        /// missing file just leaves the store empty.
        /// </summary>
        public DeviceConfig(string fname)
        {
            fileConfig = fname;
            LoadConfig(fname);
        }



        /// <summary>
        /// True means every entry was added; any exception is logged as fatal and returns false,
        /// and entries added before it stay registered.
        /// </summary>
        public bool LoadConfig(string fname)
        {
            bool result = false;
            if (System.IO.File.Exists(fname))
                using (System.IO.StreamReader file = new System.IO.StreamReader(fname))
                {
                    try
                    {
                        List<DeviceDTO> conf = Newtonsoft.Json.JsonConvert.DeserializeObject<List<DeviceDTO>>(file.ReadToEnd());
                        foreach (DeviceDTO device in conf)
                        {
                            Add(device.id, device);
                            Program.devices.Add(device.id, new Device(device));
                        }
                        result = true;
                    }
                    catch (Exception e)
                    {
                        Log.Fatal(e, "Unhandled error");
                    }
                };      
            
            return result;
        }




        public bool SaveConfig()
        {
            // With no file name, as after the parameterless constructor, nothing is written.
            if (string.IsNullOrEmpty(fileConfig)) return false;

            try
            {
                // A missing folder is created only for a new file whose path has a directory part,
                // e.g. "conf" for "conf/pos.json".
                if (!System.IO.File.Exists(fileConfig))
                {
                    string dir = System.IO.Path.GetDirectoryName(fileConfig);
                    if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                        System.IO.Directory.CreateDirectory(dir);
                }

                var lang = new List<DeviceDTO>();
                foreach (var conf in POSTerminals)
                {
                    lang.Add(conf.Value);
                }

                // Enums are written by name, and the writer below replaces any previous contents
                // of the file.
                string json = JsonConvert.SerializeObject(lang, Formatting.None, new JsonSerializerSettings { Converters = new List<JsonConverter> { new StringEnumConverter() } });

                using (System.IO.StreamWriter file = new System.IO.StreamWriter(fileConfig))
                {
                    file.WriteLine(json);
                    file.Flush();
                    file.Close();
                }
            }
            catch (Exception e)
            {
                Log.Fatal(e, "Unhandled error");
                return false;
            }

            return true;
        }

        public string RegisterDevice(DeviceDTO device)
        {

            // A blank id becomes a new GUID string; the entry is not added to Program.devices.
            if (string.IsNullOrWhiteSpace(device.id))
            {
                Guid NewGuid = Guid.NewGuid();
                device.id = NewGuid.ToString();
            }

            Add(device.id, device);
            return device.id;
        }


        /// <summary>
        /// A second call with the same id overwrites the earlier configuration instead of failing.
        /// </summary>
        public void Add(string device_id, DeviceDTO config)
        {
            lock (POSTerminals)
            {
                if (POSTerminals.ContainsKey(device_id)){
                    POSTerminals[device_id] = config;
                }else{
                    POSTerminals.Add(device_id, config);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown id.
        /// </summary>
        public DeviceDTO GetDeviceConfig(string device_id)
        {
            POSTerminals.TryGetValue(device_id, out DeviceDTO device);
            return device;
        }

        /// <summary>
        /// Only replaces an existing entry; an unknown id returns false and stores nothing.
        /// </summary>
        public bool SetDeviceConfig(DeviceDTO config)
        {
            if (POSTerminals.ContainsKey(config.id))
            {
                POSTerminals[config.id] = config;
            }
            else
            {
                return false;
            }
            return true;
        }

        public DeviceDTO[] POSTerminalsInfo()
        {
            var retVal = new DeviceDTO[] { };
            var list = retVal.ToList();
            // Values are copied under the lock into a new array whose elements are the stored
            // objects themselves.
            lock (POSTerminals)
            {
                foreach (var conf in POSTerminals)
                {
                    list.Add(conf.Value);
                }
            }
            return list.ToArray();
        }

    }
}
