/*
 * Parses one page of a group-ID table read reply: a reference group ID in bytes 0–1, followed by
 * two-byte group IDs. GroupIds removes repeated IDs and sorts the rest. IsFinal and LastGroupId
 * rebuild that list on each access. An odd-length data section makes all three throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class ReadDeviceTableGroupIdResponsePayload : ImmutableBinaryChunk
    {
        public ReadDeviceTableGroupIdResponsePayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
            
        }

        public ReadDeviceTableGroupIdResponsePayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {

        }

        public ReadDeviceTableGroupIdResponsePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {

        }

        protected ReadDeviceTableGroupIdResponsePayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {

        }

        public GroupId Reference
        {
            get { return new GroupId(BitHelper.BytesToHex(GetBytes(0, 2))); }
        }

        public byte[] Data
        {
            get { return GetBytes(2); }
        }

        public List<GroupId> GroupIds
        {
            get
            {
                if (Data.Length % 2 != 0)
                {
                    throw new ArgumentException("The data has to have an even number of bytes");
                }

                // Each pair of bytes after the reference becomes one GroupId. The set drops
                // repeats before sorting, so Last() is the greatest ID by GroupId's ordering.
                var groupIdSet = new HashSet<GroupId>();
                int numberOfIds = Data.Length / 2;
                for (int i = 0; i < numberOfIds; ++i)
                {
                    int offset = i * 2;
                    groupIdSet.Add(new GroupId(new[] { Data[offset], Data[offset + 1] }));
                }

                return groupIdSet.OrderBy(g => g).ToList();
            }
        }

        public bool IsFinal
        {
            get
            {
                var ids = GroupIds;

                // An empty page, or the presence of GroupId.Default, ends the listing.
                return ids.Count == 0 || ids.Contains(GroupId.Default);
            }
        }

        public GroupId LastGroupId
        {
            get
            {
                var ids = GroupIds;

                if (ids.Count == 0)
                {
                    // An empty list returns a GroupId built from hex "0000", which avoids the
                    // exception Last() would throw.
                    return new GroupId("0000");
                }

                return ids.Last();
            }
        }
    }
}
