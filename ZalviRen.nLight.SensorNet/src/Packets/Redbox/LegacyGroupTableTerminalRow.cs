/*
 * Reads and builds the last row of the legacy group table. The row holds a row index, a 2-byte CRC
 * at bytes 1-2, a 3-byte timestamp at bytes 3-5, thirteen zero bytes and a 0x00 0x01 footer.
 * FromValues stamps the current time, so two calls with the same inputs can give different bytes.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using ZalviRen.nLight.SensorNet.Redbox;
    using ZalviRen.Utils.Iteration;

    public class LegacyGroupTableTerminalRow : SimpleBinaryChunk
    {
        public LegacyGroupTableTerminalRow(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public LegacyGroupTableTerminalRow(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public LegacyGroupTableTerminalRow(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected LegacyGroupTableTerminalRow(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public byte[] Crc
        {
            get { return this.GetBytes(1, 2); }
        }

        public GroupTableTimestamp Timestamp
        {
            get { return GroupTableTimestamp.FromBytes(this.GetBytes(3, 3)); }
        }

        public static LegacyGroupTableTerminalRow FromValues(int rowIndex, byte[] crcBytes)
        {
            // The CRC must be exactly 2 bytes so that the timestamp stays at bytes 3-5, where the
            // Timestamp getter reads it.
            if (crcBytes.Length != 2)
            {
                throw new ArgumentException("CRC must be 2 bytes");
            }

            var rowIndexBytes = new byte[] { (byte)rowIndex };
            // The time is taken when the row is built, not when it is sent.
            var timestampBytes = GroupTableTimestamp.Now().ToBytes();

            var reservedBytes = new byte[13]; // 13 bytes of zeros
            // Byte 0x01 in the last position sits where device rows keep their flags byte.
            var footerBytes = new byte[] { 0x00, 0x01 };

            var groupTableTerminalBytes = Itertools.ArrayJoin(new[] { rowIndexBytes, crcBytes, timestampBytes, reservedBytes, footerBytes });

            var terminalPayload = new LegacyGroupTableTerminalRow(groupTableTerminalBytes);

            return terminalPayload;
        }
    }
}
