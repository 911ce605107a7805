/*
 * Reads a 113-byte authentication attempt: one length byte, a 16-byte IV at 1, a 16-byte site key
 * at 17, and an 80-byte padded signature at 33 (1 + 16 + 16 + 80 = 113). The constructors accept
 * any length. Only FromBytes, and FromHex through it, reject a payload that is not 113 bytes.
 */
using ZalviRen.Utils.Bits;
using System;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class AuthenticationAttemptPayload : ImmutableBinaryChunk
    {
        public AuthenticationAttemptPayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public AuthenticationAttemptPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true)
        {
        }

        public AuthenticationAttemptPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected AuthenticationAttemptPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public byte GetEncryptedPartLength()
        {
            return this[0];
        }

        public byte[] GetIv()
        {
            return GetBytes(1, 16);
        }

        public Guid GetSiteKey()
        {
            // The Guid byte-array constructor reads the first eight bytes as little-endian fields,
            // so the Guid's text form does not show those bytes in wire order.
            return new Guid(GetBytes(17, 16));
        }

        public byte[] GetPaddedSignature()
        {
            return GetBytes(33, 80);
        }

        public static AuthenticationAttemptPayload FromHex(string hex)
        {
            return FromBytes(BitHelper.HexToBytes(hex));
        }

        public static AuthenticationAttemptPayload FromBytes(byte[] bytes)
        {
            if (bytes.Length != 113)
            {
                throw new ArgumentOutOfRangeException("bytes", "must be 113 bytes");
            }

            return new AuthenticationAttemptPayload(bytes);
        }
    }
}
