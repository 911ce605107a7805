/*
 * Recognises a BLE Mesh proxy advertisement and builds a BleMeshProxyData with the advertised
 * network ID, the local name and the manufacturer bytes. ParseWrcProxy is reachable only through
 * TryParse. It requires the proxy service ID, a 9-byte service-data block whose first byte is
 * zero, a complete local name and manufacturer data, and throws ArgumentException otherwise.
 * TryParse turns those ArgumentExceptions into a false result with a null output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalviRen.Utils.Bits;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class BleMeshProxyData
    {
        /// <summary>
        /// Service-data length after normalisation: one type byte followed by eight network-ID
        /// bytes.
        /// </summary>
        private const int _serviceDateLength = 9;
        /// <summary>
        /// Required value of the first service-data byte; any other value is rejected.
        /// </summary>
        private const int _serviceDataIdType = 0;
        /// <summary>
        /// Compared with SequenceEqual, so the service-ID list entry must hold exactly this single
        /// ID.
        /// </summary>
        private static readonly byte[] ProxyServiceId = new byte[] { 0x28, 0x18 };

        /// <summary>
        /// Gets the date/time of the last discovery/parsing
        /// </summary>
        public DateTime LastUpdated { get; private set; }

        public WrcInfo WrcInfo { get; private set; }

        public byte[] RawBytes { get; private set; }

        /// <summary>
        /// Gets the network identifier advertised by the device
        /// </summary>
        public string NetworkId { get; private set; }

        /// <summary>
        /// Gets the local name of the device
        /// </summary>
        public string Name { get; private set; }

        public BleMeshProxyData(string networkId, string name, byte[] wrcInfo)
        {
            this.LastUpdated = DateTime.UtcNow;
            this.WrcInfo = new WrcInfo(wrcInfo);
            // Same array instance as the one handed to WrcInfo.
            this.RawBytes = wrcInfo;
            this.NetworkId = networkId;
            this.Name = name;
        }

        /// <summary>
        /// Parses a BLE Mesh Proxy advertisement
        /// </summary>
        /// <param name="data">The collection of advertisement values</param>
        /// <returns>A new scan response</returns>
        private static BleMeshProxyData ParseWrcProxy(List<BleAdvertisementValue> data)
        {
            // Identify either 16-bit or 128-bit service ID
            var hasShortServiceId = data.Any(adv => adv != null && adv.Type == AdvertisingDataType.IncompleteLocalService16BitIdList &&
                            adv.Data.SequenceEqual(ProxyServiceId));

            var hasCompleteServiceId = data.Any(adv => adv != null && adv.Type == AdvertisingDataType.CompleteLocalService16BitIdList &&
                            adv.Data.SequenceEqual(ProxyServiceId));


            // Takes the first ServiceData entry only, regardless of which service it describes.
            var serviceData = data.FirstOrDefault(adv => adv != null && adv.Type == AdvertisingDataType.ServiceData);

            var localName = data.FirstOrDefault(adv => adv != null && adv.Type == AdvertisingDataType.CompleteLocalName);

            // Bug fix as given by Bluegiga - v2.X firmware only
            if (hasCompleteServiceId && serviceData != null && serviceData.Data.Length == 11)
            {
                // An 11-byte payload under a complete service-ID list loses its first two bytes
                // and becomes 9. The caller's advertisement value is modified in place.
                serviceData.Data = serviceData.Data.Skip(2).ToArray();
            }

            // The checks are ordered so Data[0] is read only after the length is known to be 9.
            if ((!hasShortServiceId && !hasCompleteServiceId) || localName == null ||
                    serviceData == null || serviceData.Data.Length != _serviceDateLength || serviceData.Data[0] != _serviceDataIdType)
            {
                throw new ArgumentException("Scan response must have a Proxy service ID, data and local name");
            }

            var manufactureBytes = data.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.ManufacturerSpecificData);

            if (manufactureBytes == null)
            {
                throw new ArgumentException("Manufacturer specific data isn't available");
            }

            // Skips the type byte; the remaining 8 bytes become the hex network ID.
            var networkId = BitHelper.BytesToHex(serviceData.Data.Skip(1).ToArray());
            var deviceName = Encoding.UTF8.GetString(localName.Data, 0, localName.Data.Length).TrimEnd('\0');

            return new BleMeshProxyData(networkId, deviceName, manufactureBytes.Data);
        }


        #region --TryParse--
        public static bool TryParse(List<BleAdvertisementValue> scanResponse, out BleMeshProxyData result)
        {
            bool returnValue = false;
            try
            {
                // Only ArgumentException and its subclasses are caught, such as the
                // ArgumentNullException from a null list; any other exception reaches the caller.
                result = BleMeshProxyData.ParseWrcProxy(scanResponse);
                returnValue = true;
            }
            catch (ArgumentException)
            {
                result = null;
            }
            return returnValue;
        }
        #endregion
    }
}
