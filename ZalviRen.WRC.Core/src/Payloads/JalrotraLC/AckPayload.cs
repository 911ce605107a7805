/*
 * Models a JalrotraLC acknowledgement: one data byte after the Ack command byte. TryParse strips
 * the command byte from a raw frame before construction.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraLC;

namespace ZalviRen.WRC.Core.Payloads.JalrotraLC
{
    public class AckPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraLC Command = VendorModelCommandEnums.JalrotraLC.Ack;

        public AckPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraLC.Ack, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out AckPayload payload)
        {
            payload = null;
            // Only a two-byte frame that starts with Ack is accepted; otherwise payload stays null
            // and false is returned.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)Command)
            {
                payload = new AckPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// Reads the one data byte as the acknowledged command; the reversal that the base class
        /// applies to Data cannot change a single byte.
        /// </summary>
        public VendorModelCommandEnums.JalrotraLC ResponseCommand => (VendorModelCommandEnums.JalrotraLC)Data[0];
    }
}
