/*
 * Reads a node's site label reply, a fixed ten-byte UTF-8 field. TryParse accepts an eleven-byte
 * frame led by SiteLabelData and strips that byte before the constructor checks the length.
 */
using System;
using System.Linq;
using System.Text;

using ZalviRen.Utils.Text;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class SiteLabelDataPayload : BasePayload
    {
        const int DataSize = 10;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.SiteLabelData;

        public SiteLabelDataPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.SiteLabelData, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out SiteLabelDataPayload payload)
        {
            payload = null;
            // Null input, another length or another first byte returns false.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)NodeCommand)
            {
                payload = new SiteLabelDataPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// Every NUL character is removed, not only trailing padding, so {0x41, 0x42, 0, ...}
        /// decodes to "AB".
        /// </summary>
        public string Label => Encoding.UTF8.GetString(this.Data).Replace("\0", "");
    }
}
