/*
 * Wraps a 3-byte RF channel discovery reply: the header bytes 0xC7 0x00, then one byte read as the
 * clear channel. The byte-array constructors check both header bytes and the exact length. The
 * segment and chunk constructors check nothing.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using System.Linq;

    public class RfChannelDiscoveryPayload : SimpleBinaryChunk
    {
        public RfChannelDiscoveryPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
            // The header bytes are tested before the length, so arrays shorter than 2 bytes fail
            // with an index exception.
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("Payload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x00)
            {
                throw new ArgumentException("Payload [1] must be 0x00");
            }

            if (payloadBytes.Count() != 3)
            {
                throw new ArgumentException("Payload must be 3 in length");
            }
        }

        public RfChannelDiscoveryPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public RfChannelDiscoveryPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected RfChannelDiscoveryPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("Payload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x00)
            {
                throw new ArgumentException("Payload [1] must be 0x00");
            }

            if (payloadBytes.Count() != 3)
            {
                throw new ArgumentException("Payload must be 3 in length");
            }
        }

        public RfChannel ClearChannel
        {
            // The byte is cast to RfChannel without a range check, so any value 0-255 passes
            // through.
            get { return (RfChannel)this[2]; }
        }
    }
}
