/*
 * Reads a node's four-byte pincode reply. TryParse accepts a five-byte frame led by PincodeData
 * and passes the remaining four bytes to the constructor, which checks their count.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads.JalrotraNode;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class ConfigPincodeDataPayload : BasePayload
    {
        const int DataSize = 4;
        const VendorModelCommandEnums.JalrotraNode NodeCommand = VendorModelCommandEnums.JalrotraNode.PincodeData;

        public ConfigPincodeDataPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraNode.PincodeData, data)
        {
            if (data.Length != DataSize)
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
        }

        public static bool TryParse(byte[] data, out ConfigPincodeDataPayload payload)
        {
            payload = null;
            // Null input, another length or another first byte yields false.
            if (data != null && data.Length == DataSize + 1 && data[0] == (byte)NodeCommand)
            {
                payload = new ConfigPincodeDataPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// BitConverter uses the machine's byte order; on little-endian hardware {0x40, 0xE2, 0x01,
        /// 0x00} gives 123456.
        /// </summary>
        public int Passcode => BitConverter.ToInt32(this.Data, 0);
    }
}
