using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xunit;
using ZalviRen.BluetoothLE.Zone.Comm;
using ZalviRen.BluetoothLE.Zone.ScanResponse.Enums;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.Tests.BluetoothLEZone
{
    /// <summary>
    /// Each scan-response parser on advertisement values built by hand.
    /// </summary>
    public class AdvertisementParserTests
    {
        private static BleAdvertisementValue Ad(AdvertisingDataType type, params byte[] data)
        {
            return new BleAdvertisementValue(type, data);
        }

        private static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        /// <summary>
        /// A 17-byte WRC info block: vendor 0x0346 (little endian), info version 0, flags last.
        /// </summary>
        private static byte[] WrcInfoBytes(WrcInfoFlags flags)
        {
            return new byte[] { 0x46, 0x03, 0x01, 0x00, 0x34, 0x12, 1, 2, 3, 4, 5, 6, 0xCD, 0xAB, 0x02, 0x01, (byte)flags };
        }

        [Fact]
        public void Redbox_legacy_layout_reads_fields_and_drops_line_power_without_v3_advertising()
        {
            // format 4, capabilities, 3046, group, 00, flags (line powered | OTA check-in), app 2.3.4, address, BT version
            var bytes = Hex("04053046ABCD000101020304CAFE123400000000");
            var values = new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, bytes) };

            Assert.True(RedboxZoneData.TryParse(values, out var v3));
            Assert.Equal(ScanResponseFormat.RedboxV3, v3.FormatVersion);
            Assert.Equal("ABCD", v3.GroupId);
            Assert.Equal("CAFE", v3.NetworkAddress);
            Assert.Equal("2.3.4", v3.AppVersion);
            Assert.Equal("1234", v3.PanId);
            Assert.Equal(RedboxDeviceCapabilities.Controllable | RedboxDeviceCapabilities.XbeeNetworking, v3.DeviceCapabilities);
            Assert.Equal(RedboxDeviceFlags.IsLinePowered | RedboxDeviceFlags.OtaCheckin, v3.DeviceFlags);

            bytes[0] = 5;
            Assert.True(RedboxZoneData.TryParse(values, out var v5));
            Assert.Equal(RedboxDeviceFlags.OtaCheckin, v5.DeviceFlags);
            Assert.Equal("0.0.0", v5.AppVersion);

            bytes[0] = 3;
            Assert.False(RedboxZoneData.TryParse(values, out _));
        }

        [Fact]
        public void Redbox_v6_layout_needs_the_8_byte_local_name()
        {
            var msd = Hex("460306C1ABCD2102010203040506BEEF1234");
            var name = Encoding.ASCII.GetBytes("0201A1B2");
            var values = new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, msd), Ad(AdvertisingDataType.CompleteLocalName, name) };

            Assert.True(RedboxZoneData.TryParse(values, out var data));
            Assert.Equal(ScanResponseFormat.RedboxV6, data.FormatVersion);
            Assert.Equal("0201", data.DeviceType);
            Assert.Equal("A1B2", data.MacId);
            Assert.Equal("1.2.3", data.AppVersion);
            Assert.Equal("4.5.6", data.BleVersion);
            Assert.Equal("BEEF", data.NetworkAddress);
            Assert.Equal("1234", data.PanId);
            Assert.Equal(RedboxDeviceFlags.IsRmodit3 | RedboxDeviceFlags.OtaCheckin | RedboxDeviceFlags.IsGroupMaster, data.DeviceFlags);

            values[1] = Ad(AdvertisingDataType.CompleteLocalName, Encoding.ASCII.GetBytes("0201A1"));
            Assert.False(RedboxZoneData.TryParse(values, out _));
        }

        [Fact]
        public void Redbox_scan_response_of_the_simulator_parses_back()
        {
            var written = new RedboxZoneData(DateTime.UtcNow, "", "FFFFFFFA", ScanResponseFormat.ActiveScan, "1A2B",
                RedboxDeviceCapabilities.Controllable | RedboxDeviceCapabilities.GroupHostable,
                RedboxDeviceFlags.GroupMaster | RedboxDeviceFlags.HasHour2Sensor, "", "0C0D", "0.0.0", "0.0.0", "0000");

            Assert.True(RedboxZoneData.TryParse(new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, written.ToBytes()) }, out var read));
            Assert.Equal("1A2B", read.GroupId);
            Assert.Equal("0C0D", read.NetworkAddress);
            Assert.Equal(written.DeviceCapabilities, read.DeviceCapabilities);
            Assert.Equal(RedboxDeviceFlags.GroupMaster | RedboxDeviceFlags.LinePowered, read.DeviceFlags);
        }

        [Fact]
        public void OnRamp_layout_reads_serial_count_and_flags()
        {
            var bytes = new byte[] { 0x01, 0x12, 0x34, 0x56, 0x78, 0x05, 0x0A, 0x00, 0x05, 0x19, 0x5C };

            Assert.True(OnRampZoneData.TryParse(new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, bytes) }, out var data));
            Assert.Equal("12345678", data.SerialId.ToString());
            Assert.Equal(5, data.DeviceCount);
            Assert.Equal(10, data.SecondsSinceLastSwExert);
            Assert.Equal(ScanResponseFormat.OnRamp, data.FormatVersion);
            Assert.True(data.AccessPointFlags.HasFlag(AccessPointFlags.PinSet));
            Assert.True(data.AccessPointFlags.HasFlag(AccessPointFlags.ZoneError));
            Assert.False(data.AccessPointFlags.HasFlag(AccessPointFlags.Discovering));

            bytes[10] = 0x5D;
            Assert.False(OnRampZoneData.TryParse(new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, bytes) }, out _));
        }

        [Fact]
        public void Mesh_provisioning_advertisement_reads_uuid_oob_and_wrc_info()
        {
            var uuid = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            // Complete 16-bit list with the 20-byte service data (UUID prefix first).
            var serviceData = new byte[] { 0x27, 0x18 }.Concat(uuid).Concat(new byte[] { 0x00, 0x40 }).ToArray();
            var values = new List<BleAdvertisementValue>
            {
                Ad(AdvertisingDataType.CompleteLocalService16BitIdList, 0x27, 0x18),
                Ad(AdvertisingDataType.ServiceData, serviceData),
                Ad(AdvertisingDataType.CompleteLocalName, Encoding.UTF8.GetBytes("WRC\0")),
                Ad(AdvertisingDataType.ManufacturerSpecificData, WrcInfoBytes(WrcInfoFlags.Available | WrcInfoFlags.LowBattery)),
            };

            Assert.True(BleMeshProvisioningData.TryParse(values, out var data));
            Assert.Equal("0102030405060708090A0B0C0D0E0F10", data.DeviceUUID);
            Assert.Equal("0040", data.OOBInformation);
            Assert.Equal("WRC", data.Name);
            Assert.Equal(0x1234, data.WrcInfo.DeviceType);
            Assert.Equal("1.2.3", data.WrcInfo.AppVersion.ToString());
            Assert.Equal(0x0102, data.WrcInfo.DeviceId);
            Assert.True(data.WrcInfo.Flags.HasFlag(WrcInfoFlags.LowBattery));
            Assert.False(data.WrcInfo.Flags.HasFlag(WrcInfoFlags.InUse));

            Assert.False(BleMeshProvisioningData.TryParse(values.Where(v => v.Type != AdvertisingDataType.CompleteLocalName).ToList(), out _));
        }

        [Fact]
        public void Mesh_proxy_advertisement_reads_network_id_and_rejects_node_identity()
        {
            var serviceData = new byte[] { 0x28, 0x18, 0x00, 0xDE, 0xAD, 0xBE, 0xEF, 0x01, 0x02, 0x03, 0x04 };
            var values = new List<BleAdvertisementValue>
            {
                Ad(AdvertisingDataType.CompleteLocalService16BitIdList, 0x28, 0x18),
                Ad(AdvertisingDataType.ServiceData, serviceData),
                Ad(AdvertisingDataType.CompleteLocalName, Encoding.UTF8.GetBytes("Proxy")),
                Ad(AdvertisingDataType.ManufacturerSpecificData, WrcInfoBytes(WrcInfoFlags.SmartphoneProvisioningMode)),
            };

            Assert.True(BleMeshProxyData.TryParse(values, out var data));
            Assert.Equal("DEADBEEF01020304", data.NetworkId);
            Assert.Equal("Proxy", data.Name);
            Assert.True(data.WrcInfo.Flags.HasFlag(WrcInfoFlags.SmartphoneProvisioningMode));

            serviceData = (byte[])serviceData.Clone();
            serviceData[2] = 0x01;
            values[1] = Ad(AdvertisingDataType.ServiceData, serviceData);
            Assert.False(BleMeshProxyData.TryParse(values, out _));
        }

        [Fact]
        public void Wrc_config_advertisement_matches_the_config_service_in_air_order()
        {
            var serviceInAirOrder = Hex(WrcJalrotraConfigDeviceLink.JalrotraConfigServiceId.ToString("N")).Reverse().ToArray();
            var values = new List<BleAdvertisementValue>
            {
                Ad(AdvertisingDataType.CompleteLocalName, Encoding.UTF8.GetBytes("Config")),
                Ad(AdvertisingDataType.ManufacturerSpecificData, WrcInfoBytes(WrcInfoFlags.ConfigMode | WrcInfoFlags.Password)),
                Ad(AdvertisingDataType.PartialListOf128BitServiceClassUuids, serviceInAirOrder),
            };

            Assert.True(WrcJalrotraConfigData.TryParse(values, out var data));
            Assert.Equal("Config", data.Name);
            Assert.Equal(0xABCD, data.WrcInfo.SiteId);
            Assert.True(data.WrcInfo.Flags.HasFlag(WrcInfoFlags.Password));

            values[2] = Ad(AdvertisingDataType.PartialListOf128BitServiceClassUuids, serviceInAirOrder.Reverse().ToArray());
            Assert.False(WrcJalrotraConfigData.TryParse(values, out _));
        }

        private static byte[] ClsStaticBytes()
        {
            // BEB1, static type, CI code, 3-byte VLC id and 8-byte BLE UUID (both little endian), firmware 2.7
            return new byte[] { 0xBE, 0xB1, (byte)ClsAdvertisementType.Static }
                .Concat(Encoding.ASCII.GetBytes("CI1234"))
                .Concat(new byte[] { 0x03, 0x02, 0x01 })
                .Concat(new byte[] { 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11 })
                .Concat(new byte[] { 2, 7 })
                .ToArray();
        }

        [Fact]
        public void Cls_static_advertisement_reads_codes_and_firmware()
        {
            var values = new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, ClsStaticBytes()) };

            Assert.True(ClsStaticData.TryParse(values, out var data));
            Assert.Equal("CI1234", data.CICode);
            Assert.Equal("010203", data.VlcPrimaryId);
            Assert.Equal("1122334455667788", data.BleUuid);
            Assert.Equal(2, data.FirmwareMajor);
            Assert.Equal(7, data.FirmwareMinor);
            Assert.Equal(ScanResponseFormat.ClsStatic, data.FormatVersion);

            // A static advertisement is not dynamic data.
            Assert.False(ClsDynamicData.TryParse(values, out _));
        }

        [Fact]
        public void Cls_dynamic_advertisement_decrypts_with_the_static_uuid_and_checks_its_crc()
        {
            ClsStaticData.TryParse(new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, ClsStaticBytes()) }, out var staticData);

            // type, result, test number 5, 30 hours since the test (both little endian)
            var plain = new byte[] { (byte)ClsTestType.Duration, (byte)ClsTestResult.BatteryFailure, 0x05, 0x00, 30, 0, 0, 0 };
            var crc = Hex(ClsDynamicData.GetDataCRC(plain)).Reverse();
            var air = ClsDynamicData.DecryptData(plain.Concat(crc).ToArray(), new byte[] { 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11 });
            var bytes = new byte[] { 0xBE, 0xB1, (byte)ClsAdvertisementType.Dynamic }.Concat(air).ToArray();

            Assert.True(ClsDynamicData.TryParse(new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, bytes) }, out var data));
            Assert.Equal(ScanResponseFormat.ClsDynamic, data.FormatVersion);
            Assert.True(data.TryDecryptData(staticData));
            var test = Assert.Single(data.Tests);
            Assert.Equal(ClsTestType.Duration, test.TestType);
            Assert.Equal(ClsTestResult.BatteryFailure, test.TestResult);
            Assert.Equal(5, test.TestNumber);
            Assert.Equal(30, test.HoursSinceTest);

            bytes[bytes.Length - 1] ^= 0xFF;
            ClsDynamicData.TryParse(new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, bytes) }, out var corrupted);
            Assert.False(corrupted.TryDecryptData(staticData));
        }

        [Fact]
        public void Cls_dynamic_all_ones_hours_since_the_test_is_no_valid_test()
        {
            ClsStaticData.TryParse(new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, ClsStaticBytes()) }, out var staticData);

            var plain = new byte[] { (byte)ClsTestType.Duration, (byte)ClsTestResult.Passed, 0x05, 0x00, 0xFF, 0xFF, 0xFF, 0xFF };
            var air = ClsDynamicData.DecryptData(plain.Concat(Hex(ClsDynamicData.GetDataCRC(plain)).Reverse()).ToArray(), new byte[] { 0x88, 0x77, 0x66, 0x55, 0x44, 0x33, 0x22, 0x11 });
            ClsDynamicData.TryParse(new List<BleAdvertisementValue> { Ad(AdvertisingDataType.ManufacturerSpecificData, new byte[] { 0xBE, 0xB1, (byte)ClsAdvertisementType.Dynamic }.Concat(air).ToArray()) }, out var data);

            Assert.True(data.TryDecryptData(staticData));
            var test = Assert.Single(data.Tests);
            Assert.False(test.IsValid);
            Assert.True(test.TestEpoch < DateTimeOffset.Now.ToUnixTimeSeconds());
        }
    }
}
