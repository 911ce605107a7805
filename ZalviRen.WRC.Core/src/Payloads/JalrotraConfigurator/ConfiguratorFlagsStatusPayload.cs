/*
 * Parses the configurator flags status message, whose data is either one flag byte or that byte
 * followed by a four-byte configurator CRC.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class ConfiguratorFlagsStatusPayload : BasePayload
    {
        // Const fields
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.ConfiguratorFlagsStatus;

        // Static fields
        private static readonly List<int> DataSizes = new List<int> { 1, 5 };

        public ConfiguratorFlagsStatusPayload(byte[] data)
            : base(VendorModelCommandEnums.JalrotraConfigurator.ConfiguratorFlagsStatus, data)
        {
            if (!DataSizes.Contains(data.Length))
            {
                throw new ArgumentOutOfRangeException($"Data size must be {string.Join("/", DataSizes)} bytes");
            }
        }

        // Static methods
        public static bool TryParse(byte[] data, out ConfiguratorFlagsStatusPayload payload)
        {
            payload = null;

            // Raw input carries a leading command byte, so only 2 or 6 bytes starting with
            // ConfiguratorFlagsStatus are accepted. That byte is stripped before construction, and
            // any other input returns false with a null payload.
            if (data != null
                && DataSizes.Exists(size => data.Length == (size + 1))
                && data[0] == (byte)ConfiguratorCommand)
            {
                payload = new ConfiguratorFlagsStatusPayload(data.Skip(1).ToArray());
            }

            return payload != null;
        }

        // Properties
        public ConfiguratorFlag Flags => (ConfiguratorFlag)Data[0];
        /// <summary>
        /// The CRC exists only in the five-byte form, where bytes 1 to 4 become hex in wire order.
        /// The one-byte form yields an empty string.
        /// </summary>
        public string ConfiguratorCRC => Data.Length == DataSizes.Max() ? BitHelper.BytesToHex(Data.Skip(1).Take(4).ToArray()) : string.Empty;
    }
}
