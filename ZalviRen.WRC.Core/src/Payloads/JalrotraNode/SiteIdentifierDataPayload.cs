/*
 * Reads a node's two-byte site identifier reply. TryParse accepts a three-byte frame led by
 * SiteIdentifierData and strips that byte, and the constructor copies the data and requires
 * exactly two bytes.
 */
using System;
using System.Linq;
using ZalviRen.WRC.Core.Ids;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class SiteIdentifierDataPayload : BasePayload
    {
        const int DataSize = 2;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.SiteIdentifierData;

        public SiteIdentifierDataPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.SiteIdentifierData, data.ToArray())
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out SiteIdentifierDataPayload payload)
        {
            payload = null;
            // Null or any other input returns false with payload null.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)NodeCommand)
            {
                payload = new SiteIdentifierDataPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// The two bytes are reversed before the SiteIdentifier is built, so data {0x01, 0x02}
        /// yields an identifier made from {0x02, 0x01}.
        /// </summary>
        public SiteIdentifier SiteIdentifier => new SiteIdentifier(this.Data.Reverse().ToArray());
    }
}
