/*
 * Builds a snapshot of one scanned Bluetooth LE access point from its base device and its decoded
 * zone data. It copies the identity, room label, device count and timing, and turns the access
 * point flags into separate booleans. Setting Rssi counts as a refresh, because the setter stamps
 * LastUpdated with the current UTC time. Age is measured from that stamp.
 */
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Utils.Logging;
using System;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    public class NConfigDevice : IBleDevice
    {
        public NConfigDevice(BleDeviceBase device, OnRampZoneData accessPointZoneData, int rssi)
        {
            Id = device.Id;
            SerialId = accessPointZoneData.SerialId;
            DeviceCount = accessPointZoneData.DeviceCount;
            Rssi = rssi;
            Name = accessPointZoneData.RoomLabel;
            DeviceSeconds = accessPointZoneData.SecondsSinceLastSwExert;
            // This runs after the Rssi assignment, so the zone data's timestamp replaces the
            // UtcNow that the Rssi setter just wrote. Swapping the two lines would make every new
            // device look fresh.
            LastUpdated = accessPointZoneData.LastUpdated;

            // HasFlag tests each flag on its own, so PinIsSet, IsDiscovering and HasError can all
            // be true at once.
            PinIsSet = accessPointZoneData.AccessPointFlags.HasFlag(AccessPointFlags.PinSet);
            IsDiscovering = accessPointZoneData.AccessPointFlags.HasFlag(AccessPointFlags.Discovery);
            HasError = accessPointZoneData.AccessPointFlags.HasFlag(AccessPointFlags.Abnormal);
            // Only the Format2 scan response format marks an Aircover fixture; any other format
            // leaves this false.
            IsAircoverFixture = accessPointZoneData.FormatVersion == ScanResponseFormat.Format2;
        }

        private static readonly ILog Log = LogProvider.For<NConfigDevice>();

        public Guid Id { get; set; }

        public DeviceId SerialId { get; private set; }
        public int DeviceCount { get; private set; }
        public DateTime LastUpdated { get; private set; }
        /// <summary>
        /// Age is recomputed against UtcNow on every read, so a device stamped 30 seconds ago reads
        /// 00:00:30. It assumes LastUpdated is in UTC, as the Rssi setter writes it.
        /// </summary>
        public TimeSpan Age => DateTime.UtcNow - LastUpdated;
        public string Name { get; private set; }
        public double DeviceSeconds { get; private set; }
        public bool PinIsSet { get; private set; }
        public bool IsDiscovering { get; private set; }

        public bool HasError { get; private set; }
        public bool IsAircoverFixture { get; private set; }
        private int _rssi;
        public int Rssi
        {
            get { return _rssi; }
            set
            {
                _rssi = value;
                LastUpdated = DateTime.UtcNow;
            }
        }
    }
}
