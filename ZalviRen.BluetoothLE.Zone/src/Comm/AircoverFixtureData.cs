/*
 * Decodes a fixed 29-byte scan response into an AircoverFixtureData record. Parse checks the
 * length, a two-byte device-type field and a format byte before reading any fields at fixed
 * offsets. The layout is: byte 0 format marker, bytes 1–4 serial as hex, bytes 5–6 access point
 * flags, bytes 7–8 device type, and bytes 9–28 room label.
 */
using System;
using System.Text;
using ZalviRen.Utils.Bits;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class AircoverFixtureData : OnRampZoneData
    {
        #region --Properties--
        public string RoomLabel { get; private set; }

        #endregion

        #region --Constructor--
        public AircoverFixtureData(DateTime lastUpdated, 
                                    string serialId = "00000000",
                                    ScanResponseFormat formatVersion = ScanResponseFormat.Aircover,
                                    int deviceCount = -1,
                                    int secondsSinceExert = -1,
                                    AccessPointFlags accessPointFlags = 0,
                                    string roomLabel = "")
            : base(lastUpdated, serialId, formatVersion, deviceCount, secondsSinceExert, accessPointFlags)
        {
            this.RoomLabel = roomLabel;
        }
        #endregion

        #region --Static Methods--
        public static AircoverFixtureData Parse(byte[] data)
        {
            // The length is checked first so every fixed offset used below, up to byte 28, is in
            // range.
            if (data.Length != 29)
                throw new ArgumentException("Scan response must be exactly 29 bytes");

            var deviceType = BitHelper.BytesToHex(data, 7, 2);
            if(deviceType != "195C")
            throw new ArgumentException("Device was not recognized as a nIO-BT");

            if (data[0] != 2)
                throw new ArgumentException("Scan response was not in the Aircover fixture format");

            var serialId = BitHelper.BytesToHex(data, 1, 4);
            var ver = ScanResponseFormat.Aircover;
            // Device count and the seconds value are fixed here rather than read from the bytes.
            var count = 3;
            var secondsSinceExert = 1000;
            // Flags come from the two bytes at offsets 5 and 6 and are cast directly to
            // AccessPointFlags.
            var accessPointFlags = (AccessPointFlags)BitHelper.BigEndian.ToInt16(data, 5);

            // The last 20 bytes hold the label with trailing NUL padding trimmed, so a 4-character
            // label followed by 16 zero bytes yields a 4-character string.
            var roomLabel = Encoding.UTF8.GetString(data, 9, 20).TrimEnd('\0');

            // LastUpdated is the parse time in UTC, not a time carried in the data.
            return new AircoverFixtureData(DateTime.UtcNow, serialId, ver, count, secondsSinceExert, accessPointFlags, roomLabel);
        }

        #endregion
    }
}
