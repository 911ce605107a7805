/*
 * Builds in-memory sites, site assignments, groups and devices from every embedded resource whose
 * name matches a simulation JSON pattern. Initialize must run before the property-backed lists are
 * read, because it is the only place those backing fields are created; until then those properties
 * return null. Each resource is loaded through SimulatorInfo and given one fresh cloud id, which
 * its sites, groups and devices all share. The items are then converted to application types. The
 * commissioned and uncommissioned lists are filtered views of the device list built up across all
 * resources.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Redbox.Application;
using ZalviRen.Utils.Logging;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using System.Reflection;
using Group = ZalviRen.Redbox.Application.Models.ApplicationTypes.Group;

namespace ZalviRen.Redbox.Application
{
    /// <summary>
    /// Contains fake entities for debugging and UI work.
    /// </summary>
    public class CloudMocks
    {
        private static readonly ILog Log = LogProvider.For<CloudMocks>();

        List<Device> _simulatedDevices;
        List<Device> _commissionedDevices;
        List<Device> _uncommissionedDevices;
        List<Group> _simulatedGroups;
        List<Site> _simulatedSites;
        private List<SiteAssignment> _simulatedSiteAssignments;
        /// <summary>
        /// One instance is created per Initialize call and shared by every SimulatorInfo built in
        /// that call.
        /// </summary>
        SimulatorDefaults _simulatorDefaults;

        public static readonly int DefaultUserId = -1;
        /// <summary>
        /// Generated once when the type is initialized, so it stays the same for the life of the
        /// process but differs between runs.
        /// </summary>
        public static readonly string DefaultSiteId = Guid.NewGuid().ToString();
        
        public List<Site> FakeSites => _simulatedSites;
        public List<Group> FakeGroups => _simulatedGroups;
        public List<SiteAssignment> FakeSiteAssignments => _simulatedSiteAssignments;
        public List<Device> FakeDevices => _simulatedDevices;
        public List<Device> CommissionedDevices => _commissionedDevices;
        public List<Device> UncommissionedDevices => _uncommissionedDevices;
        public readonly List<Deprecated_Zone> FakeZones = new List<Deprecated_Zone>();
        public readonly List<EdgeDevice> FakeEdgeDevices = new List<EdgeDevice>();
        public readonly List<ZoneToDeviceMapping> FakeZoneDeviceMappings = new List<ZoneToDeviceMapping>();

        /// <summary>
        /// Calling this again discards everything built before, because every list field is
        /// replaced with a new empty one.
        /// </summary>
        public void Initialize()
        {
            _simulatedSites = new List<Site>();
            _simulatedSiteAssignments = new List<SiteAssignment>();
            _simulatedGroups = new List<Group>();
            _simulatedDevices = new List<Device>();
            _commissionedDevices = new List<Device>();
            _uncommissionedDevices = new List<Device>();
            _simulatorDefaults = new SimulatorDefaults();

            foreach (var resourceFileName in this.GetSimulationResourceFileNames())
            {
                var simulatorToPopulate = new SimulatorInfo(resourceFileName, _simulatorDefaults);
                var hasCommissionedDevices = false;
                var hasUncommissionedDevices = false;
                // There is one id per resource file. Every site in the file gets it as its
                // CloudId, and every group and device in the file gets it as its SiteCloudId,
                // which is what ties them to their site.
                var fakeCloudId = Guid.NewGuid().ToString();

                // A cheesy way to add site guids for now
                foreach (var siteToAdd in simulatorToPopulate.Simulation.Sites)
                {
                    var site = siteToAdd.ToAppType();
                    site.CloudId = fakeCloudId;
                    _simulatedSites.Add(site);

                    // Each site gets an assignment for DefaultUserId that never expires. It has
                    // its own fresh CloudId and two id banks parsed from fixed JSON ranges.
                    var userSiteAssignment = new SiteAssignment
                    {
                        UserId = DefaultUserId,
                        SiteCloudId = fakeCloudId,
                        NetworkAddressBank = ReservedJsonHexIdSet.FromString(
                            "{\"id\":\"00000000-0000-0000-0000-000000000000\",\"low\":\"0001\",\"high\":\"00C9\"}",
                            Guid.Empty),
                        GroupIdBank = ReservedJsonHexIdSet.FromString(
                            "{\"id\":\"00000000-0000-0000-0000-000000000000\",\"low\":\"0001\",\"high\":\"0033\"}",
                            Guid.Empty),
                        ExpiresAfter = DateTime.MaxValue,
                        CloudId = Guid.NewGuid().ToString()
                    };
                    _simulatedSiteAssignments.Add(userSiteAssignment);
                }

                foreach (var simulatorGroup in simulatorToPopulate.Simulation.Groups)
                {
                    // SiteCloudId is set on the simulator object before conversion so that the
                    // converted group carries it.
                    simulatorGroup.SiteCloudId = fakeCloudId;
                    _simulatedGroups.Add(simulatorGroup.ToAppType());
                }

                foreach (var simulatorDevice in simulatorToPopulate.Simulation.Devices)
                {
                    // These flags only decide whether the filtered lists below are rebuilt for
                    // this file.
                    if (simulatorDevice.IsCommissioned)
                    {
                        hasCommissionedDevices = true;
                    }

                    if (!simulatorDevice.IsCommissioned)
                    {
                        hasUncommissionedDevices = true;
                    }

                    simulatorDevice.SiteCloudId = fakeCloudId;
                    _simulatedDevices.Add(simulatorDevice.ToAppType());
                }

                if (hasCommissionedDevices)
                {
                    // The list is rebuilt from all devices gathered so far, not just this file's,
                    // so after the last file it holds every commissioned device. If no file has
                    // one, it stays the empty list created at the start of Initialize.
                    _commissionedDevices = _simulatedDevices.Where(d => d.IsCommissioned).ToList();
                }

                if (hasUncommissionedDevices)
                {
                    _uncommissionedDevices = _simulatedDevices.Where(d => !d.IsCommissioned).ToList();
                }
            }
        }

        /// <summary>
        /// Matches "simulation" followed anywhere later by "json", ignoring case; for example, a
        /// name ending in "Simulations.Office.json" matches. Names are read from the assembly that
        /// defines SimulatorInfo.
        /// </summary>
        List<string> GetSimulationResourceFileNames()
        {
            var resourceFileNames = new List<string>();
            var regExpression = new Regex("(simulation).*?(JSON)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var assembly = typeof(SimulatorInfo).GetTypeInfo().Assembly;
            var resourceNames = assembly.GetManifestResourceNames();
            if (resourceNames != null)
            {
                var matchedResourceNames = resourceNames.Where(x => regExpression.IsMatch(x));
                if (matchedResourceNames != null)
                {
                    resourceFileNames.AddRange(matchedResourceNames.ToList());
                }
            }

            return resourceFileNames;
        }
    }
}
