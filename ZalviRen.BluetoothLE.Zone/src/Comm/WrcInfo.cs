/*
 * Turns a fixed 17-byte info record into typed fields. The constructor rejects a wrong length, an
 * unsupported info version or an unexpected vendor id before it reads anything else, and then
 * keeps the original array. The layout is: vendor id at bytes 0–1, data type at 2, info version at
 * 3, device type at 4–5, app version at 6–8, stack version at 9–11, site id at 12–13, device id at
 * 14–15 and flags at 16. Multi-byte fields are read with BitConverter, so they take the machine's
 * byte order.
 */
using System;
using ZalviRen.nLight;


namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class WrcInfo
    {
        public const int SizeInBytes = 17;
        private const int MaxSupportedVersion = 0x00;
        private const int VendorIdStartIndex = 0x00;
        private const int DataTypeStartIndex = 0x02;
        private const int InfoVersionStartIndex = 0x03;
        private const int DeviceTypeStartIndex = 0x04;
        private const int AppVersionStartIndex = 0x06;
        private const int StackVersionStartIndex = 0x09;
        private const int RoomIdStartIndex = 0x0C;
        public const int DeviceIdStartIndex = 0x0E;
        private const int FlagsStartIndex = 0x10;
        public int VendorId { get; private set; }
        public int DataType { get; private set; }
        public int InfoVersion { get; private set; }
        public int DeviceType { get; private set; }
        public NumericVersion AppVersion { get; private set; }
        public NumericVersion StackVersion { get; private set; }
        public int SiteId { get; private set; }
        public int DeviceId { get; private set; }
        public WrcInfoFlags Flags { get; private set; }

        public byte[] RawBytes { get; private set; }


        public WrcInfo(byte[] bytes)
        {
            // A null array fails here with NullReferenceException before any other check runs.
            if (bytes.Length != SizeInBytes)
            {
                throw new ArgumentException($"WRC Info must be exactly {SizeInBytes} bytes");
            }

            // Because MaxSupportedVersion is 0, only info version 0 is accepted.
            var infoVersionSupported = (bytes[InfoVersionStartIndex] <= MaxSupportedVersion);

            if (!infoVersionSupported)
            {
                throw new ArgumentException($"WRC-INFO version ({bytes[InfoVersionStartIndex]}) not supported");
            }

            // The value is read as a signed 16-bit number. On a little-endian machine, bytes 0x46,
            // 0x03 give 0x0346, which is accepted.
            VendorId = BitConverter.ToInt16(bytes, VendorIdStartIndex);
            if (VendorId != 0x0346)
            {
                throw new ArgumentException($"Vendor Id {VendorId} has to be 0x0346");
            }

            DataType = bytes[DataTypeStartIndex];
            InfoVersion = bytes[InfoVersionStartIndex];
            DeviceType = BitConverter.ToUInt16(bytes, DeviceTypeStartIndex);
            // Each version is built from three consecutive bytes as text and parsed. For example,
            // bytes 1, 2, 3 become "1.2.3".
            AppVersion = NumericVersion.Parse($"{bytes[AppVersionStartIndex]}.{bytes[AppVersionStartIndex + 1]}.{bytes[AppVersionStartIndex + 2]}");
            StackVersion = NumericVersion.Parse($"{bytes[StackVersionStartIndex]}.{bytes[StackVersionStartIndex + 1]}.{bytes[StackVersionStartIndex + 2]}");
            SiteId = BitConverter.ToUInt16(bytes, RoomIdStartIndex);
            DeviceId = BitConverter.ToUInt16(bytes, DeviceIdStartIndex);
            Flags = (WrcInfoFlags)bytes[FlagsStartIndex];

            // The caller's array itself is stored, so changing it later changes RawBytes.
            RawBytes = bytes;
        }
    }
}
