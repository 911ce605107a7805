/*
 * Turns the mocked groups and devices into BLE device simulators and access point simulators for
 * one chosen site. It also keeps each access point's list of reachable devices up to date.
 * SimulatorSiteSelected is the entry point: it records the site id and builds one device simulator
 * and one access point simulator per device, both keyed by the device's cloud id as a GUID. Events
 * from the device simulators and access points call back into this class, which then reinitializes
 * access points, swaps devices in and rebuilds the reachability lists. The two simulator
 * dictionaries stay null until the first site selection and are replaced on each later one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Capabilities;
using ZalviRen.Redbox.Simulator;
using Device = ZalviRen.Redbox.Application.Models.ApplicationTypes.Device;
using Site = ZalviRen.Redbox.Application.Models.ApplicationTypes.Site;
using ZalviRen.Redbox.Application.Models.ApplicationTypes;
using ZalviRen.Redbox.Application.Models;

namespace ZalviRen.Redbox.Application
{
    public class SimulatorManager
    {
        public BleRouter AppBleRouter;
        public MockBleAdapter AppBleAdapter;
        public List<Group> MockedGroups;
        public List<Site> MockedSites;
        public List<Device> MockedDevices;
        /// <summary>
        /// This uses the same cloud id GUID keys as DeviceSimulators, so a device's own access
        /// point is found by converting its CloudId.
        /// </summary>
        public Dictionary<Guid, RedboxAccessPointSimulator> AccessPointSimulators;
        public Dictionary<Guid, RedboxDeviceSimulator> DeviceSimulators;
        public string SelectedSiteId;

        /// <summary>
        /// Only references are stored. The lists are read later, at site selection, so changes made
        /// to them before then are seen.
        /// </summary>
        public SimulatorManager(BleRouter bleRouter, MockBleAdapter bleAdapter, List<Site> mockedSites,
            List<Group> mockedGroups, List<Device> mockedDevices)
        {
            this.MockedSites = mockedSites;
            this.MockedGroups = mockedGroups;
            this.MockedDevices = mockedDevices;
            AppBleRouter = bleRouter;
            AppBleAdapter = bleAdapter;
        }

        /// <summary>
        /// SelectedSiteId must be set first. Each CloudId must parse as a GUID, since new Guid
        /// throws otherwise. A cloud id that appears twice makes Dictionary.Add throw. Fresh random
        /// site tokens are put on the router every time a site is built.
        /// </summary>
        void CreateDeviceAndAccessPointSimulatorsForSelectedSite()
        {
            AccessPointSimulators = new Dictionary<Guid, RedboxAccessPointSimulator>();
            DeviceSimulators = new Dictionary<Guid, RedboxDeviceSimulator>();
            AppBleRouter.SiteTokens = SiteTokensPackage.Random();

            // Only devices whose group belongs to the selected site are taken here; devices in
            // groups of other sites are skipped.
            foreach (var modelGroup in MockedGroups.Where(mg => mg.SiteCloudId == SelectedSiteId).ToList())
            {
                var devices = MockedDevices.Where(d => d.GroupCloudId == modelGroup.CloudId);
                foreach (var device in devices)
                {
                    var key = new Guid(device.CloudId);
                    var deviceSimulator = new RedboxDeviceSimulator(device,
                        modelGroup.GroupId.ToString());

                    deviceSimulator.AssociatedAccessPointUpdated +=
                        new RedboxDeviceSimulator.OnAssociatedAccessPointUpdateEventHandler(this
                            .UpdateAssociatedAccessPoint);
                    deviceSimulator.DeviceAwoken +=
                        new RedboxDeviceSimulator.OnDeviceWakeEventHandler(this.WakeUpDevice);

                    // The lambda reads the DeviceSimulators field when it runs. It therefore sees
                    // devices added after this point, and the dictionary of whichever site is
                    // current.
                    deviceSimulator.DevicesInRange = () => DeviceSimulators.Values;
                    DeviceSimulators.Add(key, deviceSimulator);
                    var apSimulator = new RedboxAccessPointSimulator(AppBleAdapter, modelGroup.GroupId, device);
                    // At first each access point sees only its own device, under the
                    // connected-device id. The full list of neighbours is filled in by
                    // UpdateAccessPointDeviceList at the end.
                    apSimulator.AddDevice(DeviceId.RedboxConnectedId, deviceSimulator);
                    apSimulator.Init();
                    apSimulator.RedboxDevicesInit +=
                        new RedboxAccessPointSimulator.OnDeviceSimulatorsInitEventHandler(this.InitDevices);
                    AccessPointSimulators.Add(key, apSimulator);
                }
            }

            // For devices we attempt to scan which don't belong to any group.
            var uncommissionedDevices = Configuration.Mocks.FakeDevices
                .Where(d => d.SiteCloudId == SelectedSiteId && d.GroupCloudId == string.Empty);
            // Ungrouped devices come from Configuration.Mocks.FakeDevices rather than
            // MockedDevices. Each one gets an access point with group id "0000" and a device
            // simulator with an empty group id.
            foreach (var uncommissionedDevice in uncommissionedDevices)
            {
                var key = new Guid(uncommissionedDevice.CloudId);
                var apSimulator = new RedboxAccessPointSimulator(AppBleAdapter, new GroupId("0000"),
                    uncommissionedDevice);
                var deviceSimulator = new RedboxDeviceSimulator(uncommissionedDevice, string.Empty);

                deviceSimulator.AssociatedAccessPointUpdated +=
                    new RedboxDeviceSimulator.OnAssociatedAccessPointUpdateEventHandler(this
                        .UpdateAssociatedAccessPoint);
                deviceSimulator.DeviceAwoken += new RedboxDeviceSimulator.OnDeviceWakeEventHandler(this.WakeUpDevice);

                deviceSimulator.DevicesInRange = () => DeviceSimulators.Values;
                DeviceSimulators.Add(key, deviceSimulator);

                apSimulator.RedboxDevicesInit +=
                    new RedboxAccessPointSimulator.OnDeviceSimulatorsInitEventHandler(this.InitDevices);
                apSimulator.AddDevice(DeviceId.RedboxConnectedId, deviceSimulator);
                apSimulator.Init();
                AccessPointSimulators.Add(key, apSimulator);
            }

            // Update which devices each access point sees
            UpdateAccessPointDeviceList();
        }

        /// <summary>
        /// Handles an access point's RedboxDevicesInit event. Keys are compared as Guid.ToString()
        /// output, the lowercase hyphenated form, using exact string equality, so ids in any other
        /// format match nothing. The matched access points are reinitialized, and then every
        /// reachability list is rebuilt.
        /// </summary>
        void InitDevices(List<string> deviceUUIDsToInit)
        {
            foreach (var keyValuePair in AccessPointSimulators.Where(s => deviceUUIDsToInit.Contains(s.Key.ToString()))
                .ToList())
            {
                keyValuePair.Value.Init();
            }

            UpdateAccessPointDeviceList();
        }

        /// <summary>
        /// Rebuilds, for every access point, the set of device simulators it can reach. Edge device
        /// addresses come from the current App model groups. Groups without an edge device, or
        /// whose edge device is not found, are left out. Two groups with the same GroupId would
        /// make Dictionary.Add throw.
        /// </summary>
        void UpdateAccessPointDeviceList()
        {
            var sitesGroups = App.GetInstance.Models.Groups;
            var edgeDeviceNetworkAddressByGroup = new Dictionary<GroupId, NetworkAddress>();
            foreach (var siteGroup in sitesGroups)
            {
                if (!siteGroup.HasEdgeDevice)
                {
                    continue;
                }

                var device = App.GetInstance.Models.EdgeDevices.FirstOrDefault(e => e.CloudId == siteGroup.EdgeDeviceKey);
                if (device != null)
                {
                    edgeDeviceNetworkAddressByGroup.Add(siteGroup.GroupId, device.NetworkAddress);
                }
            }

            // First reset each AP so it contains no devices (except the scan)
            foreach (var keyValuePair in AccessPointSimulators)
            {
                // Clearing first means each call rebuilds the lists from scratch, so a device that
                // has left a group disappears from its old neighbours.
                keyValuePair.Value.ClearDevices();
                keyValuePair.Value.AddDeviceScan();
            }

            // Ordinary devices are those with an assigned address and without the SensedMotion
            // capability, grouped by GroupId. Devices still at the default address are excluded
            // from both sets, so they appear in no other access point's list.
            var groupDevices = DeviceSimulators
                .Where(d => d.Value.Address != NetworkAddress.RedboxDefaultId
                            && !d.Value.Capabilities.HasValue(CapabilityType.SensedMotion)).Select(d => d.Value)
                .GroupBy(d => d.GroupId).ToList();

            // Devices with SensedMotion act as edge devices. They are not grouped; they are linked
            // in below either by the group's edge address or by channel.
            var workingAPs = DeviceSimulators
                .Where(d => d.Value.Address != NetworkAddress.RedboxDefaultId
                            && d.Value.Capabilities.HasValue(CapabilityType.SensedMotion)).Select(d => d.Value)
                .ToList();

            foreach (var deviceGroup in groupDevices)
            {
                var devicesSharingResponsibility = deviceGroup.ToList();

                foreach (var device in devicesSharingResponsibility)
                {
                    // For each device in the group make sure this group can see all other devices in the group
                    // Additionally check and set their edge device
                    RedboxAccessPointSimulator apToEdit;
                    AccessPointSimulators.TryGetValue(new Guid(device.CloudId), out apToEdit);

                    if (apToEdit != null)
                    {
                        // A commissioned device that is not the group master loses its scan entry.
                        // Scan entries stay only on group masters and uncommissioned devices.
                        if (device.IsCommissioned && !device.IsGroupMaster)
                        {
                            apToEdit.RemoveDeviceScan();
                        }

                        foreach (var deviceToAdd in devicesSharingResponsibility)
                        {
                            // Every member, including the device itself, is added under "0000"
                            // followed by its address. For a group with members A and B, both A's
                            // and B's access points list A and B. A null address gives just
                            // "0000".
                            apToEdit.AddDevice(new DeviceId("0000" + deviceToAdd.Address?.ToString()), deviceToAdd);
                        }

                        // Check to see if we have an edge device and set it
                        if (edgeDeviceNetworkAddressByGroup.ContainsKey(device.GroupId))
                        {
                            // get device that is working aps
                            var egdeDeviceSimulator = workingAPs.FirstOrDefault(d =>
                                d.Address == edgeDeviceNetworkAddressByGroup[device.GroupId]);
                            // The edge device is registered twice: once under its own address and
                            // once under the gateway alias.
                            if (egdeDeviceSimulator != null)
                            {
                                apToEdit.AddDevice(
                                    edgeDeviceNetworkAddressByGroup[device.GroupId].ToDeviceId(),
                                    egdeDeviceSimulator);
                                apToEdit.AddDevice(DeviceId.AirGatewayAlias, egdeDeviceSimulator);
                            }
                        }

                        // Every other edge device on the device's channel is in radio reach too.
                        foreach (var edgeDevice in workingAPs.Where(e => e.Channel == device.Channel
                                     && !apToEdit.DevicesOnNetwork.ContainsKey(e.Address.ToDeviceId())))
                        {
                            // The ContainsKey check skips the group's edge device that was already
                            // added above, so it is not added a second time.
                            apToEdit.AddDevice(edgeDevice.Address.ToDeviceId(), edgeDevice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Swaps the changed device into the access point keyed by its cloud id; devices without an
        /// access point are ignored. Then every access point's visible devices are rebuilt.
        /// </summary>
        void UpdateAssociatedAccessPoint(RedboxDeviceSimulator device)
        {
            RedboxAccessPointSimulator associatedAccessPointSimulator;
            this.AccessPointSimulators.TryGetValue(new Guid(device.CloudId), out associatedAccessPointSimulator);

            if (associatedAccessPointSimulator != null)
            {
                associatedAccessPointSimulator.ReplaceDevice(device, device.IsGroupMaster);
            }

            // The device may have joined or left a group, which changes who can reach it.
            UpdateAccessPointDeviceList();
        }

        /// <summary>
        /// Handles a device's DeviceAwoken event. The first simulator whose address matches the id
        /// gets the scan entry back on its own access point. Unknown ids, and devices without an
        /// access point, are ignored.
        /// </summary>
        void WakeUpDevice(DeviceId deviceId)
        {
            var networkAddress = deviceId.ToNetworkAddress();
            var devicesToWakeUp = this.DeviceSimulators.Values.ToList().Exists(d => d.Address == networkAddress);

            if (devicesToWakeUp)
            {
                var device = this.DeviceSimulators.FirstOrDefault(d => d.Value.Address == networkAddress).Value;
                RedboxAccessPointSimulator associatedAccessPointSimulator;
                this.AccessPointSimulators.TryGetValue(new Guid(device.CloudId), out associatedAccessPointSimulator);

                associatedAccessPointSimulator?.AddDeviceScan();
            }
        }

        /// <summary>
        /// Scan entries are removed from the old access points before both dictionaries are
        /// replaced.
        /// </summary>
        public void SimulatorSiteSelected(string selectedSiteId)
        {
            if (AccessPointSimulators != null)
            {
                foreach (var keyValuePair in AccessPointSimulators)
                {
                    keyValuePair.Value.RemoveDeviceScan();
                }
            }

            AccessPointSimulators = new Dictionary<Guid, RedboxAccessPointSimulator>();
            DeviceSimulators = new Dictionary<Guid, RedboxDeviceSimulator>();
            // This must be set before the build step, which filters groups and devices by it.
            SelectedSiteId = selectedSiteId;

            CreateDeviceAndAccessPointSimulatorsForSelectedSite();
        }
    }
}
