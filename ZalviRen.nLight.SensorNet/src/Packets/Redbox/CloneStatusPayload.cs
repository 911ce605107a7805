/*
 * Wraps a 5-byte clone status reply: the header bytes 0xC7 0x0C, then one byte each for an
 * in-progress flag, a success count and a fail count. Only the byte-array constructors check the
 * header and the length. The segment and chunk constructors accept the bytes unchecked.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using System.Linq;

    public class CloneStatusPayload : ImmutableBinaryChunk
    {
        public CloneStatusPayload(byte[] payloadBytes)
            : base(payloadBytes, true)
        {
            // The header bytes are checked before the length, so an array shorter than 2 bytes
            // fails with an index exception rather than the length message.
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("Payload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x0C)
            {
                throw new ArgumentException("Payload [1] must be 0x0C");
            }

            if (payloadBytes.Count() != 5)
            {
                throw new ArgumentException("Payload must be 5 in length");
            }
        }

        public CloneStatusPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true)
        {
        }

        public CloneStatusPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count, false)
        {
        }

        protected CloneStatusPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("Payload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x0C)
            {
                throw new ArgumentException("Payload [1] must be 0x0C");
            }

            if (payloadBytes.Count() != 5)
            {
                throw new ArgumentException("Payload must be 5 in length");
            }
        }

        public bool InProgress
        {
            // Any nonzero byte counts as in progress, not only 1.
            get { return this[2] != 0; }
        }

        public int SuccessCount
        {
            // Each count is one unsigned byte, so it ranges from 0 to 255.
            get { return (int)this[3]; }
        }

        public int FailCount
        {
            get { return (int)this[4]; }
        }
    }
}
