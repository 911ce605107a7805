/*
 * Simulates the BLE scan response of a device, described either as fixture or not and coordinator
 * or not, or by explicit capabilities and flags. Each constructor sets the group, address,
 * capabilities and flags, then calls RegenerateScanResponse. That method packs these values into
 * RedboxZoneData bytes and stores them as the base generator's ScanResponse. GroupId, Address and
 * Flags stay settable, so RegenerateScanResponse must be called again after changing them.
 * GenerateDevice builds and names a device once, then keeps returning that same device.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;
using System;

namespace ZalviRen.Redbox.Simulator
{
    public class RedboxScanResponseSimulator : MockScanResponseGenerator
    {
        public GroupId GroupId { get; set; }
        public NetworkAddress Address { get; set; }
        public readonly RedboxDeviceCapabilities Capabilities;
        public RedboxDeviceFlags Flags { get; set; }

        public MockBleDevice CurrentDevice { get; private set; }

        private string _deviceName;

        public RedboxScanResponseSimulator(Guid accessPointId, GroupId groupId, NetworkAddress address, bool isFixture, bool isCoordinator, string deviceName)
            : base(NlightBleLink.Services, accessPointId)
        {
            GroupId = groupId;
            Address = address;
            // A fixture is marked controllable and group-hostable, while a non-fixture gets only
            // the XbeeNetworking capability.
            Capabilities = isFixture ? RedboxDeviceCapabilities.Controllable | RedboxDeviceCapabilities.GroupHostable : RedboxDeviceCapabilities.XbeeNetworking;
            Flags = isFixture ? RedboxDeviceFlags.HasHour2Sensor : RedboxDeviceFlags.None;
            // The coordinator flag is added to the flags chosen above rather than replacing them.
            if (isCoordinator) Flags |= RedboxDeviceFlags.Coordinates;
            _deviceName = deviceName;
            AdvertisesWhileConnected = true;
            RegenerateScanResponse();
        }

        /// <summary>
        /// Shortcut for a non-coordinator device with group and address both "0000".
        /// </summary>
        public RedboxScanResponseSimulator(Guid accessPointId, bool isFixture, string deviceName)
            : this(accessPointId, new GroupId("0000"), new NetworkAddress("0000"), isFixture, false, deviceName)
        {
        }

        public RedboxScanResponseSimulator(Guid accessPointId, GroupId groupId, NetworkAddress address, RedboxDeviceCapabilities capabilities, RedboxDeviceFlags flags, string deviceName)
            : base(NlightBleLink.Services, accessPointId)
        {
            GroupId = groupId;
            Address = address;
            Capabilities = capabilities;
            Flags = flags;

            _deviceName = deviceName;
            AdvertisesWhileConnected = true;

            RegenerateScanResponse();
        }

        public byte[] RegenerateScanResponse()
        {
            // Only the group, capabilities, flags and address come from this object. The other
            // fields are fixed, and the timestamp is taken at each call.
            var sr = new RedboxZoneData(
                DateTime.Now,
                "",
                "FFFFFFFA",
                ScanResponseFormat.ActiveScan,
                GroupId.ToString(),
                Capabilities,
                Flags,
                "",
                Address.ToString(),
                "0.0.0",
                "0.0.0",
                "0000"
            );

            ScanResponse = sr.ToBytes();
            return ScanResponse;
        }

        public override MockBleDevice GenerateDevice()
        {
            // Returns the cached device, so every later call shares the first device and its name.
            if (CurrentDevice != null) { return CurrentDevice; }

            var device = base.GenerateDevice();
            device.SetDeviceName(_deviceName);
            CurrentDevice = device;
            return device;
        }
    }
}
