/*
 * Holds an occupancy command message as a byte array whose first byte is the command and whose
 * remaining bytes form the body. Command and Data slice that array, and the derived Ack and Nack
 * types add their own size checks.
 */
using ZalviRen.WRC.Core.Models.Mesh;
using System;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.JalrotraOccupancy
{
    public class BasePayload : BaseImmutablePayload
    {
        public BasePayload(VendorModelCommandEnums.JalrotraOccupancy command) 
            : base(new byte[] { (byte)command })
        {
        }

        /// <summary>
        /// Only this constructor validates its input: the array must be non-empty, and its first
        /// byte must be a defined command value. The other two constructors write the command byte
        /// from the enum themselves.
        /// </summary>
        public BasePayload(byte[] data) : base(data)
        {
            if (data.Length < 1)
            {
                throw new ArgumentException("Data size must be at least 1 byte");
            }

            if (!Enum.IsDefined(typeof(VendorModelCommandEnums.JalrotraOccupancy), (int)GetBytes()[0]))
            {
                throw new ArgumentException($"Unknown JalrotraOccupancy command: {GetBytes()[0]}");
            }
        }

        public BasePayload(VendorModelCommandEnums.JalrotraOccupancy command, byte[] data) 
            : base(new byte[] { (byte)command }.Concat(data).ToArray())
        {
        }

        public VendorModelCommandEnums.JalrotraOccupancy Command => (VendorModelCommandEnums.JalrotraOccupancy)GetBytes()[0];
        /// <summary>
        /// Returns the body after the command byte in reverse order. For example, stored bytes C,
        /// 1, 2 give Data 2, 1.
        /// </summary>
        public byte[] Data => GetBytes().Skip(1).Reverse().ToArray();
    }
}
