/*
 * Exposes the whole chunk as a Bluetooth Low Energy MAC address, rendered as a hex string.
 */
using System;
using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class BleMacAddressPayload : ImmutableBinaryChunk
    {
        public BleMacAddressPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public BleMacAddressPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public BleMacAddressPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected BleMacAddressPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public string BleMacAddress
        {
            get
            {
                    // The length is checked on each read rather than at construction. A payload of
                    // any length can be built, and the ArgumentException only comes when
                    // BleMacAddress is read.
                    if (Length != 6)
                    {
                        throw new ArgumentException("Mac address must be 6 bytes");
                    }
                return BitHelper.BytesToHex(GetBytes());
            }
        }
    }
}
