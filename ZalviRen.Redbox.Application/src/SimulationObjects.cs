using ZalviRen.Redbox.Application.Models.EntityTypes;
using System.Collections.Generic;

namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// Class to hold a simulation of sites made up of various devices
    /// </summary>
    public class Simulation
    {
        /// <summary>
        /// Empty lists by default, so a simulation with missing sections still has lists to walk
        /// over.
        /// </summary>
        public List<Site> Sites { get; set; }
        public List<Group> Groups { get; set; }
        public List<Device> Devices { get; set; }

        public Simulation()
        {
            Sites = new List<Site>();
            Groups = new List<Group>();
            Devices = new List<Device>();
        }
    }

    /// <summary>
    /// Class to hold group information for the JSON simulator
    /// </summary>
    /// <remarks>
    /// The reason this class exists is to allow us to initlize simulation
    /// sites from a JSON file embedded as a resource in the bundle.
    /// </remarks>
    public class SimulationGroup
    {
        /// <summary>
        /// Shape of a group entry in the embedded simulation JSON; all fields are strings so they
        /// read straight from the file.
        /// </summary>
        public string ID { get; set; }
        public int ChannelNumber { get; set; }
        public string GroupID { get; set; }
        public string Label { get; set; }
        public string SiteID { get; set; }
        public string CoordinatorAlias { get; set; }
        public string DefaultSettings { get; set; }
        public string MasterSettings { get; set; }
        public string AirLocalSettings { get; set; }
        public string Capabilities { get; set; }
        public string ManufactureBlock { get; set; }
        public string Firmware { get; set; }
        public List<SimulationDevice> Devices { get; set; }

        /// <summary>
        /// Devices starts as an empty list so a group without a device array still has one to walk
        /// over.
        /// </summary>
        public SimulationGroup() {
            Devices = new List<SimulationDevice>();
        }
    }

    /// <summary>
    /// Class to hold device information for the JSON simulator
    /// </summary>
    public class SimulationDevice
    {
        /// <summary>
        /// The fields below can be left out of a device entry; missing ones are filled from the
        /// per-type defaults.
        /// </summary>
        public string ID { get; set; }
        public string GroupCoordinates { get; set; }
        
        // Below settings are optional and are pulled from the simulatorDefaults.JSON
        public string DeviceType { get; set; }
        public string ModelName { get; set; }
        public string NetworkAddress { get; set; }
    }
}
