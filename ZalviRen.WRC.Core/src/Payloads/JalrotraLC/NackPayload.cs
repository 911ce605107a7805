/*
 * Models a JalrotraLC negative acknowledgement: the Nack command byte plus exactly one data byte.
 * TryParse strips the command byte from a raw frame before construction.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraLC;

namespace ZalviRen.WRC.Core.Payloads.JalrotraLC
{
    public class NackPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraLC Command = VendorModelCommandEnums.JalrotraLC.Nack;

        public NackPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraLC.Nack, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out NackPayload payload)
        {
            payload = null;
            // Only a two-byte frame that starts with Nack passes; otherwise payload stays null and
            // false is returned.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)Command)
            {
                payload = new NackPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// Reads the data byte as the command this Nack answers; reversal in Data has no effect on
        /// one byte.
        /// </summary>
        public VendorModelCommandEnums.JalrotraLC ResponseCommand => (VendorModelCommandEnums.JalrotraLC)Data[0];
    }
}
