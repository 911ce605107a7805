/*
 * Models a node acknowledgement: the Ack command byte plus exactly one data byte. TryParse strips
 * the command byte from a raw frame, and the constructor checks that exactly one data byte is
 * left.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class AckPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.Ack;

        public AckPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.Ack, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out AckPayload payload)
        {
            payload = null;
            // Null, any length other than two, or a different first byte returns false with
            // payload null.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)NodeCommand)
            {
                payload = new AckPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// The data byte names the acknowledged node command.
        /// </summary>
        public VendorModelCommandEnums.JalrotraNode ResponseCommand => (VendorModelCommandEnums.JalrotraNode)Data[0];
    }
}
