/*
 * Names the embedded defaults resource and, on construction, loads the per-device-type default
 * table from it.
 */
using ZalviRen.Redbox.Application.Models.EntityTypes;
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application
{
    public class SimulatorDefaults
    {
        public const string DefaultsFileName = "simulatorDefaults.JSON";
        public Dictionary<string, Device> DeviceDefaults { get; set; }

        public SimulatorDefaults()
        {
            DeviceDefaults = (new DeviceTypeDefaults()).Defaults;
        }
    }
}
