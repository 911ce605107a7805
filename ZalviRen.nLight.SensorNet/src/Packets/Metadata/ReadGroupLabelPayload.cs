/*
 * Builds and parses the three-byte request for a group's user label: a settings-element selector
 * byte and a 16-bit group ID. FromValue converts the ID with UInt16ToBytes, and the GroupId getter
 * reads it back from offset 1 with BytesToUInt16. The two helpers must agree on byte order.
 */
using System;

using ZalviRen.Utils.Bits;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata
{
    public class ReadGroupLabelPayload : ImmutableBinaryChunk
    {
        public ReadGroupLabelPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public ReadGroupLabelPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {

        }

        public ReadGroupLabelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base (chunk, offset, count)
        {
        }

        protected ReadGroupLabelPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        [CLSCompliant(false)]
        public ushort GroupId
        {
            get { return BitHelper.BytesToUInt16(GetBytes(1, 2)); }
        }

        [CLSCompliant(false)]
        public static ReadGroupLabelPayload FromValue(ushort groupId)
        {
            var payload = new byte[1 + 2];
        
            payload[0] = (byte)SettingsElement.GroupUserLabel;
            // Exactly two bytes go after the selector byte, which fills the array.
            Array.Copy(groupId.UInt16ToBytes(), 0, payload, 1, 2);

            return new ReadGroupLabelPayload(payload);
        }
    }
}
