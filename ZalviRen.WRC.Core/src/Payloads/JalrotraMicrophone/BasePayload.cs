/*
 * Holds a JalrotraMicrophone message as one byte array with the command byte first. The
 * constructors build it from a command alone, a command plus data, or a complete raw frame.
 */
using System;
using System.Linq;

using ZalviRen.WRC.Core.Payloads;
using ZalviRen.WRC.Core.Payloads.JalrotraMicrophone;

namespace ZalviRen.WRC.Core.Payloads.JalrotraMicrophone
{
    public class BasePayload : BaseImmutablePayload
    {
        public BasePayload(VendorModelCommandEnums.JalrotraMicrophone command)
            : base(new byte[] { (byte)command }) { }

        /// <summary>
        /// The raw-frame constructor takes the whole frame as given, command byte included.
        /// </summary>
        public BasePayload(byte[] data)
            : base(data)
        {

            if (data.Length < 1)
                throw new ArgumentException($"Data size must be at least 1 byte");

            // The first byte must be a defined JalrotraMicrophone command, or ArgumentException is
            // thrown.
            if (!Enum.IsDefined(typeof(VendorModelCommandEnums.JalrotraMicrophone), (int)this.GetBytes()[0]))
                throw new ArgumentException($"Unknown JalrotraMicrophone command: {this.GetBytes()[0]}");
        }

        public BasePayload(VendorModelCommandEnums.JalrotraMicrophone command, byte[] data)
            : base(new byte[] { (byte)command }.Concat(data).ToArray()) { }


        public VendorModelCommandEnums.JalrotraMicrophone Command => (VendorModelCommandEnums.JalrotraMicrophone)this.GetBytes()[0];
        /// <summary>
        /// Data returns the bytes after the command in reverse order; {cmd, 0x0A, 0x0B} gives
        /// {0x0B, 0x0A}.
        /// </summary>
        public byte[] Data => this.GetBytes().Skip(1).Reverse().ToArray();
    }
}
