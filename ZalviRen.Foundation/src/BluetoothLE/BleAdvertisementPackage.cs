using System;
using System.Collections.Generic;

namespace ZalviRen.Foundation.BluetoothLE
{
    /// <summary>
    /// One advertisement received during a scan: the advertising device, its parsed data
    /// structures and the signal strength it was received with.
    /// </summary>
    public class BleAdvertisementPackage
    {
        /// <summary>
        /// Gets the id of the advertising device.
        /// </summary>
        public Guid DeviceId { get; private set; }

        /// <summary>
        /// Gets the advertising data structures, in the order they were received.
        /// </summary>
        public List<BleAdvertisementValue> Values { get; private set; }

        /// <summary>
        /// Gets the received signal strength in dBm.
        /// </summary>
        public int Rssi { get; private set; }

        public BleAdvertisementPackage(Guid deviceId, List<BleAdvertisementValue> values, int rssi)
        {
            DeviceId = deviceId;
            Values = values;
            Rssi = rssi;
        }
    }
}
