/*
 * Wraps a 5-byte group table write reply: the header bytes 0xC7 0x22, a 2-byte chunk offset at
 * bytes 2-3 and a status byte at byte 4. The byte-array constructors check the header and the
 * length. The segment and chunk constructors do not. Status maps the raw status byte onto
 * StatusCode.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using ZalviRen.Utils.Bits;

    public class WriteGroupTableResponsePayload : SimpleBinaryChunk
    {
        /// <summary>
        /// The enum values mirror the raw status byte: 0 means Ok, 1 means Failed and 2 means
        /// OutOfRange.
        /// </summary>
        public enum StatusCode
        {
            Ok = 0,
            Failed = 1,
            OutOfRange  = 2,
        };

        public WriteGroupTableResponsePayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
            // The header is checked before the length, so arrays shorter than 2 bytes fail with an
            // index exception.
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("WriteGroupTableResponsePayload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x22)
            {
                throw new ArgumentException("WriteGroupTableResponsePayload [1] must be 0x22");
            }

            if (payloadBytes.Length != 5)
            {
                throw new ArgumentException("WriteGroupTableResponsePayload must be 5 in length");
            }
        }

        public WriteGroupTableResponsePayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public WriteGroupTableResponsePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected WriteGroupTableResponsePayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
            if (payloadBytes[0] != 0xC7)
            {
                throw new ArgumentException("WriteGroupTableResponsePayload [0] must be 0xC7");
            }

            if (payloadBytes[1] != 0x22)
            {
                throw new ArgumentException("WriteGroupTableResponsePayload [1] must be 0x22");
            }

            if (payloadBytes.Length != 5)
            {
                throw new ArgumentException("WriteGroupTableResponsePayload must be 5 in length");
            }
        }

        public int ChunkOffset
        {
            // Bytes 2-3 hold the offset of the chunk this reply answers, matching the offset sent
            // in GroupTableRequestPayload.
            get { return (int)BitHelper.BytesToUInt32(this.GetBytes(2, 2)); }
        }

        public StatusCode Status 
        {
            get 
            { 
                switch ((int)BitHelper.BytesToUInt32(this.GetBytes(4, 1))) 
                {
                    case 0: return StatusCode.Ok;
                    case 1: return StatusCode.Failed;
                    case 2: return StatusCode.OutOfRange;
                    // Any unknown status byte, 3 to 255, is reported as Failed rather than
                    // throwing.
                    default: return StatusCode.Failed;
                }
            }
        }
    }
}
