using System;
using System.Text;

namespace ZalviRen.nLight.SensorNet
{
    /// <summary>
    /// Data structure representing firmware information about a device
    /// </summary>
    public class DeviceFirmwareMetadata
    {
        /// <summary>
        /// Firmware number for the installed Bootloader image
        /// </summary>
        public readonly FirmwareNumber BootloaderNumber;
        
        /// <summary>
        /// Firmware number for the App Code image
        /// </summary>
        public readonly FirmwareNumber AppCodeNumber;
        
        /// <summary>
        /// Currently active mode in what ever bootstrap process that firmware images on a device may
        /// have existed under
        /// </summary>
        public readonly FirmwareMode OperatingMode;

        /// <summary>
        /// The bootloader number may be null when TryFromStrings cannot parse it; ToBytes then
        /// writes zero bytes in its place.
        /// </summary>
        public DeviceFirmwareMetadata(FirmwareNumber appCode, FirmwareNumber bootloader, FirmwareMode operatingMode)
        {
            AppCodeNumber = appCode;
            BootloaderNumber = bootloader;
            OperatingMode = operatingMode;
        }

        /// <summary>
        /// Creates device firmware metadata from the 13 byte standard payload returned by
        /// 'get firmware' commands.
        /// 
        /// The firmware number is in two parts; 
        /// the bootloader number takes its board from the application firmware number.
        /// </summary>
        /// <returns><see cref="DeviceFirmwareMetadata" />.</returns>
        /// <param name="payload">bytes assumed to be UTF8</param>
        public static DeviceFirmwareMetadata FromBytes(byte[] payload)
        {
            if (payload == null) {
                throw new ArgumentNullException("payload");
            }
            if (payload.Length != 13) {
                throw new ArgumentException("payload must be 13 bytes", "payload");
            }

            // Byte 0 holds the mode the device is currently running in. It decides how the rest of
            // the payload is read.
            var modeChar = Encoding.UTF8.GetString(payload, 0, 1)[0];
            var leftNumString = Encoding.UTF8.GetString(payload, 0, 8); // includes core mode character
            // Bytes 9 to 11 hold the bootloader type; byte 8 is the application version and byte
            // 12 the bootloader version.
            var rightNumString = Encoding.UTF8.GetString(payload, 9, 3);

            var operatingMode = FirmwareBranch.ParseMode(modeChar);
            var leftNumVersionStr = leftNumString + BuildVersionStringFromByte(payload[8]);
            var rightNumVersionStr = rightNumString + BuildVersionStringFromByte(payload[12]);

            if (operatingMode == FirmwareMode.Air)
            {
                var fwNum = FirmwareNumber.Parse(leftNumVersionStr, FirmwareMode.None);
                // Air bootloaders get a fixed branch prefix instead of a board taken from the
                // application.
                var blNum = FirmwareNumber.Parse("B000A" + rightNumVersionStr, FirmwareMode.None);
                return new DeviceFirmwareMetadata(fwNum, blNum, operatingMode);
            }

            // The application is parsed as Application mode whatever character is at byte 0,
            // because byte 0 records the operating mode, not the image kind.
            var appNum = FirmwareNumber.Parse(leftNumVersionStr, FirmwareMode.Application);

            var board = appNum.Branch.Board.ToString();

            // bootloader's type is appended to parent application's board
            var bootNum = FirmwareNumber.Parse("B" + board + rightNumVersionStr, FirmwareMode.None);
            return new DeviceFirmwareMetadata(appNum, bootNum, operatingMode);
        }

        private static string BuildVersionStringFromByte(byte version)
        {
            if (version == 64)
            {
                return '@'.ToString();
            }

            // Bytes from 65 to 89 are single-letter versions written as that letter.
            if (version > 64 && version < 90)
            {
                return Encoding.UTF8.GetString(new[] { version }, 0, 1);
            }

            // Every other byte becomes a "Z-" version of three or more digits. Below 64 adds 167
            // (0 gives "Z-167"); 90 or above subtracts 89 (90 gives "Z-001", 255 gives "Z-166").
            var numSuffix = version < 64
                ? version + 167
                : version - 89;

            return FirmwareNumber.ZNumberVersionToken + numSuffix.ToString().PadLeft(3, '0');
        }

        /// <summary>
        /// From a firmware number, bootloader number
        /// </summary>
        /// <param name="firmwareNumber"></param>
        /// <param name="bootloaderNumber"></param>
        /// <returns></returns>
        public static DeviceFirmwareMetadata FromStrings(string firmwareNumber, string bootloaderNumber)
        {
            DeviceFirmwareMetadata data;
            if (!TryFromStrings(firmwareNumber, bootloaderNumber, out data)) {
                throw new ArgumentException("could not parse firmware numbers");
            }

            return data;
        }

        /// <summary>
        /// Try to parse a two firmware number strings into a meta-data model that represents all of the firmware characteristics
        /// of a device
        /// </summary>
        /// <param name="firmwareNumber"></param>
        /// <param name="bootloaderNumber"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public static bool TryFromStrings(string firmwareNumber, string bootloaderNumber, out DeviceFirmwareMetadata data)
        {
            data = null;
            if (string.IsNullOrEmpty(firmwareNumber))
            {
                return false;
            }

            var operatingMode = FirmwareBranch.ParseMode(firmwareNumber[0]);
            // Air numbers keep Air mode; every other mode character is stored as Application.
            var appOrAirMode = (operatingMode == FirmwareMode.Air) ? FirmwareMode.Air : FirmwareMode.Application;

            FirmwareNumber fw;
            if (!FirmwareNumber.TryParse(firmwareNumber, out fw, appOrAirMode)) {
                return false;
            }

            FirmwareNumber bl;
            // A bootloader number that does not parse does not fail the whole call; it becomes
            // null.
            if (!FirmwareNumber.TryParse(bootloaderNumber, out bl, FirmwareMode.None)) {
                bl = null;
            }

            data = new DeviceFirmwareMetadata(fw, bl, operatingMode);
            return true;
        }

        /// <summary>
        /// Encodes the instance variables of a device firmware metadata object into
        /// a 13-byte byte array.
        /// </summary>
        /// <returns>13 bytes in total</returns>
        public byte[] ToBytes()
        {
            var bytes = new byte[13];

            var appCodeBytes = AppCodeNumber.ToBytes();
            var bootloaderTypeBytes = BootloaderNumber == null 
                ? new byte[3] // type
                : BootloaderNumber.Branch.Type.ToBytes();

            var bootloaderVersionByte = BootloaderNumber == null
                ? (byte)0
                : BootloaderNumber.Version == null
                    ? (byte)64
                    : BootloaderNumber.Version.GetTruncatedByteFormat();
             
            Array.Copy(appCodeBytes, bytes, appCodeBytes.Length);
            // Overwrites the application's mode byte with the operating mode, the byte FromBytes
            // reads back as the operating mode.
            bytes[0] = OperatingMode.ToByte();

            // The bootloader type fills bytes 9 to 11, right after the 9 application bytes.
            Array.Copy(bootloaderTypeBytes, 0, bytes, appCodeBytes.Length, bootloaderTypeBytes.Length);
            bytes[12] = bootloaderVersionByte;

            return bytes;
        }
    }
}
