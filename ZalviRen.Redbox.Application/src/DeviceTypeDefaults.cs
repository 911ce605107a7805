/*
 * Loads per-device-type default settings from an embedded JSON resource at construction and
 * indexes them by device type for lookup.
 */
using ZalviRen.Redbox.Application.Models.EntityTypes;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;

namespace ZalviRen.Redbox.Application
{
    public class DeviceTypeDefaults
    {
        public Dictionary<string, Device> Defaults { get; set; }

        public DeviceTypeDefaults()
        {
            Defaults = new Dictionary<string, Device>();
            DeviceDefaultJSON defaultJSON;

            using (StreamReader streamReader = new StreamReader(SimulatorUtilities.GetEmbeddedResourceStream(SimulatorDefaults.DefaultsFileName)))
            {
                defaultJSON = JsonConvert.DeserializeObject<DeviceDefaultJSON>(streamReader.ReadToEnd());
            }

            foreach(Device device in defaultJSON.DeviceDefaults)
            {
                // Add throws on a repeated or null DeviceType, so each record in the resource
                // needs a distinct, non-null type.
                Defaults.Add(device.DeviceType, device);
            }
        }

        /// <summary>
        /// Top-level shape of the resource: a single DeviceDefaults array of device records.
        /// </summary>
        public class DeviceDefaultJSON
        {
            public List<Device> DeviceDefaults { get; set; }
        }
    }
}
