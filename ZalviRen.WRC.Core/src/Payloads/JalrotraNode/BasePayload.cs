/*
 * Holds a node message as one byte array with the command byte first. It is built from a command
 * alone, a command plus hex text, or a command plus bytes, and Data returns the bytes after the
 * command in stored order.
 */
using System.Linq;

using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Payloads;
using ZalviRen.WRC.Core.Payloads.JalrotraNode.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraNode
{
    public class BasePayload : BaseImmutablePayload
    {
        public BasePayload(VendorModelCommandEnums.JalrotraNode command)
            : base(new byte[] { (byte)command }) { }

        public BasePayload(VendorModelCommandEnums.JalrotraNode command, string data)
            : this(command, BitHelper.HexToBytes(data)) { }


        public BasePayload(VendorModelCommandEnums.JalrotraNode command, byte[] data)
            : base(new byte[] { (byte)command }.Concat(data).ToArray()) { }


        public VendorModelCommandEnums.JalrotraNode Command => (VendorModelCommandEnums.JalrotraNode)this.GetBytes()[0];
        public byte[] Data => this.GetBytes().Skip(1).ToArray();

        /// <summary>
        /// Only the data bytes appear in the hex output; the command byte is left out.
        /// </summary>
        public override string ToString()
        {
            return BitHelper.BytesToHex(Data);
        }
    }
}
