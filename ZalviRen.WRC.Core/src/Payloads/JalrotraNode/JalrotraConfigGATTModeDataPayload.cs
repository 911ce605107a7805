/*
 * Reads a node's one-byte configuration GATT mode reply. TryParse accepts a two-byte frame led by
 * JalrotraConfigGATTModeData and strips that byte, and the constructor requires exactly one data
 * byte.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class JalrotraConfigGATTModeDataPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.JalrotraConfigGATTModeData;

        public JalrotraConfigGATTModeDataPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.JalrotraConfigGATTModeData, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out JalrotraConfigGATTModeDataPayload payload)
        {
            payload = null;
            // Null input, another length or another first byte leaves payload null and returns
            // false.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)NodeCommand)
            {
                payload = new JalrotraConfigGATTModeDataPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }
        /// <summary>
        /// The byte is cast straight to JalrotraConfigGATTState, with no check that it is a defined
        /// value.
        /// </summary>
        public JalrotraConfigGATTState State => (JalrotraConfigGATTState)Data[0];
    }
}
