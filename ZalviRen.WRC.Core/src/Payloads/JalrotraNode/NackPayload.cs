/*
 * Models a node negative acknowledgement: the Nack command byte plus exactly one data byte.
 * TryParse strips the command byte from a raw frame, and the constructor checks that exactly one
 * byte is left.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class NackPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.Nack;

        public NackPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.Nack, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out NackPayload payload)
        {
            payload = null;
            // Null, any length other than two, or a different first byte returns false with
            // payload null.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)NodeCommand)
            {
                payload = new NackPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// Reads the data byte as the node command that this Nack answers.
        /// </summary>
        public VendorModelCommandEnums.JalrotraNode ResponseCommand => (VendorModelCommandEnums.JalrotraNode)Data[0];
    }
}
