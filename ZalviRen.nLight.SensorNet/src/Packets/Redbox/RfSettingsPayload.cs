/*
 * Reads and builds an 8-byte RF settings payload: network address at bytes 0-1, channel at 2, PAN
 * id at 3-4, group id at 5-6, and signed transmit power at 7. The readers rebuild each id from the
 * hex text of its two bytes. FromValues writes each id's own ToBytes output into the same
 * positions.
 */
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Bits;
using System;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class RfSettingsPayload : ImmutableBinaryChunk
    {
        public RfSettingsPayload(byte[] payloadBytes) : base(payloadBytes, true)
        {
        }

        public RfSettingsPayload(ArraySegment<byte> payloadSegment) : base(payloadSegment, true)
        {
        }

        public RfSettingsPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }
        protected RfSettingsPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public NetworkAddress NetworkAddress { get { return new NetworkAddress(BitHelper.BytesToHex(GetBytes(0, 2))); } }
        
        public RfChannel Channel { get { return (RfChannel)this[2]; } }

        public PanId PanId { get { return new PanId(BitHelper.BytesToHex(GetBytes(3, 2))); } }
        
        public GroupId GroupId { get { return new GroupId(BitHelper.BytesToHex(GetBytes(5, 2))); } }

        /// <summary>
        /// The byte is read as signed, so 0xEC gives -20 and 0x14 gives 20.
        /// </summary>
        public int TxPower { get { return (sbyte)this[7]; } }

        public static RfSettingsPayload FromValues(NetworkAddress networkAddress, RfChannel channel, PanId panId, GroupId groupId, int txPower)
        {
            if (txPower < -35 || txPower > +20)
                throw new ArgumentException("TX Power must be a value between -35 and 20");

            var buffer = new byte[8];

            var netAddrBytes = networkAddress.ToBytes();
            var panIdBytes = panId.ToBytes();
            var groupIdBytes = groupId.ToBytes();

            Buffer.BlockCopy(netAddrBytes, 0, buffer, 0, netAddrBytes.Length);
            buffer[2] = (byte)channel;
            Buffer.BlockCopy(panIdBytes, 0, buffer, 3, panIdBytes.Length);
            Buffer.BlockCopy(groupIdBytes, 0, buffer, 5, groupIdBytes.Length);
            // In the default unchecked context a negative power is stored as its two's-complement
            // byte, so -35 becomes 0xDD, which TxPower reads back as -35.
            buffer[7] = (byte)txPower;

            return new RfSettingsPayload(buffer);
        }
    }
}
