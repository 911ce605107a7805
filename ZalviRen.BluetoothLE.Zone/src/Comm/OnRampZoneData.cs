using ZalviRen.BluetoothLE.Zone.ScanResponse.Enums;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// This class represents an AccessPoint Zone data instance for a OnRamp device
    /// </summary>
    public class OnRampZoneData : AccessPointZoneData
    {
        /// <summary>
        /// Number of devices broadcasting in BLE Zone.
        /// -1 is default.
        /// </summary>
        public int DeviceCount { get; private set; }

        /// <summary>
        /// Seconds since last switch exert.
        /// -1 is default.
        /// </summary>
        public double SecondsSinceLastSwExert { get; private set; }

        /// <summary>
        /// AccessPointFlags corresponds to DeviceFlags1.
        /// </summary>
        public AccessPointFlags AccessPointFlags { get; private set; }
        
        /// <summary>
        /// Instantiate a OnRamp scan response object
        /// </summary>
        public OnRampZoneData(DateTime lastUpdated,
            string serialId = "00000000",
            ScanResponseFormat formatVersion = ScanResponseFormat.OnRamp,
            int deviceCount = -1,
            int secondsSinceExert = -1,
            AccessPointFlags accessPointFlags = AccessPointFlags.None) :
            base(lastUpdated, serialId, formatVersion)
        {
            //Instantiating common data fields.
            this.DeviceCount = deviceCount;
            // The int argument widens to double, so a parsed value is always a whole number from 0
            // to 255.
            this.SecondsSinceLastSwExert = secondsSinceExert;

            //Setting flags using flags enum.
            this.AccessPointFlags = accessPointFlags;
        }

        /// <summary>
        /// This method looks for OnRamp zone data and returns true if it does find the data.
        /// </summary>
        /// <param name="scanResponse"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryParse(List<BleAdvertisementValue> scanResponse, out OnRampZoneData result)
        {
            var bRes = false;

            result = null;

            try
            {
                // Takes the first non-null manufacturer-specific entry. A null list throws here
                // and is reported as false.
                var sr = scanResponse.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.ManufacturerSpecificData);

                if (sr != null)
                {
                    result = Parse(sr.Data);
                    bRes = true;
                }

            }
            catch (Exception) { }

            return bRes;
        }

        /// <summary>
        /// Instantiates OnRampZoneData class with incoming parameters.
        /// </summary>
        /// <param name="data">byte array containing information about the device</param>
        /// <returns>Returns OnRampZoneData class</returns>
        public static OnRampZoneData Parse(byte[] data)
        {
            //If the size doesn't match an OnRamp Scan Response data size, reject it
            if (data.Length != 11)
            {
                // Length is checked first so the fixed indexes below, up to 10, are always in
                // range.
                throw new ArgumentException("Scan response must be exactly 11 bytes");
            }

            // The trailing two bytes carry the device marker and are compared before the leading
            // format byte.
            if (BitHelper.BytesToHex(data, 9, 2) != "195C")
            {
                throw new ArgumentException("Device was not recognized as a nIO-BT");
            }

            //While checking if first byte matches the device format, if not reject it
            if (data[0] != (byte)1)
            {
                throw new ArgumentException("Scan response was not in the OnRamp zone format");
            }

            // Layout: 0 format (1), 1–4 serial as 8 hex chars, 5 device count, 6 seconds since
            // exert, 7–8 flags big-endian (00 05 gives 5). Bytes 5 and 6 are unsigned, so -1
            // appears only through the constructor defaults.
            var result = new OnRampZoneData(
                    DateTime.UtcNow,
                    BitHelper.BytesToHex(data, 1, 4),
                    ScanResponseFormat.OnRamp,
                    data[5],
                    data[6],
                    (AccessPointFlags)BitHelper.BigEndian.ToInt16(data, 7)
                );

            return result;
        }
    }
}
