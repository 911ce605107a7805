/*
 * Wraps a scanned BLE device and its mesh provisioning advertisement as an IBleDevice, copying the
 * values once at construction; afterwards only Rssi can be set from outside.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Redbox.Application.Interfaces;
using System;

namespace ZalviRen.Redbox.Application.Models
{
    public class BleMeshProvisioningDevice : IBleDevice
    {
        private int _rssi;

        public BleMeshProvisioningDevice(BleDeviceBase device, BleMeshProvisioningData accessPointZoneData, int rssi)
        {
            Id = device.Id;
            // Rssi is assigned before LastUpdated, so LastUpdated holds the advertisement's own
            // timestamp after construction, not the current time.
            Rssi = rssi;
            LastUpdated = accessPointZoneData.LastUpdated;
            WrcInfo = accessPointZoneData.WrcInfo;
            Name = accessPointZoneData.Name;
            DeviceUUID = accessPointZoneData.DeviceUUID;
        }

        public Guid Id { get; private set; }
        public DateTime LastUpdated { get; private set; }

        public TimeSpan Age => DateTime.UtcNow - LastUpdated;

        public string Name { get; private set; }

        public WrcInfo WrcInfo { get; private set; }

        public string DeviceUUID { get; private set; }

        public int Rssi
        {
            get { return _rssi; }
            set
            {
                _rssi = value;
                // Each later RSSI reading restamps LastUpdated with the current UTC time, which
                // resets Age to zero.
                LastUpdated = DateTime.UtcNow;
            }
        }
    }
}
