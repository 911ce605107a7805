/*
 * Wraps a scanned BLE device as an IBleDevice, taking its Id from the device and its name, WRC
 * info and raw WRC bytes from the config data.
 */
using System;
using ZalviRen.Redbox.Application.Interfaces;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;

namespace ZalviRen.Redbox.Application.Models
{
    public class WrcJalrotraConfigDevice : IBleDevice
    {
        private int _rssi;

        public WrcJalrotraConfigDevice(BleDeviceBase device, WrcJalrotraConfigData accessPointZoneData, int rssi)
        {
            Id = device.Id;
            Name = accessPointZoneData.Name;
            WrcInfo = accessPointZoneData.WrcInfo;
            WrcRawBytes = accessPointZoneData.WrcInfo.RawBytes;
            LastUpdated = accessPointZoneData.LastUpdated;
            // Assigned last, so the setter's UTC timestamp overwrites the LastUpdated copied from
            // the config data.
            Rssi = rssi;
        }

        public Guid Id { get; private set; }

        public DateTime LastUpdated { get; private set; }

        /// <summary>
        /// Recomputed on each read against UTC now, which matches LastUpdated because every Rssi
        /// write stamps it in UTC.
        /// </summary>
        public TimeSpan Age => DateTime.UtcNow - LastUpdated;

        public string Name { get; private set; }

        public WrcInfo WrcInfo { get; private set; }

        public byte[] WrcRawBytes { get; private set; }

        public int Rssi
        {
            get { return _rssi; }
            // Every write, even of an unchanged value, refreshes LastUpdated, so Age counts from
            // the latest reading.
            set
            {
                _rssi = value;
                LastUpdated = DateTime.UtcNow;
            }
        }
    }
}
