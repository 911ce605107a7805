using System;
using System.Text.RegularExpressions;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Collections;


namespace ZalviRen.nLight.SensorNet.Packets.AirEcy
{
    /// <summary>
    /// This represents the payload of a DeviceFWNumbers message on the SensorNet.
    /// </summary>
    public class DeviceFWNumbersPayload : SimpleBinaryChunk
    {
        #region Constructors

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceFWNumbersPayload(byte[], bool)"/> with the 
        /// specified payload bytes and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Device Firmware Numbers information.</param>
        public DeviceFWNumbersPayload(byte[] payloadBytes) : base(payloadBytes) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceFWNumbersPayload(byte[])"/> with the 
        /// specified payload bytes wrapped in a new segment, and treating them as a trusted source.
        /// </summary>
        /// <param name="payloadSegment">Payload bytes representing Device Firmware Numbers information.</param>
        public DeviceFWNumbersPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment) { }

        /// <summary>
        /// Constructs a new instance. Simply calls <see cref="DeviceFWNumbersPayload(ImmutableBinaryChunk, int, int)"/> with parameters.
        /// </summary>
        /// <param name="chunk">Bytes representing Device Firmware Numbers information.</param>
        /// <param name="offset">The offset within the specified chunk that this instance represents.</param>
        /// <param name="count">The number of bytes this instance represents starting at the specified offset.</param>
        public DeviceFWNumbersPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1) : base(chunk, offset, count) { }

        /// <summary>
        /// A protected constructor that can be used by child classes to indicate if an input source is to be trusted.
        /// </summary>
        /// <param name="payloadBytes">Payload bytes representing Device Firmware Numbers information.</param>
        /// <param name="untrustedInputSource">False if the input source is to trusted.</param>
        protected DeviceFWNumbersPayload(byte[] payloadBytes, bool untrustedInputSource) : base(payloadBytes, untrustedInputSource) {}

        #endregion

        #region Methods

        /// <summary>
        /// Method to retrieve the <see cref="DeviceId"/> associated with this payload.
        /// </summary>
        public DeviceId GetDeviceId()
        {
            return new DeviceId(this.GetBytes(0, 4));
        }

        /// <summary>
        /// Method to retrieve the firmware associated with this payload.
        /// </summary>
        public FirmwareProductNumber GetFirmwareNumber()
        {
            // The firmware branch is the 8 characters at bytes 4 to 11, and byte 12 is the version
            // character.
            var branch = this.GetString(4, 8);
            var version = this[12];
            var firmwareProductNumberStr = ToFirmwareNumber(branch, version);
            return new FirmwareProductNumber(firmwareProductNumberStr);
        }

        /// <summary>
        /// Method to retrieve the bootloader version associated with this payload.
        /// </summary>
        public FirmwareProductNumber GetBootloaderNumber()
        {
            // The bootloader fields overlap the firmware bytes: the branch is bytes 5 to 8 and the
            // patch is bytes 13 to 15, with the version at byte 16.
            var branch = this.GetString(5, 4);
            var patch = this.GetString(13, 3);
            var version = this[16];

            var bootLoaderProductNumberStr = ToFirmwareNumber("B" + branch + patch, version);
            return new FirmwareProductNumber(bootLoaderProductNumberStr);
        }

        /// <summary>
        /// Used to create a <see cref="DeviceFWNumbersPayload"/> from the specified values.
        /// </summary>
        /// <param name="deviceId">The device id to use when constructing the payload.</param>
        /// <param name="firmware">The firmware version to use when constructing the payload.</param>
        /// <param name="bootloader">The bootloader version to use when constructing the payload.</param>
        public static DeviceFWNumbersPayload FromValues(DeviceId deviceId, FirmwareProductNumber firmware, FirmwareProductNumber bootloader)
        {
            if (deviceId == null)
            {
                throw new ArgumentNullException("deviceId");
            }
            if (firmware == null)
            {
                throw new ArgumentNullException("firmware");
            }
            if (bootloader == null)
            {
                throw new ArgumentNullException("bootloader");
            }

            var deviceIdBytes = deviceId.ToBytes();

            var firmwareProductNumber = new byte[9];
            // The first 9 characters of the firmware string are copied; a shorter string makes
            // GetBytes throw.
            System.Text.Encoding.UTF8.GetBytes(firmware.ToString(), 0, firmwareProductNumber.Length, firmwareProductNumber, 0);
            var match = Regex.Match(firmware.VersionOrQuestionMark, @"Z-(\d\d\d)$");

            if(match.Success)
            {
                // NOTE, based on this article: http://en.wikipedia.org/wiki/ASCII#ASCII_printable_characters
                // regular printable ASCII characters start at 32.
                // Normally handled in checks to C function implementing this. Since we don't mimic a 0 in this
                // last position, just check that it's a part of the 3 digit patch/revision number and output based
                // upon that
                // ChrW(48) = "0" which is a valid value, but represents Z here (based upon nLight Metadata Service Guide)
                int versionInt;
                if (Int32.TryParse(match.Groups[1].Value, out versionInt))
                {
                    // A Z-nnn patch is stored as (nnn + 89) with bit 8 cleared. For example, 200
                    // gives 289 & ~0x100 = 33; ToFirmwareNumber reverses this with (v + 256 - 89)
                    // % 256.
                    firmwareProductNumber[firmwareProductNumber.Length - 1] = (byte)(((versionInt + 89) & ~0x100));
                }
            }

            var bootLoaderProductNumber = new byte[4];
            // Four characters are taken starting at index 5 of the bootloader string, so the
            // string must have at least 9 characters.
            System.Text.Encoding.UTF8.GetBytes(bootloader.ToString(), 5, bootLoaderProductNumber.Length, bootLoaderProductNumber, 0);
            match = Regex.Match(bootloader.VersionOrQuestionMark, @"Z-(\d\d\d)$");

            if(match.Success)
            {
                // NOTE, read above on this logic
                int versionInt;
                if (Int32.TryParse(match.Groups[1].Value, out versionInt))
                {
                    bootLoaderProductNumber[bootLoaderProductNumber.Length - 1] = (byte) (((versionInt + 89) & ~0x100));
                }
            }

            // The layout is the device id, then the 9 firmware bytes, then the 4 bootloader bytes.
            return new DeviceFWNumbersPayload(CollectionHelper.FlattenList(deviceIdBytes, firmwareProductNumber, bootLoaderProductNumber), false);
        }

        /// <summary>
        /// Used to create a <see cref="DeviceFWNumbersPayload"/> from the specified values.
        /// </summary>
        /// <param name="deviceId">The device Id to use when creating the payload.</param>
        /// <param name="firmwareMetadata">The firmware information to use when creating the payload.</param>
        public static DeviceFWNumbersPayload FromValues(DeviceId deviceId, DeviceFirmwareMetadata firmwareMetadata)
        {
            if (deviceId == null)
            {
                throw new ArgumentNullException("deviceId");
            }
            if (firmwareMetadata == null)
            {
                throw new ArgumentNullException("firmwareMetadata");
            }

            var deviceIdBytes = deviceId.ToBytes();
            var buffer = firmwareMetadata.ToBytes();

            return new DeviceFWNumbersPayload(CollectionHelper.FlattenList(deviceIdBytes, buffer), false);
        }

        /// <summary>
        /// Method to convert a firmware branch (4 bytes), version (1 byte) to a firmware number string.
        /// </summary>
        /// <param name="branch">The firmware branch.</param>
        /// <param name="version">The version byte.</param>
        /// <returns>A string representing the firmware number.</returns>
        public static string ToFirmwareNumber(string branch, byte version)
        {
            // NOTE, based on this article: http://en.wikipedia.org/wiki/ASCII#ASCII_printable_characters
            // regular printable ASCII characters start at 32.
            // Normally handled in checks to C function implementing this. Since we don't mimic a 0 in this
            // last position, just check that it's a part of the 3 digit patch/revision number and output based
            // upon that
            // ChrW(48) = "0" which is a valid value, but represents Z here (based upon nLight Metadata Service Guide)
            if ( 'A' <= version && version < 'Z' || (branch.EndsWith("000") && version == '0')) return branch + ((char)version).ToString();
            // A version byte of 'A' up to but not including 'Z', or '0' after a branch ending in
            // "000", is appended as a letter. Any other byte is decoded as a Z-nnn patch, so 33
            // becomes "Z-200".
            return String.Format("{0}Z-{1:000}", branch, (((version + 0x100 - 89) % 0x100)));
        }

        #endregion
    }
}
