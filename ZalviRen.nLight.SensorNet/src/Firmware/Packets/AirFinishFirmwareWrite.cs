/*
 * Reads and builds the fixed 8-byte payload that closes a firmware write: a big-endian CRC32 in
 * bytes 0–3 and a big-endian file length in bytes 4–7. FromValues encodes the two values, and
 * WasSuccessful checks a received payload against the values the sender expected.
 */
using System;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Firmware.Packets
{
    public class AirFinishFirmwareWrite : ImmutableBinaryChunk
    {
        public AirFinishFirmwareWrite(byte[] payloadBytes)
            : base(payloadBytes, true)
        { }

        public AirFinishFirmwareWrite(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true)
        { }

        public AirFinishFirmwareWrite(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        { }

        protected AirFinishFirmwareWrite(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        { }

        [CLSCompliant(false)]
        public uint Crc32
        {
            get
            {
                // Decoded from bytes 0–3 in big-endian order, so the bytes 12 34 56 78 read as
                // 0x12345678.
                return ZalviRen.Utils.Bits.BitHelper.BigEndian.ToUInt32(GetBytes(0, 4), 0);
            }
        }

        public int FileLength
        {
            get
            {
                // Decoded from bytes 4–7, so a length of 1024 is stored as 00 00 04 00.
                return ZalviRen.Utils.Bits.BitHelper.BigEndian.ToInt32(GetBytes(4, 4), 0);
            }
        }

        [CLSCompliant(false)]
        public bool WasSuccessful(uint crc32, int length)
        {
            // Both fields must match; a correct CRC with a different length still counts as a
            // failure.
            return crc32 == Crc32 && length == FileLength;
        }

        [CLSCompliant(false)]
        public static AirFinishFirmwareWrite FromValues(uint crc32, int length)
        {
            // The layout is fixed at 8 bytes: the CRC goes at offset 0 and the length at offset 4.
            byte[] buffer = new byte[8];
            ZalviRen.Utils.Bits.BitHelper.BigEndian.CopyBytes(crc32, buffer, 0);
            ZalviRen.Utils.Bits.BitHelper.BigEndian.CopyBytes(length, buffer, 4);

            return new AirFinishFirmwareWrite(buffer);
        }
    }
}
