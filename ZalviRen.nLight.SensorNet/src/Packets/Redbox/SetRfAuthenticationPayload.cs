/*
 * Reads a 112-byte RF authentication payload: a 16-byte IV at 0, a 2-byte key id at 16, a 16-byte
 * AES key at 18, and a 78-byte padded signature at 34, so 34 + 78 = 112. Only FromBytes, and
 * FromHex through it, checks that length.
 */
using ZalviRen.Utils.Bits;
using System;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class SetRfAuthenticationPayload : ImmutableBinaryChunk
    {
        public SetRfAuthenticationPayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public SetRfAuthenticationPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true)
        {
        }

        public SetRfAuthenticationPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected SetRfAuthenticationPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public byte[] GetIv()
        {
            return GetBytes(0, 16);
        }

        public byte[] GetKeyId()
        {
            return GetBytes(16, 2);
        }

        public byte[] GetAesKey()
        {
            return GetBytes(18, 16);
        }

        public byte[] GetPaddedSignature()
        {
            return GetBytes(34, 78);
        }

        public static SetRfAuthenticationPayload FromHex(string hex)
        {
            return FromBytes(BitHelper.HexToBytes(hex));
        }

        public static SetRfAuthenticationPayload FromBytes(byte[] bytes)
        {
            // FromHex also lands here, so a hex string must decode to exactly 112 bytes.
            if (bytes.Length != 112)
            {
                throw new ArgumentOutOfRangeException("bytes", "must be 112 bytes");
            }

            return new SetRfAuthenticationPayload(bytes);
        }
    }
}
