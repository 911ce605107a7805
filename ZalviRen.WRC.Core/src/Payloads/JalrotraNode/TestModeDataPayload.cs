/*
 * Reads a node's one-byte test mode reply. TryParse accepts a two-byte frame led by TestModeData
 * and strips that byte, and the constructor requires exactly one data byte.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class TestModeDataPayload : BasePayload
    {
        const int DataSize = 1;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.TestModeData;

        public TestModeDataPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.TestModeData, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out TestModeDataPayload payload)
        {
            payload = null;
            // Null input, another length or another first byte leaves payload null and returns
            // false.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)NodeCommand)
            {
                payload = new TestModeDataPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// The byte is cast to TestModeState with no check that it is a defined value.
        /// </summary>
        public TestModeState State => (TestModeState)Data[0];
    }
}
