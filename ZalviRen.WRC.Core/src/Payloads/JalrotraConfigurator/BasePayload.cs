/*
 * Keeps a configurator message in BaseImmutablePayload as one byte array, command byte first and
 * data after it; Command and Data split that array back apart.
 */
using System.Linq;

using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Payloads;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class BasePayload : BaseImmutablePayload
    {
        public BasePayload(VendorModelCommandEnums.JalrotraConfigurator command)
            : base(new byte[] { (byte)command }) { }

        /// <summary>
        /// BitHelper turns the hex text into bytes, which are then placed after the command byte.
        /// </summary>
        public BasePayload(VendorModelCommandEnums.JalrotraConfigurator command, string data)
            : this(command, BitHelper.HexToBytes(data)) { }

        public BasePayload(VendorModelCommandEnums.JalrotraConfigurator command, byte[] data)
            : base(new byte[] { (byte)command }.Concat(data).ToArray()) { }


        public VendorModelCommandEnums.JalrotraConfigurator Command => (VendorModelCommandEnums.JalrotraConfigurator)this.GetBytes()[0];
        /// <summary>
        /// Built anew from the stored bytes on each read, in stored order.
        /// </summary>
        public byte[] Data => this.GetBytes().Skip(1).ToArray();
    }
}
