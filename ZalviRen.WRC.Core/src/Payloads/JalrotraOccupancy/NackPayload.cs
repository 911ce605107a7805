/*
 * Parses a negative acknowledgement in the occupancy command set. The message is one command byte
 * followed by one body byte that ResponseCommand reads as a command value.
 */
using ZalviRen.WRC.Core.Models.Mesh;
using System;
using System.Linq;

namespace ZalviRen.WRC.Core.Payloads.JalrotraOccupancy
{
    public class NackPayload : BasePayload
    {
        private const int DataSize = 1;
        private const VendorModelCommandEnums.JalrotraOccupancy Command = VendorModelCommandEnums.JalrotraOccupancy.Nack;

        /// <summary>
        /// Uses the base constructor that prepends the command byte, so data is only the one-byte
        /// body and two bytes are stored.
        /// </summary>
        public NackPayload(byte[] data) : base(VendorModelCommandEnums.JalrotraOccupancy.Nack, data)
        {
            if (data.Length != DataSize)
            {
                throw new ArgumentOutOfRangeException($"Data size must be {DataSize} bytes");
            }
        }

        public static bool TryParse(byte[] data, out NackPayload payload)
        {
            payload = null;
            // A raw message must be exactly the Nack byte plus one body byte. Only the body is
            // passed to the constructor, so its size check then passes.
            if (data != null && data.Length == 2 && data[0] == (byte)Command)
            {
                payload = new NackPayload(data.Skip(1).ToArray());
            }
            return payload != null;
        }

        /// <summary>
        /// Data excludes the command byte, so Data[0] is the single body byte. The reversal in Data
        /// has no effect on one byte.
        /// </summary>
        public VendorModelCommandEnums.JalrotraOccupancy ResponseCommand => (VendorModelCommandEnums.JalrotraOccupancy)Data[0];
    }
}
