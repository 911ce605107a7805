/*
 * Wraps a group table read reply: the header bytes 0xC7 0x23, a 2-byte chunk offset, a 1-byte
 * chunk length and the chunk data from byte 5. This is the request layout shifted by the 2-byte
 * header. The byte-array constructors check only the header, not the length.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using ZalviRen.Utils.Bits;

    public class ReadGroupTableResponsePayload : SimpleBinaryChunk
    {
        public ReadGroupTableResponsePayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
            // An array shorter than 2 bytes fails here with an index exception. Length is never
            // checked, so a reply without data still constructs.
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("ReadGroupTableResponsePayload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x23)
            {
                throw new ArgumentException("ReadGroupTableResponsePayload [1] must be 0x23");
            }
        }

        public ReadGroupTableResponsePayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public ReadGroupTableResponsePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected ReadGroupTableResponsePayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("ReadGroupTableResponsePayload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x23)
            {
                throw new ArgumentException("ReadGroupTableResponsePayload [1] must be 0x23");
            }
        }

        public int ChunkOffset
        {
            // The offset sits at bytes 2-3, matching the 2-byte offset in
            // GroupTableRequestPayload.
            get { return (int)BitHelper.BytesToUInt32(this.GetBytes(2, 2)); }
        }

        public int ChunkLength
        {
            // A single length byte gives 0-255, though request chunks carry at most 30 bytes.
            get { return (int)BitHelper.BytesToUInt32(this.GetBytes(4, 1)); }
        }

        public byte[] ChunkData
        {
            get { return this.GetBytes(5, -1); }
        }
    }
}
