/*
 * Builds the node delete message, whose data is the 16 bytes taken from the UUID text.
 */
using System;
using System.Linq;

using ZalviRen.Utils.Bits;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class NodeDeletePayload : BasePayload
    {
        // Const fields
        private const int DataSize = 16;
        private const VendorModelCommandEnums.JalrotraConfigurator ConfiguratorCommand =
            VendorModelCommandEnums.JalrotraConfigurator.NodeDelete;


        public NodeDeletePayload(string uuid)
            : base(VendorModelCommandEnums.JalrotraConfigurator.NodeDelete, ValidateArgument(uuid))
        {
        }

        // Properties
        public string UUID => BitHelper.BytesToHex(Data.Take(DataSize).ToArray());

        // Methods
        private static byte[] ValidateArgument(string uuid)
        {
            // Text that does not parse as a Guid, or null, throws before any bytes are produced.
            if (uuid == null || !Guid.TryParse(uuid, out var _))
            {
                throw new ArgumentException("Invalid UUID: " + uuid);
            }

            // The bytes come from HexToBytes on the same text, and UUID later reads the first 16
            // of them back as hex.
            return BitHelper.HexToBytes(uuid);
        }
    }
}
