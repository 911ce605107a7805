/*
 * Models the configurator acknowledgement: an Ack command byte plus exactly one data byte.
 * TryParse strips the command byte from a raw frame, and BasePayload puts it back in front.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class AckPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand = VendorModelCommandEnums.JalrotraConfigurator.Ack;

        public AckPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraConfigurator.Ack, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out AckPayload payload)
        {
            payload = null;
            // Only a two-byte frame that starts with Ack is accepted; anything else, null
            // included, returns false with payload left null.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)ConfiguratorCommand)
            {
                payload = new AckPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// The single data byte names the command being acknowledged.
        /// </summary>
        public VendorModelCommandEnums.JalrotraConfigurator ResponseCommand => (VendorModelCommandEnums.JalrotraConfigurator)Data[0];
    }
}
