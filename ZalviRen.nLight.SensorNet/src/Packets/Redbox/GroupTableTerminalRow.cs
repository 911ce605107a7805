using ZalviRen.Utils.Iteration;
using System;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// This class represents the terminal row of a group table that contains a crc so the receiver can validate the group table
    /// and to show it is he last device row
    /// </summary>
    public class GroupTableTerminalRow: SimpleBinaryChunk
    {
        public GroupTableTerminalRow(byte[] payloadBytes) : base(payloadBytes)
        {
        }

        public GroupTableTerminalRow(ArraySegment<byte> payloadSegment) : base(payloadSegment)
        {
        }

        public GroupTableTerminalRow(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        /// <summary>
        /// This property gets the crc
        /// </summary>
        public byte[] Crc { get { return GetBytes(0, 2); } }

        /// <summary>
        /// This property lets the receiver know this is the last row in the group table
        /// </summary>
        public bool IsTerminalRow { get { return ((this[3] & 1) > 0); } }

        /// <summary>
        /// This utility method creates the terminal portion of the group table and includes the crc for the table and a bit
        /// to let the receiver know that it is the last row in the group table
        /// </summary>
        /// <param name="crcBytes">The crc byte array for the group table</param>
        public static GroupTableTerminalRow FromValues(byte[] crcBytes)
        {
            if(crcBytes.Length != 2)
            {
                throw new ArgumentException("CRC must be 2 bytes");
            }

            // This writes byte 3 as 0x01, the bit that IsTerminalRow tests.
            var terminalByte = new byte[] { 0, 0x01 }; // the second byte says it is a terminal row
            var finalBytes = Itertools.ArrayJoin(crcBytes, terminalByte);

            return new GroupTableTerminalRow(finalBytes);
        }
    }
}
