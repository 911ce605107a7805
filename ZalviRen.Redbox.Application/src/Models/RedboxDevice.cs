/*
 * Builds an IBleDevice from a scanned BLE device and its advertised zone data, deriving the MAC
 * id, display name and OTA support once in the constructor. Scan response Version6 and later carry
 * the MAC id and a hex device type that is mapped through DeviceIdNameMapping. Older formats put
 * the MAC id at the end of the BLE name, and GetMacId and GetName pull it apart. The remaining
 * properties expose capability and flag bits, and Rssi updates restamp LastUpdated.
 */
using ZalviRen.BluetoothLE.Zone;
using ZalviRen.BluetoothLE.Zone.Comm;
using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.Redbox.Application.Interfaces;
using System.Linq;
using ZalviRen.nLight;
using ZalviRen.Utils.Logging;
using System.Text.RegularExpressions;

namespace ZalviRen.Redbox.Application.Models
{
    public class RedboxDevice : IBleDevice
    {
        private static readonly ILog Log = LogProvider.For<RedboxDevice>();

        private int _rssi;

        public RedboxDevice(BleDeviceBase device, RedboxZoneData accessPointZoneData, int rssi)
        {
            Id = device.Id;
            SerialId = accessPointZoneData.SerialId;
            // Rssi is set before LastUpdated, so LastUpdated ends as the advertisement's
            // timestamp.
            Rssi = rssi;
            ScanResponseFormatVersion = accessPointZoneData.FormatVersion;
            if (ScanResponseFormatVersion >= ScanResponseFormat.Version6)
            {
                MacId = accessPointZoneData.MacId;
            }
            else
            {
                MacId = GetMacId(device.Name);
            }
            LastUpdated = accessPointZoneData.LastUpdated;
            GroupId = new GroupId(accessPointZoneData.GroupId);
            NetworkAddress = new NetworkAddress(accessPointZoneData.NetworkAddress);
            Capabilities = accessPointZoneData.DeviceCapabilities;
            Flags = accessPointZoneData.DeviceFlags;

            // Must run after MacId and Capabilities are assigned, because the older-format path of
            // GetName trims by MacId and falls back on Capabilities.
            Name = GetName(device.Name, accessPointZoneData.DeviceType, ScanResponseFormatVersion);
            AppVersion = accessPointZoneData.AppVersion;
            BleVersion = accessPointZoneData.BleVersion;
            // OTA is supported when the device lacks the ApplicationProgrammableByOAD capability,
            // or when its app version compares at or above 2.2.62; with the capability and version
            // 2.2.61 it is false.
            SupportsOta = !Capabilities.HasFlag(RedboxDeviceCapabilities.ApplicationProgrammableByOAD) || new NumericVersion(accessPointZoneData.AppVersion, false) >= new NumericVersion("2.2.62", false);
        }

        public ScanResponseFormat ScanResponseFormatVersion { get; private set; }

        // MAC addresses and some BLE Id types will get blocked by Android's API, but we need
        //  a unique way to ID BLE devices. The .Net Id will do.
        public Guid Id { get; set; }
        public DeviceId SerialId { get; private set; }
        public DateTime LastUpdated { get; private set; }

        public TimeSpan Age => DateTime.UtcNow - LastUpdated;

        public int Rssi
        {
            get { return _rssi; }
            set
            {
                _rssi = value;
                LastUpdated = DateTime.UtcNow;
            }
        }

        public string Name { get; private set; }
        public GroupId GroupId { get; set; }
        public NetworkAddress NetworkAddress { get; set; }
        public RedboxDeviceCapabilities Capabilities { get; private set; }
        public RedboxDeviceFlags Flags { get; private set; }
        public bool IsUnknown { get; set; }
        // MAC Id that was gathered from the device name for firmware prior to v2.2
        // Newer firmware will not print the MAC Id on the device name
        public string MacId { get; set; }

        public bool IsNewer { get; set; }

        public string AppVersion { get; set; }
        public string BleVersion { get; set; }

        public bool SupportsOta { get; private set; }

        public bool IsLinePowered => Flags.HasFlag(RedboxDeviceFlags.LinePoweredVersion);

        public bool IsSwitch => Capabilities.HasFlag(RedboxDeviceCapabilities.OnboardSwitch);

        public bool IsRev3 => Flags.HasFlag(RedboxDeviceFlags.NewFirmwareDesign);

        /// <summary>
        /// Grouped means the address differs from both the Redbox default and the general default.
        /// </summary>
        public bool IsGrouped => NetworkAddress != NetworkAddress.RedboxDefaultId && NetworkAddress != NetworkAddress.Default;


        /// <summary>
        /// Only names that contain a colon and are at least five characters long yield a MAC id:
        /// the last five characters with colons removed. A name ending in "AB:CD" gives "ABCD";
        /// otherwise, and for null, the result is empty.
        /// </summary>
        private string GetMacId(string deviceName)
        {
            var macId = string.Empty;

            if (deviceName == null)
            {
                return macId;
            }

            if (deviceName.Length >= 5 && deviceName.IndexOf(':') > -1)
            {
                macId = deviceName.Substring(deviceName.Length - 5, 5).Replace(":", "");
            }

            return macId;
        }

        private string GetName(string deviceName, string deviceType, ScanResponseFormat version)
        {
            var name = "----";
            if (version >= ScanResponseFormat.Version6)
            {
                // The advertised type is parsed as hexadecimal, so "4105" becomes 0x4105 and maps
                // to "rLSXR". A string that is not hex, or a value above 0xFFFF, throws from
                // Convert.ToUInt16.
                var type = Convert.ToUInt16(deviceType, 16);
                if (DeviceIdNameMapping.Instance.Mappings.TryGetValue(type, out string mappedName))
                {
                    name = mappedName;
                }
                else
                {
                    Log.Error("Unknown device type: " + deviceType);
                }
            }
            else
            {

                // GetMacId only returns a non-empty id for names of five or more characters, so
                // cutting the last five characters here never asks for a negative length.
                if (deviceName != null && !string.IsNullOrWhiteSpace(MacId))
                {
                    name = deviceName.Substring(0, deviceName.Length - 5).Trim();
                }
                else
                {
                    name = (deviceName ?? string.Empty).Trim();
                }

                // Remove non ASCII characters and trim white space
                var nameList = Regex.Replace(name, @"[^\u0020-\u007E]", string.Empty).Split(new[] { " " }, System.StringSplitOptions.RemoveEmptyEntries).ToList();
                // Only the first word survives, after characters outside printable ASCII (space to
                // tilde) are dropped and the name is split on spaces. For example "rPP20 D ER
                // 12:34" gives MacId "1234", trimmed name "rPP20 D ER", first word "rPP20", and
                // after the ER check below "rPP20 ER : 1234".
                name = nameList.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(name))
                {
                    if (Capabilities.HasFlag(RedboxDeviceCapabilities.OnboardSwitch))
                    {
                        name = "rPODB";
                    }
                    else if (Capabilities.HasFlag(RedboxDeviceCapabilities.PhotoCell))
                    {
                        name = "rES7";
                    }
                    else
                    {
                        name = "----";
                    }
                }
                else if (nameList.Contains("ER"))
                {
                    // ER is checked before EM, so a name containing both words gets only the ER
                    // suffix.
                    name = $"{name} ER";
                }
                else if (nameList.Contains("EM"))
                {
                    name = $"{name} EM";
                }
            }

            // The separator is always added, so an empty MacId gives a name ending in " : ".
            return name + " : " + MacId;
        }

    }

}
