/*
 * Builds device config data from a BLE scan response. The response must carry a complete local
 * name, manufacturer data and a partial 128-bit service UUID list, and the UUID list must match
 * the config service id. The manufacturer data then becomes a WrcInfo. TryParse wraps the parse so
 * that any exception gives false and a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalviRen.Foundation.BluetoothLE;
using ZalviRen.nLight;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class WrcJalrotraConfigData
    {
        public DateTime LastUpdated { get; private set; }
        public WrcInfo WrcInfo { get; private set; }
        public string Name { get; private set; }

        public WrcJalrotraConfigData(string name, byte[] bytes)
        {
            LastUpdated = DateTime.UtcNow;
            WrcInfo = new WrcInfo(bytes);
            Name = name;
        }

        private static WrcJalrotraConfigData ParseWrcJalrotraConfig(List<BleAdvertisementValue> data)
        {
            // Null entries are skipped, and the first entry of each type is used.
            var deviceName = data.FirstOrDefault(adv =>
                adv != null && adv.Type == AdvertisingDataType.CompleteLocalName);
            var manufacturerData =
                data.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.ManufacturerSpecificData);
            if (manufacturerData == null || deviceName == null)
            {
                throw new ArgumentException("Manufacturer specific data or name isn't available");
            }

            var serviceId = data.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.PartialListOf128BitServiceClassUuids);
            if (serviceId == null)
            {
                throw new ArgumentException("Partial 128 bit UUIDs aren't available");
            }

            // Guid.ToByteArray stores its first three fields little-endian. Reversing those groups
            // gives the UUID in text order, and reversing the whole array then gives it fully
            // reversed, which is the byte order of the advertised UUID.
            var configIdData = WrcJalrotraConfigDeviceLink.JalrotraConfigServiceId.ToByteArray();
            Array.Reverse(configIdData, 0, 4); //Data1
            Array.Reverse(configIdData, 4, 2); //Data2 
            Array.Reverse(configIdData, 6, 2); //Data3
            Array.Reverse(configIdData); //Data4

            var adId = serviceId.Data;
            
            // SequenceEqual also compares lengths, so the UUID list matches only when it holds
            // exactly this one 16-byte UUID.
            if (!configIdData.SequenceEqual(adId))
            {
                throw new ArgumentException("Service Id doesn't match");
            }
            
            // The name is decoded as UTF-8 with trailing NUL characters trimmed. The manufacturer
            // data goes to WrcInfo whole, so it must be 17 bytes long and begin with vendor id
            // 0x0346.
            return new WrcJalrotraConfigData(Encoding.UTF8.GetString(deviceName.Data, 0, deviceName.Data.Length).TrimEnd('\0'), manufacturerData.Data);
        }

        /// <summary>
        /// Every exception is caught, including the ArgumentNullException that FirstOrDefault
        /// throws for a null list and the errors from WrcInfo validation.
        /// </summary>
        public static bool TryParse(List<BleAdvertisementValue> scanResponse, out WrcJalrotraConfigData result)
        {
            var parseSuccess = false;
            try
            {
                result = ParseWrcJalrotraConfig(scanResponse);
                parseSuccess = true;
            }
            catch (Exception)
            {
                result = null;
            }

            return parseSuccess;
        }
    }
}
