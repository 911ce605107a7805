/*
 * Builds a simulation from an embedded JSON resource and fills empty string fields on each device
 * from per-device-type defaults. The constructor stores the resource name and defaults table, then
 * loads and deserializes the resource, and only then applies defaults to the deserialized devices.
 * Any exception during construction is logged and swallowed. Simulation then holds whatever was
 * assigned before the failure.
 */
using System;
using ZalviRen.Utils.Logging;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using ZalviRen.Redbox.Application.Models.EntityTypes;
using ZalviRen.Redbox.Application;

namespace ZalviRen.Redbox.Application
{
    public class SimulatorInfo
    {
        private static readonly ILog Log = LogProvider.For<SimulatorInfo>();

        private string _simulationFileName;
        private Simulation _simulation;
        private SimulatorDefaults _simulationDefaults;

        public Simulation Simulation => _simulation;

        public SimulatorInfo(string simulationFileName, SimulatorDefaults simulationDefaults)
        {
            try
            {
                _simulationFileName = simulationFileName;
                // Assigned before loading so Simulation still returns the empty instance if
                // opening or reading the resource throws.
                _simulation = new Simulation();
                _simulationDefaults = simulationDefaults;
                // Both fields above must already be set, since loading reads the file name and the
                // defaulting step reads the defaults table.
                PopulateSimulationInfoFromJSON();
            }
            catch(Exception ex)
            {
                Log.ErrorFormat("Error creating SimulatorInfo from {simulationFileName}. ex: {ex}", simulationFileName, ex);
            }
        }

        private void PopulateSimulationInfoFromJSON()
        {
            using (StreamReader streamReader = new StreamReader(SimulatorUtilities.GetEmbeddedResourceStream(_simulationFileName)))
            {
                var jsonResult = streamReader.ReadToEnd();
                // Replaces the placeholder. Properties absent from the JSON keep the empty lists
                // from Simulation's constructor.
                _simulation = JsonConvert.DeserializeObject<Simulation>(jsonResult);
            }
            ApplySimulatorDefaults();
        }

        private void ApplySimulatorDefaults()
        {
            ApplyDeviceDefaults();
        }

        private void ApplyDeviceDefaults()
        {
            // An empty table skips all defaulting. A null table throws here, and the constructor
            // catches it.
            if (_simulationDefaults.DeviceDefaults.Count() > 0)
            {
                // TryGetValue throws for a device whose DeviceType is null. That ends the loop and
                // leaves later devices without defaults.
                foreach (Device device in _simulation.Devices)
                {
                    // Set the default settings for each device
                    _simulationDefaults.DeviceDefaults.TryGetValue(device.DeviceType, out Device defaultDevice);

                    // A device type missing from the table leaves defaultDevice null, so the
                    // device keeps its values.
                    if (defaultDevice != null)
                    {
                        // A field is replaced only when the device's value is null or empty and
                        // the default's is not. For example, ModelName null with default "X"
                        // becomes "X", while "A" stays "A"; if both are empty, the device's own
                        // null or empty value is kept.
                        device.ModelName = string.IsNullOrEmpty(device.ModelName) ? !string.IsNullOrEmpty(defaultDevice.ModelName) ? defaultDevice.ModelName : device.ModelName : device.ModelName;
                        device.AirLocalSettings = string.IsNullOrEmpty(device.AirLocalSettings) ? !string.IsNullOrEmpty(defaultDevice.AirLocalSettings) ? defaultDevice.AirLocalSettings : device.AirLocalSettings : device.AirLocalSettings;
                        device.FirmwareVersionPayload = string.IsNullOrEmpty(device.FirmwareVersionPayload) ? !string.IsNullOrEmpty(defaultDevice.FirmwareVersionPayload) ? defaultDevice.FirmwareVersionPayload : device.FirmwareVersionPayload : device.FirmwareVersionPayload;
                        device.FirmwareProductNumber = string.IsNullOrEmpty(device.FirmwareProductNumber) ? !string.IsNullOrEmpty(defaultDevice.FirmwareProductNumber) ? defaultDevice.FirmwareProductNumber : device.FirmwareProductNumber : device.FirmwareProductNumber;
                        device.Capabilities = string.IsNullOrEmpty(device.Capabilities) ? !string.IsNullOrEmpty(defaultDevice.Capabilities) ? defaultDevice.Capabilities : device.Capabilities : device.Capabilities;
                        device.MasterSettings = string.IsNullOrEmpty(device.MasterSettings) ? !string.IsNullOrEmpty(defaultDevice.MasterSettings) ? defaultDevice.MasterSettings : device.MasterSettings : device.MasterSettings;
                        device.DefaultSettings = string.IsNullOrEmpty(device.DefaultSettings) ? !string.IsNullOrEmpty(defaultDevice.DefaultSettings) ? defaultDevice.DefaultSettings : device.DefaultSettings : device.DefaultSettings;
                        device.AssemblyNumber = string.IsNullOrEmpty(device.AssemblyNumber) ? !string.IsNullOrEmpty(defaultDevice.AssemblyNumber) ? defaultDevice.AssemblyNumber : device.AssemblyNumber : device.AssemblyNumber;
                        device.DateCode = string.IsNullOrEmpty(device.DateCode) ? !string.IsNullOrEmpty(defaultDevice.DateCode) ? defaultDevice.DateCode : device.DateCode : device.DateCode;
                        // Only these ten fields are defaulted; every other Device property keeps
                        // what the JSON gave it.
                        device.ProductionCode = string.IsNullOrEmpty(device.ProductionCode) ? !string.IsNullOrEmpty(defaultDevice.ProductionCode) ? defaultDevice.ProductionCode : device.ProductionCode : device.ProductionCode;
                    }
                }
            }
        }
    }
}
