using System;
using System.Linq;
using System.Text;

using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;


namespace ZalviRen.BluetoothLE.Zone.Comm
{
    //********  The nIO-BT Advertisement ********
    //
    // SIG defined 16-bit UUID: 0x195C
    //
    
    /// <summary>
    /// Flags used by the AccessPointZoneData class
    /// These flags are stored as single bits in a 16bit value
    /// </summary>
    [Flags]
    public enum AccessPointFlags : short
    {
        None = 0x00,
        ZoneError = 0x01,
        ErrorOccurred = ZoneError,
        Abnormal = ZoneError,
        HasErrors = ZoneError,
        Discovering = 0x02,
        Discovery = Discovering,
        IsInDiscoveryState = Discovering,
        CustomPin = 0x04,
        PinSet = CustomPin,
        PinIsSet = CustomPin,
        AccessPointPinIsSet = CustomPin
    }

    public class AccessPointZoneData
    {
        public DateTime LastUpdated { get; private set; }

        public ScanResponseFormat FormatVersion { get; protected set; }
        public int DeviceCount { get; private set; }
        public double SecondsSinceLastSwExert { get; private set; }
        public DeviceId SerialId { get; private set; }
        public AccessPointFlags AccessPointFlags { get; private set; }
        public string RoomLabel { get; private set; }

        protected AccessPointZoneData(DateTime lastUpdated, int formatVersion = -1, int deviceCount = -1, int secondsSinceExert = -1, string serialId = "00000000", AccessPointFlags accessPointFlags = 0x00, string roomLabel = null)
        {            
            LastUpdated = lastUpdated;

            FormatVersion = (ScanResponseFormat)formatVersion;

            DeviceCount = deviceCount;
            SecondsSinceLastSwExert = secondsSinceExert;
            SerialId = new DeviceId(serialId);
            AccessPointFlags = accessPointFlags;
            RoomLabel = roomLabel;

        }

        /// <summary>
        /// Base of the format-specific scan responses; the counts and flags keep their defaults.
        /// </summary>
        protected AccessPointZoneData(DateTime lastUpdated, string serialId, ScanResponseFormat formatVersion)
            : this(lastUpdated, (int)formatVersion, serialId: serialId)
        {
        }

        public static AccessPointZoneData Parse(BleDeviceBase device)
        {
            AccessPointZoneData data = null;

            if (device.ScanResponse == null)
            {
                throw new ArgumentException("Scan response cannot be null");
            }

            BleAdvertisementValue manufacturerData = device.ScanResponse.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.ManufacturerSpecificData);

            if (manufacturerData == null)
            {
                throw new ArgumentException("Manufacturer specific data isn't available");
            }

            // The first byte of the manufacturer data selects the layout; an empty Data array
            // throws here rather than reaching the default case.
            switch (manufacturerData.Data[0])
            {
                case 0x01:
                    data = AccessPointZoneData.ParseScanResponseVersion1(manufacturerData.Data);
                    break;
                case 0x02:
                    data = AccessPointZoneData.ParseScanResponseVersion2(manufacturerData.Data);
                    break;
                default:
                    throw new ArgumentException("Scan response version not supported");
            }

            // A name carried in the scan response replaces the label taken from a version 2
            // payload; when absent, version 2 keeps its embedded label and version 1 keeps null.
            BleAdvertisementValue completeLocalName = device.ScanResponse.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.CompleteLocalName);            

            if (completeLocalName != null)
            {
                data.RoomLabel = Encoding.UTF8.GetString(completeLocalName.Data, 0, completeLocalName.Data.Length);
            }

            return data;
        }

        public static bool TryParse(BleDeviceBase device, out AccessPointZoneData result)
        {
            bool success = true;

            try
            {
                result = Parse(device);
            }
            catch (Exception)
            {
                success = false;
                result = null;
            }

            return success;
        }

        private static AccessPointZoneData ParseScanResponseVersion1(byte[] data)
        {
            // Fixed length of 11 bytes, with the 16-bit UUID in the last two bytes at offsets 9
            // and 10.
            if (data.Length != 11)
            {
                throw new ArgumentException("Scan response must be exactly 11 bytes");
            }

            //  Check for proper UUID
            if (BitHelper.BytesToHex(data, 9, 2) != "195C")
            {
                throw new ArgumentException("Device was not recognized as a nIO-BT");
            }

            //  Byte 0: Manufacturer-specific data format version (0x01).
            //  Byte 1-4: Serial number numerical component LSB to MSB.
            //  Byte 5: Last-known number of connected fixtures.
            //  Byte 6: Seconds since last fixture eXert event.
            //  Byte 7-8: Room Status bit field (see below).

            return new AccessPointZoneData
                (
                    DateTime.UtcNow,
                    data[0],
                    data[5],
                    data[6],
                    BitHelper.BytesToHex(data, 1, 4),
                    (AccessPointFlags)BitHelper.BigEndian.ToInt16(data, 7)
                );
        }

        private static AccessPointZoneData ParseScanResponseVersion2(byte[] data)
        {
            // Fixed length of 29 bytes; the UUID moves to offsets 7 and 8 because the fixture
            // count and seconds fields are dropped.
            if (data.Length != 29)
            {
                throw new ArgumentException("Scan response must be exactly 29 bytes");
            }
  
            //  Check for proper UUID
            if (BitHelper.BytesToHex(data, 7, 2) != "195C")
            {
                throw new ArgumentException("Device was not recognized as a nIO-BT");
            }

            //  Byte 0: Manufacturer-specific data format version.
            //  Byte 1-4: Serial number numerical component LSB to MSB.
            //  Byte 5-6: Room Status.
            //  Byte 7-8: 16-bit Fixed AccessPoint configuration & status service UUID 0x195C, pairing info.
            //  Byte 9-28: The first 20 bytes of the Complete Local Name.

            return new AccessPointZoneData
                (
                    DateTime.UtcNow,
                    data[0],
                    3,
                    1000,
                    BitHelper.BytesToHex(data, 1, 4),
                    (AccessPointFlags)BitHelper.BigEndian.ToInt16(data, 5),
                    Encoding.UTF8.GetString(data, 9, 20).TrimEnd('\0')
                );
        }
        
    }
}
