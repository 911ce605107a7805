/*
 * Reads a 192-byte BLE authentication payload at fixed offsets: a 16-byte IV at 0, a 2-byte key id
 * at 16, a 16-byte site key at 18, a 16-byte AES key at 34, a 64-byte authentication key at 50,
 * and a 78-byte padded signature at 114. The signature ends exactly at byte 192. Only FromBytes,
 * and FromHex through it, checks the length.
 */
using ZalviRen.Utils.Bits;
using System;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class SetBleAuthenticationPayload : ImmutableBinaryChunk
    {
        public SetBleAuthenticationPayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public SetBleAuthenticationPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true)
        {
        }

        public SetBleAuthenticationPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected SetBleAuthenticationPayload(byte[] payloadBytes, bool untrustedInputSource)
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

        public Guid GetSiteKey()
        {
            // As with any Guid built from bytes, the first eight bytes are read as little-endian
            // fields.
            return new Guid(GetBytes(18, 16));
        }

        public byte[] GetAesKey()
        {
            return GetBytes(34, 16);
        }

        public byte[] GetAuthKey()
        {
            return GetBytes(50, 64);
        }

        public byte[] GetPaddedSignature()
        {
            return GetBytes(114, 78);
        }

        public static SetBleAuthenticationPayload FromHex(string hex)
        {
            return FromBytes(BitHelper.HexToBytes(hex));
        }

        public static SetBleAuthenticationPayload FromBytes(byte[] bytes)
        {
            if (bytes.Length != 192)
            {
                throw new ArgumentOutOfRangeException("bytes", "must be 192 bytes");
            }

            return new SetBleAuthenticationPayload(bytes);
        }
    }
}
