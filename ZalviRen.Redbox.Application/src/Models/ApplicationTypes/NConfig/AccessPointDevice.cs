/*
 * Builds a read-only snapshot of one access point from two sources: a scanned BLE device supplies
 * Id and Rssi, and its decoded zone data supplies the serial id, device count, room label, timing
 * and flags. Every value is read once in the constructor, and the private setters keep it fixed
 * afterwards.
 */
using System;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;

namespace ZalviRen.Redbox.Application.Models.ApplicationTypes.NConfig
{
    /// <summary>
    /// Access point specific behavior for BLE device.
    /// </summary>
    public class AccessPointDevice
    {
        public AccessPointDevice(BleDeviceBase device, AccessPointZoneData accessPointZoneData)
        {
            Id = device.Id;
            SerialId = accessPointZoneData.SerialId;
            DeviceCount = accessPointZoneData.DeviceCount;
            Rssi = device.Rssi;
            Name = accessPointZoneData.RoomLabel;
            DeviceSeconds = accessPointZoneData.SecondsSinceLastSwExert;
            LastUpdated = accessPointZoneData.LastUpdated;
            // Each flag test masks AccessPointFlags with one bit and compares the result to that
            // bit, so it is true only when that bit is set, whatever the other bits hold.
            PinIsSet = (accessPointZoneData.AccessPointFlags & AccessPointFlags.AccessPointPinIsSet) == AccessPointFlags.AccessPointPinIsSet;
            IsDiscovering = (accessPointZoneData.AccessPointFlags & AccessPointFlags.Discovering) == AccessPointFlags.Discovering;
            HasError = (accessPointZoneData.AccessPointFlags & AccessPointFlags.ErrorOccurred) == AccessPointFlags.ErrorOccurred;
            // True only for the AircoverV2 scan response format; any other format version gives
            // false.
            IsAircoverFixture = accessPointZoneData.FormatVersion == ScanResponseFormat.AircoverV2;
        }

        public Guid Id { get; private set; }
        public DeviceId SerialId { get; private set; }
        public Int32 DeviceCount { get; private set; }
        public Double DeviceSeconds { get; private set; }
        public DateTime LastUpdated { get; private set; }
        public Int32 Rssi { get; private set; }
        public String Name { get; private set; }
        public Boolean PinIsSet { get; private set; }
        public Boolean IsDiscovering { get; private set; }
        public Boolean HasError { get; private set; }
        public Boolean IsAircoverFixture { get; private set; }

    }
}
