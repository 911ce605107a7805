/*
 * Parses a one-byte Nack reply and exposes that byte as a configurator command value.
 */
using System;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class NackPayload : BasePayload
    {
        // Const fields
        private const int DataSize = 1;
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.Nack;


        /// <summary>
        /// The constructor expects the data without the command byte, exactly one byte long.
        /// </summary>
        public NackPayload(byte[] data)
            : base(VendorModelCommandEnums.JalrotraConfigurator.Nack, data)
        {
            if (data.Length != DataSize)
            {
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
            }
        }

        public static bool TryParse(byte[] data, out NackPayload payload)
        {
            payload = null;

            // Accepts only two bytes beginning with the Nack command and strips that byte. Null or
            // any other shape returns false.
            if (data != null
                && data.Length == (DataSize + 1)
                && data[0] == (byte)ConfiguratorCommand)
            {
                payload = new NackPayload(data.Skip(1).ToArray());
            }

            return payload != null;
        }

        // Properties
        public VendorModelCommandEnums.JalrotraConfigurator ResponseCommand => (VendorModelCommandEnums.JalrotraConfigurator)Data[0];
    }
}
