/*
 * An immutable snapshot of one access-point advertisement. It combines the BLE device's id and
 * signal strength with fields parsed from its zone data, and is what App queues and serializes for
 * the web view.
 */
using System;

using ZalviRen.Foundation.BluetoothLE;


using ZalviRen.BluetoothLE.Zone.Comm;

namespace ZalviRen.OnRamp.Application.Models
{
    public class AccessPointDevice
    {
		public AccessPointDevice(BleDeviceBase device, AccessPointZoneData accessPointZoneData)
		{
			// Taken from the BLE device, this is the key App uses for its client, serial-id and
			// device-count maps.
			Id = device.Id;
			SerialId = accessPointZoneData.SerialId.ToString();
			DeviceCount = accessPointZoneData.DeviceCount;
			// Captured at construction; a later RSSI change produces a new instance rather than
			// updating this one.
			Rssi = device.Rssi;
			Name = accessPointZoneData.RoomLabel;
			DeviceSeconds = accessPointZoneData.SecondsSinceLastSwExert;
			LastUpdated = accessPointZoneData.LastUpdated;
			// Each of the three booleans tests one flag bit independently, so any combination can
			// occur.
			PinIsSet = accessPointZoneData.AccessPointFlags.HasFlag(AccessPointFlags.PinIsSet);
			IsDiscovering = accessPointZoneData.AccessPointFlags.HasFlag(AccessPointFlags.IsInDiscoveryState);
            HasError = accessPointZoneData.AccessPointFlags.HasFlag(AccessPointFlags.HasErrors);
            // True only when the advertisement's format version equals Aircover.
            IsAircoverFixture = accessPointZoneData.FormatVersion == ScanResponseFormat.Aircover;
		}

        #region Public Properties

        public Guid Id { get; private set; }

        public string SerialId { get; private set; }

        public int DeviceCount { get; private set; }

        public double DeviceSeconds { get; private set; }

        public DateTime LastUpdated { get; private set; }

        public int Rssi { get; private set; }

        public string Name { get; private set; }

        public bool PinIsSet { get; private set; }

        public bool IsDiscovering { get; private set; }

        public bool HasError { get; private set; }

        public bool IsAircoverFixture { get; private set; }

        #endregion Public Properties

    }
}
