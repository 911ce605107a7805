/*
 * Builds a frame that sets a node's site label as a fixed ten-byte UTF-8 field after the
 * SiteLabelSet command byte.
 */
using System;
using System.Text;

using ZalviRen.Utils.Text;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class SiteLabelSetPayload : BasePayload
    {
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.SiteLabelSet;

        private static byte[] ValidateLabel(String label)
        {
            // The count that TextHelper returns for a limit of 10 decides how many leading
            // characters are kept. Those characters are encoded into a zero-filled ten-byte
            // buffer, so "AB" leaves eight zero bytes, which Label strips.
            int charCount = TextHelper.GetUtf8CharCount(label, 10);
            string truncatedLabel = label.Substring(0, charCount);
            byte[] bytes = new byte[10];
            Encoding.UTF8.GetBytes(truncatedLabel, 0, charCount, bytes, 0);
            return bytes;
        }

        public SiteLabelSetPayload(string label)
            : base(VendorModelCommandEnums.JalrotraNode.SiteLabelSet, ValidateLabel(label))
        { }

        public string Label => Encoding.UTF8.GetString(this.Data).Replace("\0", "");
    }
}
