/*
 * Reads and builds the header row of the legacy group table. It is 21 bytes long, like a device
 * row: row index 0, coordinator alias at 1-2, fourteen zero bytes at 3-16, group ID at 17-18, and
 * two zero bytes at 19-20.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using ZalviRen.nLight.Ids;
    using ZalviRen.Utils.Iteration;

    public class LegacyGroupTableHeader : SimpleBinaryChunk
    {
        public LegacyGroupTableHeader(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public LegacyGroupTableHeader(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public LegacyGroupTableHeader(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected LegacyGroupTableHeader(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public int RowIndex
        {
            // FromValues always writes 0 here, which marks this row as the header.
            get { return this[0]; }
        }

        public NetworkAddress CoordinatorAlias
        {
            get { return new NetworkAddress(this.GetBytes(1, 2)); }
        }

        public GroupId GroupId
        {
            // The group ID sits at bytes 17-18, after the 14-byte zero block.
            get { return new GroupId(this.GetBytes(17, 2)); }
        }

        public static LegacyGroupTableHeader FromValues(NetworkAddress networkAddress, GroupId groupId)
        {
            var rowIndex = new byte[] { 0x00 };
            var networkAddressBytes = networkAddress.ToBytes();
            // These 14 zero bytes fill the span that device rows use for channel data, so the
            // group ID lines up at byte 17.
            var temp = new byte[14];
            var groupIdBytes = groupId.ToBytes();
            var temp2 = new byte[2] { 0x00, 0x00 };

            return new LegacyGroupTableHeader(Itertools.ArrayJoin(new[] { rowIndex, networkAddressBytes, temp, groupIdBytes, temp2 }));
        }
    }
}
