/*
 * Holds a JalrotraLC message as one byte array with the command byte first. The constructors build
 * it from a command alone, a command plus data, or a complete raw frame.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads;
using ZalviRen.WRC.Core.Payloads.JalrotraLC;

namespace ZalviRen.WRC.Core.Payloads.JalrotraLC
{
    public class BasePayload : BaseImmutablePayload
    {
        public BasePayload(VendorModelCommandEnums.JalrotraLC command)
            : base(new byte[] { (byte)command }) { }

        public BasePayload(byte[] data)
            : base(data)
        {

            if (data.Length < 1)
                throw new ArgumentException($"Data size must be at least 1 byte");

            // A raw frame must start with a defined JalrotraLC command, or ArgumentException is
            // thrown.
            if (!Enum.IsDefined(typeof(VendorModelCommandEnums.JalrotraLC), (int)this.GetBytes()[0]))
                throw new ArgumentException($"Unknown JalrotraLC command: {this.GetBytes()[0]}");
        }

        public BasePayload(VendorModelCommandEnums.JalrotraLC command, byte[] data)
            : base(new byte[] { (byte)command }.Concat(data).ToArray()) { }


        public VendorModelCommandEnums.JalrotraLC Command => (VendorModelCommandEnums.JalrotraLC)this.GetBytes()[0];
        /// <summary>
        /// Data comes back in reverse order: stored bytes {cmd, 0x01, 0x02} give {0x02, 0x01}.
        /// </summary>
        public byte[] Data => this.GetBytes().Skip(1).Reverse().ToArray();
    }
}
