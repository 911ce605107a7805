/*
 * Recognises a BLE Mesh provisioning advertisement among a device's advertisement values and
 * builds a BleMeshProvisioningData holding the device UUID, OOB information, local name and
 * manufacturer bytes. ParseBleMeshProvisioningData finds the required entries, normalises the
 * service data to 18 bytes and throws ArgumentException when anything is missing. TryParse wraps
 * it and returns false instead of throwing. The constructor then splits the 18 service-data bytes
 * into a 16-byte UUID and a 2-byte OOB field, both rendered as hex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalviRen.Utils.Bits;
using ZalviRen.Foundation.BluetoothLE;

namespace ZalviRen.BluetoothLE.Zone.Comm
{
    public class BleMeshProvisioningData
    {
        /// <summary>
        /// Expected service-data length after normalisation: 16 UUID bytes plus 2 OOB bytes.
        /// </summary>
        private const int _serviceDateLength = 18;
        /// <summary>
        /// Matched with SequenceEqual, so a service-ID list entry qualifies only when it holds
        /// exactly this one 2-byte ID.
        /// </summary>
        private static readonly byte[] PbGattServiceId = new byte[] { 0x27, 0x18 };

        /// <summary>
        /// Gets the date/time of the last discovery/parsing
        /// </summary>
        public DateTime LastUpdated { get; private set; }

        public WrcInfo WrcInfo { get; private set; }


        public string DeviceUUID { get; private set; }

        public byte[] RawBytes { get; private set; }

        /// <summary>
        /// Gets the local name of the device
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the Out of Band information of the device
        /// </summary>
        public string OOBInformation { get; private set; }

        public BleMeshProvisioningData(string name, byte[] serviceData, byte[] wrcInfo)
        {
            this.LastUpdated = DateTime.UtcNow;
            this.WrcInfo = new WrcInfo(wrcInfo);
            // RawBytes holds the same array instance that was passed in, so later changes to that
            // array show through it.
            this.RawBytes = wrcInfo;
            // Take and Skip never throw on short input, but the parser guarantees exactly 18
            // bytes, giving 16 bytes for the UUID and 2 for the OOB field.
            this.DeviceUUID = BitHelper.BytesToHex(serviceData.Take(16).ToArray());
            this.OOBInformation = BitHelper.BytesToHex(serviceData.Skip(16).ToArray());
            this.Name = name;
        }

        /// <summary>
        /// Parses raw advertising data bytes and returns a new scan object
        /// </summary>
        /// <param name="data">The raw data</param>
        /// <returns>A new scan response object</returns>
        public static BleMeshProvisioningData ParseBleMeshProvisioningData(List<BleAdvertisementValue> data)
        {
            // Identify either 16-bit or 128-bit service ID
            var hasShortServiceId = data.Any(adv => adv != null && adv.Type == AdvertisingDataType.IncompleteLocalService16BitIdList &&
                            adv.Data.SequenceEqual(PbGattServiceId));

            // Either list type is accepted, but only the complete list triggers the 20-byte trim
            // below.
            var hasCompleteServiceId = data.Any(adv => adv != null && adv.Type == AdvertisingDataType.CompleteLocalService16BitIdList &&
                            adv.Data.SequenceEqual(PbGattServiceId));

            // Only the first ServiceData entry is considered, whatever service it belongs to.
            var serviceData = data.FirstOrDefault(adv => adv != null && adv.Type == AdvertisingDataType.ServiceData);

            var localName = data.FirstOrDefault(adv => adv != null && adv.Type == AdvertisingDataType.CompleteLocalName);

            // Bug fix as given by Bluegiga
            if (hasCompleteServiceId && serviceData != null && serviceData.Data.Length == 20)
            {
                // Drops the two leading bytes so a 20-byte payload becomes the 18 bytes checked
                // next. This assigns to the caller's BleAdvertisementValue, so the list passed in
                // is changed too.
                serviceData.Data = serviceData.Data.Skip(2).ToArray();
            }

            // Any missing piece, or service data of any length other than 18, rejects the
            // advertisement.
            if ((!hasShortServiceId && !hasCompleteServiceId) || localName == null || serviceData == null || serviceData.Data.Length != _serviceDateLength)
            {
                throw new ArgumentException("Scan response must have a provisioning service ID, data and local name");
            }

            var manufactureBytes = data.FirstOrDefault(t => t != null && t.Type == AdvertisingDataType.ManufacturerSpecificData);

            if (manufactureBytes == null)
            {
                // Manufacturer data is required because it feeds WrcInfo and RawBytes.
                throw new ArgumentException("Manufacturer specific data isn't available");
            }

            // Trailing NUL bytes are trimmed from the decoded name.
            var decodeName = Encoding.UTF8.GetString(localName.Data, 0, localName.Data.Length).TrimEnd('\0');
            return new BleMeshProvisioningData(decodeName, serviceData.Data, manufactureBytes.Data);
        }

        #region --TryParse--
        public static bool TryParse(List<BleAdvertisementValue> scanResponse, out BleMeshProvisioningData result)
        {
            bool returnValue = false;
            try
            {
                // Every exception from parsing, including one raised by a null list, becomes a
                // false result with a null output.
                result = BleMeshProvisioningData.ParseBleMeshProvisioningData(scanResponse);
                returnValue = true;
            }
            catch (Exception)
            {
                result = null;
            }
            return returnValue;
        }
        #endregion
    }
}
