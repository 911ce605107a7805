using ZalviRen.BluetoothLE.Zone.ScanResponse.Enums;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    /// <summary>
    /// This class represents an AccessPoint Zone data instance for a Redbox device
    /// </summary>
    public class RedboxZoneData : AccessPointZoneData
    {
        #region -- local data

        /// <summary>
        /// The fixed length of the local name
        /// </summary>
        private const int LocalNameLength = 8;

        /// <summary>
        /// The (incorrect) Jalrotra Manufacturer Id broadcasts before 6.0 reversed the Manufactuerer ID broadcasts
        /// </summary>
        private const string IncorrectJalrotraManufacturerId = "3046";

        /// <summary>
        /// The correct Jalrotra Manufacturer Id
        /// </summary>
        private const string JalrotraManufacturerId = "4603";

        #endregion

        #region -- properties

        /// <summary>
        /// The device type
        /// </summary>
        public string DeviceType { get; private set; }

        /// <summary>
        /// The Redbox group id (lowest 2 bytes of serial number)
        /// </summary>
        public string GroupId { get; private set; }

        /// <summary>
        /// The network address (lowest 2 bytes of IEEE address on RF4CE device)
        /// </summary>
        public string NetworkAddress { get; private set; }

        /// <summary>
        /// The device capabilities
        /// </summary>
        public RedboxDeviceCapabilities DeviceCapabilities { get; private set; }

        /// <summary>
        /// The device Flags
        /// </summary>
        public RedboxDeviceFlags DeviceFlags { get; private set; }

        /// <summary>
        /// The App version
        /// </summary>
        public string AppVersion { get; private set; }

        /// <summary>
        /// The BLE version
        /// </summary>
        public string BleVersion { get; private set; }

        /// <summary>
        /// The BLE PanId
        /// </summary>
        public string PanId { get; private set; }

        /// <summary>
        /// The RFIeM 802.15.4 MAC Address 
        /// </summary>
        public string MacId { get; private set; }

        #endregion

        #region -- ctor

        /// <summary>
        /// Instantiate a Redbox broadcast scan response object
        /// </summary>
        public RedboxZoneData(DateTime lastUpdated, 
                              string deviceType = "",
                              string serialId = "FFFFFFFA",
                              ScanResponseFormat formatVersion = ScanResponseFormat.Redbox,
                              string groupId = "0000", 
                              RedboxDeviceCapabilities deviceCapabilities = RedboxDeviceCapabilities.None,
                              RedboxDeviceFlags deviceFlags = RedboxDeviceFlags.None,
                              string macId = "",
                              string networkAddress = "0000",
                              string appVersion = "0.0.0",
                              string bleVersion = "0.0.0",
                              string panId = "0000") : base(lastUpdated, serialId, formatVersion)
        {
            this.GroupId = groupId;
            this.NetworkAddress = networkAddress;
            this.DeviceCapabilities = deviceCapabilities;
            this.DeviceFlags = deviceFlags;
            this.AppVersion = appVersion;
            this.BleVersion = bleVersion;
            this.PanId = panId;
            this.MacId = macId;
            this.DeviceType = deviceType;
        }

        #endregion

        #region conversion methods

        /// <summary>
        /// Each OTA match assigns rather than ors, so a later match replaces an earlier one:
        /// OtaCheckin together with OtaCompletedFailed yields OtaCompletedFailed.
        /// </summary>
        public static RedboxDeviceFunctionalFlags RedboxDeviceFlagsToFunctionalFlags(RedboxDeviceFlags deviceFlags)
        {
            var flags = RedboxDeviceFunctionalFlags.None;

            if(deviceFlags.HasFlag(RedboxDeviceFlags.OtaCheckin))
            {
                flags = RedboxDeviceFunctionalFlags.OtaCheckin;
            }

            if (deviceFlags.HasFlag(RedboxDeviceFlags.OtaFileDistribution))
            {
                flags = RedboxDeviceFunctionalFlags.OtaFileDistribution;
            }

            if (deviceFlags.HasFlag(RedboxDeviceFlags.OtaVerification))
            {
                flags = RedboxDeviceFunctionalFlags.OtaVerification;
            }

            if (deviceFlags.HasFlag(RedboxDeviceFlags.OtaCompletedSuccessful))
            {
                flags = RedboxDeviceFunctionalFlags.OtaCompletedSuccessful;
            }

            if (deviceFlags.HasFlag(RedboxDeviceFlags.OtaCompletedFailed))
            {
                flags = RedboxDeviceFunctionalFlags.OtaCompletedFailed;
            }

            // This check must stay after the OTA assignments, which would otherwise clear
            // IsRmodit3.
            if (deviceFlags.HasFlag(RedboxDeviceFlags.IsRmodit3))
            {
                flags |= RedboxDeviceFunctionalFlags.IsRmodit3;
            }

            return flags;
        }

        /// <summary>
        /// Keeps only the line-powered and group-master bits; every other flag is dropped.
        /// </summary>
        public static RedboxDeviceOperationalFlags RedboxDeviceFlagsToOperationalFlags(RedboxDeviceFlags deviceFlags)
        {
            var flags = RedboxDeviceOperationalFlags.None;

            if (deviceFlags.HasFlag(RedboxDeviceFlags.IsLinePowered))
            {
                flags |= RedboxDeviceOperationalFlags.IsLinePowered;
            }

            if (deviceFlags.HasFlag(RedboxDeviceFlags.IsGroupMaster))
            {
                flags |= RedboxDeviceOperationalFlags.IsGroupMaster;
            }

            return flags;
        }

        /// <summary>
        /// Inverse of the two splitting methods, used by the version 6 parse. The same last-match
        /// rule applies to OTA states. IsRmodit3 and the operational bits are or-ed after the
        /// assignments so none of them is cleared.
        /// </summary>
        private static RedboxDeviceFlags RedboxDeviceFunctionalAndOperationFlagsToFlags(
                                                                 RedboxDeviceFunctionalFlags functionalFlags,
                                                                 RedboxDeviceOperationalFlags operationalFlags)
        {
            var flags = RedboxDeviceFlags.None;

            if (functionalFlags.HasFlag(RedboxDeviceFunctionalFlags.OtaCheckin))
            {
                flags = RedboxDeviceFlags.OtaCheckin;
            }

            if (functionalFlags.HasFlag(RedboxDeviceFunctionalFlags.OtaFileDistribution))
            {
                flags = RedboxDeviceFlags.OtaFileDistribution;
            }

            if (functionalFlags.HasFlag(RedboxDeviceFunctionalFlags.OtaVerification))
            {
                flags = RedboxDeviceFlags.OtaVerification;
            }

            if (functionalFlags.HasFlag(RedboxDeviceFunctionalFlags.OtaCompletedSuccessful))
            {
                flags = RedboxDeviceFlags.OtaCompletedSuccessful;
            }

            if (functionalFlags.HasFlag(RedboxDeviceFunctionalFlags.OtaCompletedFailed))
            {
                flags = RedboxDeviceFlags.OtaCompletedFailed;
            }

            if (functionalFlags.HasFlag(RedboxDeviceFunctionalFlags.IsRmodit3))
            {
                flags |= RedboxDeviceFlags.IsRmodit3;
            }

            // ---------------
            // -- Operational

            if (operationalFlags.HasFlag(RedboxDeviceOperationalFlags.IsLinePowered))
            {
                flags |= RedboxDeviceFlags.IsLinePowered;
            }

            if (operationalFlags.HasFlag(RedboxDeviceOperationalFlags.IsGroupMaster))
            {
                flags |= RedboxDeviceFlags.IsGroupMaster;
            }

            return flags;
        }

        #endregion

        #region data access

        /// <summary>
        /// Returns a Byte[] value of the zone object
        /// </summary>
        /// <returns></returns>
        public byte[] ToBytes()
        {
            // GroupId, NetworkAddress and PanId must give at least two bytes each, and both
            // versions three components, since fixed indexes are read. The constructor defaults
            // "0000" and "0.0.0" meet this.
            var groupIdBytes = BitHelper.HexToBytes(this.GroupId);
            var appVersion = new NumericVersion(AppVersion, false);
            var bleVersion = new NumericVersion(BleVersion, false);
            var networkAddress = BitHelper.HexToBytes(this.NetworkAddress);
            var panId = BitHelper.HexToBytes(this.PanId);

            // Numeric formats up to 5 use the 20-byte legacy layout, which ParseScanResponse reads
            // when the length is exactly 20.
            if((byte)FormatVersion <= 5)
            {
                // Bytes 2–3 reproduce the hex marker ParseScanResponse compares at offset 2. Flags
                // go high byte at 7 and low byte at 8, matching its (b7 << 8) | b8. PanId lands at
                // 14–15, where the legacy parse reads it back. BleVersion is not written.
                return new byte[] { 
                    (byte)FormatVersion,
                    (byte)DeviceCapabilities,
                    0x30,
                    0x46,
                    groupIdBytes[0], groupIdBytes[1],
                    0x00, (byte)((int)DeviceFlags >> 8),
                    (byte)DeviceFlags, (byte)appVersion.Version[0], (byte)appVersion.Version[1],
                    (byte)appVersion.Version[2], networkAddress[0], networkAddress[1],
                    panId[0], panId[1],
                    0x00, 0x00, 0x00, 0x00
                };
            }
            else
            {
                // 22-byte layout. Bytes 0–1 give the hex marker compared at offset 0, format moves
                // to byte 2, flags split into functional (6) and operational (7), and BleVersion
                // takes 11–13. The four trailing zeros lie past the 18 bytes the parse requires.
                return new byte[] { 
                    0x46,
                    3,
                    (byte)FormatVersion,
                    (byte)DeviceCapabilities,
                    groupIdBytes[0], groupIdBytes[1],
                    (byte)RedboxDeviceFlagsToFunctionalFlags(DeviceFlags),
                    (byte)RedboxDeviceFlagsToOperationalFlags(DeviceFlags),
                    (byte)appVersion.Version[0], (byte)appVersion.Version[1],
                    (byte)appVersion.Version[2], (byte)bleVersion.Version[0], (byte)bleVersion.Version[1],
                    (byte)bleVersion.Version[2], networkAddress[0], networkAddress[1],
                    panId[0], panId[1],
                    0x00, 0x00, 0x00, 0x00
                };

            }
        }
        #endregion

        #region validation

        public static bool IsValidScanResponseFormat(byte formatByte)
        {
            // Only a lower bound: any byte at or above RedboxV3 passes.
            return formatByte >= (byte)ScanResponseFormat.RedboxV3;
        }

        /// <summary>
        /// This methos is used to check and see if the incoming format bytes
        /// indicates Redbox scan response version.
        /// </summary>
        /// <param name="formatByte">Format bytes</param>
        /// <returns>Returns a boolean to indicate whether byte is Redbox scan
        /// response format version.</returns>
        public static bool IsValidLegacyScanResponseFormat(byte formatByte)
        {
            // The legacy range is RedboxV3 through RedboxV5 inclusive.
            return (IsValidScanResponseFormat(formatByte) && formatByte <= (byte)ScanResponseFormat.RedboxV5);
        }

        /// <summary>
        /// This methos is used to check and see if the incoming format bytes
        /// indicates Redbox scan response version >= 6.
        /// </summary>
        /// <param name="formatByte">Format bytes</param>
        /// <returns>Returns a boolean to indicate whether byte is Redbox scan
        /// response format version.</returns>
        public static bool IsValidV4ScanResponseFormat(byte formatByte)
        {
            // No upper bound: every format byte from RedboxV6 upward is accepted.
            return (formatByte >= (byte)ScanResponseFormat.RedboxV6);
        }

        #endregion

        #region Serialization methods

        /// <summary>
        /// This method is used to parse a Redbox scan response
        /// </summary>
        /// <param name="scanResponse">scan response from the advertised device</param>
        /// <returns>returns the instance of Redbox scan response class or throws an exception if not valid</returns>
        public static RedboxZoneData ParseScanResponse(List<BleAdvertisementValue> scanResponse)
        {
            if(scanResponse == null)
            {
                // A null list raises ArgumentException, so TryParse reports it as false like any
                // other bad input.
                throw new ArgumentException("Scan response cannot be null");
            }

            // Only the first non-null manufacturer-specific entry is used; later ones are ignored.
            var msd = scanResponse.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.ManufacturerSpecificData);

            if(msd == null)
            {
                //This implies that the scan response is valid but not manufacturer specific data is available.
                throw new ArgumentException("Manufacturer specific data isn't available");
            }

            var scanResponseBytes = msd.Data;
            // Both markers are computed before the length is checked. The legacy one sits at
            // offset 2 and the version 6 one at offset 0.
            var isLegacyBroadcast = BitHelper.BytesToHex(scanResponseBytes, 2, 2) == IncorrectJalrotraManufacturerId;
            var isV4Broadcast = BitHelper.BytesToHex(scanResponseBytes, 0, 2) == JalrotraManufacturerId;

            // The legacy branch is tried first, so a 20-byte buffer matching both markers is read
            // with the legacy layout.
            if (scanResponseBytes.Length == 20 && isLegacyBroadcast)
            {
                var format = scanResponseBytes[0];

                if(!IsValidLegacyScanResponseFormat(format))
                {
                    throw new ArgumentException("Scan response has an invalid Redbox format");
                }

                var formatValue = (ScanResponseFormat)format;

                //Default values
                var appVersion = "0.0.0";
                var btVersion = "0000";
                // Flags are big-endian in bytes 7–8, so 01 02 gives 0x0102.
                var deviceFlags = (RedboxDeviceFlags)((scanResponseBytes[7] << 8) | scanResponseBytes[8]);

                // Only RedboxV3 carries the app version and the bytes 14–15 value. Other legacy
                // formats keep "0.0.0" and PanId "0000".
                if (formatValue == ScanResponseFormat.RedboxV3)
                {
                    var appVersionMajor = scanResponseBytes[9];
                    var appVersionMinor = scanResponseBytes[10];
                    var appVersionPatch = scanResponseBytes[11];
                    var candidateAppVersion = $"{appVersionMajor}.{appVersionMinor}.{appVersionPatch}";

                    //Used Fully Numeric format since actually we're working within a format and not
                    //just validating the version or not.  The nLight version class is overly strict.
                    //it's required to perform version checks but isn't expecting for us to pass
                    //bad version numbers and doing strict checking on all existing data objects is
                    //quite difficult since we're dealing with so many potential formats of data.
                    if(NumericVersion.IsFullyNumericFormat(candidateAppVersion))
                    {
                        appVersion = candidateAppVersion;
                    }
                    // This value is passed as panId, matching ToBytes, which writes PanId at the
                    // same offsets.
                    btVersion = BitHelper.BytesToHex(scanResponseBytes, 14, 2);
                }
                else
                {
                    //Knockout the line powered bit if we're looking at an older Redbox version
                    //that doesn't support V3 Advertising.
                    deviceFlags &= ~(RedboxDeviceFlags.IsLinePowered);
                }

                // Legacy data carries no local name, so DeviceType and MacId stay empty and
                // BleVersion stays "0.0.0". The serial id is fixed and never read from the bytes.
                return new RedboxZoneData(DateTime.UtcNow,
                                          serialId: "FFFFFFFA",
                                          formatVersion: formatValue,
                                          groupId: BitHelper.BytesToHex(scanResponseBytes, 4, 2), 
                                          deviceCapabilities: (RedboxDeviceCapabilities)scanResponseBytes[1],
                                          deviceFlags: deviceFlags,
                                          macId: "",
                                          networkAddress: BitHelper.BytesToHex(scanResponseBytes, 12, 2),
                                          appVersion: appVersion,
                                          bleVersion: "0.0.0",
                                          panId: btVersion);
            }
            else if (scanResponseBytes.Length >= 18 && isV4Broadcast)
            {
                var format = scanResponseBytes[2];

                if(!IsValidV4ScanResponseFormat(format))
                {
                    throw new ArgumentException("Scan response has an invalid Redbox format");
                }

                var formatValue = (ScanResponseFormat)format;
                // Version 6 also needs a CompleteLocalName entry of exactly 8 bytes. It is looked
                // up in the whole list, not in the manufacturer data.
                var localNameValue = scanResponse.FirstOrDefault(adv => adv != null && adv.Type == AdvertisingDataType.CompleteLocalName);

                if (localNameValue == null || localNameValue.Data.Length != LocalNameLength)
                {
                    throw new ArgumentException("Local name isn't available");
                }

                var localName = localNameValue.Data;
                var functionalFlags = (RedboxDeviceFunctionalFlags)scanResponseBytes[6];
                var operationalFlags = (RedboxDeviceOperationalFlags)scanResponseBytes[7];
                var deviceFlags = RedboxDeviceFunctionalAndOperationFlagsToFlags(functionalFlags, operationalFlags);
                // Each version part is one byte, so components range from 0 to 255: 02 0A 01 gives
                // "2.10.1".
                var candidateAppVersion = $"{scanResponseBytes[8]}.{scanResponseBytes[9]}.{scanResponseBytes[10]}";
                var appVersion = NumericVersion.IsFullyNumericFormat(candidateAppVersion) ? candidateAppVersion : "0.0.0";
                var candidateBtVersion = $"{scanResponseBytes[11]}.{scanResponseBytes[12]}.{scanResponseBytes[13]}";
                var btVersion = NumericVersion.IsFullyNumericFormat(candidateBtVersion) ? candidateBtVersion : "0.0.0";

                // The local name splits in half. Bytes 0–3 as ASCII become DeviceType through the
                // positional second argument, and bytes 4–7 become MacId.
                return new RedboxZoneData(DateTime.UtcNow,                                          
                                          Encoding.ASCII.GetString(localName.Take(4).ToArray()),
                                          serialId: "FFFFFFFA",
                                          formatVersion: formatValue,
                                          groupId: BitHelper.BytesToHex(scanResponseBytes, 4, 2),
                                          deviceCapabilities: (RedboxDeviceCapabilities)scanResponseBytes[3],
                                          deviceFlags: deviceFlags,
                                          macId: Encoding.ASCII.GetString(localName.Skip(4).Take(4).ToArray()),
                                          networkAddress: BitHelper.BytesToHex(scanResponseBytes, 14, 2),
                                          appVersion: appVersion,
                                          bleVersion: btVersion,
                                          panId: BitHelper.BytesToHex(scanResponseBytes, 16, 2));
            }
            else
            {
                throw new ArgumentException("Scan response length is invalid");
            }
        }

        /// <summary>
        /// This method checks to see if the scan response is valid or not without throwing an exception
        /// </summary>
        /// <param name="scanResponse">scan response from the advertised device</param>
        /// <param name="result">returns an instance of RedboxZoneData class</param>
        /// <returns>return true or false indicating whether the data was read correctly or not</returns>
        public static bool TryParse(List<BleAdvertisementValue> scanResponse, out RedboxZoneData result)
        {
            var bRes = false;

            try
            {
                // Every failure, including a null list, comes back as false with a null result,
                // and the exception itself is discarded.
                result = ParseScanResponse(scanResponse);
                bRes = true;
            }
            catch(Exception)
            {
                result = null;
            }

            return bRes;
        }
        #endregion
    }
}
