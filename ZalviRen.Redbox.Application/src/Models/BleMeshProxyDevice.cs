/*
 * Wraps a scanned BLE device and its mesh proxy advertisement, including the network id, as an
 * IBleDevice; Age counts from the last RSSI update.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Redbox.Application.Interfaces;
using System;

namespace ZalviRen.Redbox.Application.Models
{
    public class BleMeshProxyDevice : IBleDevice
    {
        private int _rssi;

        public BleMeshProxyDevice(BleDeviceBase device, BleMeshProxyData accessPointZoneData, int rssi)
        {
            Id = device.Id;
            Name = accessPointZoneData.Name;
            WrcInfo = accessPointZoneData.WrcInfo;
            LastUpdated = accessPointZoneData.LastUpdated;
            // Rssi is assigned after LastUpdated, so its setter overwrites the advertisement's
            // timestamp and LastUpdated starts at the construction time.
            Rssi = rssi;
            NetworkId = accessPointZoneData.NetworkId;
        }

        public Guid Id { get; private set; }
        public DateTime LastUpdated { get; private set; }

        public TimeSpan Age => DateTime.UtcNow - LastUpdated;

        public string Name { get; private set; }

        public WrcInfo WrcInfo { get; private set; }

        public string NetworkId { get; private set; }

        public int Rssi
        {
            get { return _rssi; }
            set
            {
                _rssi = value;
                // Every later RSSI reading restamps LastUpdated in the same way.
                LastUpdated = DateTime.UtcNow;
            }
        }
    }
}
