/*
 * Parses one page of a device-table read reply: a group ID at bytes 0–1, a reference address at
 * 2–3, then a list of two-byte network addresses. Addresses removes repeated addresses and sorts
 * the rest. IsFinal and LastAddress each rebuild that list on every read. An odd-length data
 * section makes all three throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalviRen.Utils.Bits;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class ReadDeviceTableDevicesResponsePayload : ImmutableBinaryChunk
    {
        public ReadDeviceTableDevicesResponsePayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
            
        }

        public ReadDeviceTableDevicesResponsePayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {

        }

        public ReadDeviceTableDevicesResponsePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base (chunk, offset, count)
        {

        }

        protected ReadDeviceTableDevicesResponsePayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public GroupId GroupId
        {
            get { return new GroupId(BitHelper.BytesToHex(GetBytes(0, 2))); }
        }

        public NetworkAddress Reference
        {
            get { return new NetworkAddress(BitHelper.BytesToHex(GetBytes(2, 2))); }
        }

        public byte[] Data
        {
            get { return GetBytes(4); }
        }

        public List<NetworkAddress> Addresses
        {
            get
            {
                // An odd leftover byte cannot form an address, so the whole list is rejected
                // rather than trimmed.
                if (Data.Length % 2 != 0)
                {
                    throw new ArgumentException("The data has to have an even number of bytes");
                }

                // The set drops repeated addresses, and the sort makes Last() the greatest address
                // by NetworkAddress's ordering. For data bytes 00 05 00 02 00 05, the set keeps
                // two addresses.
                var addressSet = new HashSet<NetworkAddress>();
                int numberOfIds = Data.Length / 2;
                for (int i = 0; i < numberOfIds; ++i)
                {
                    int offset = i * 2;
                    addressSet.Add(new NetworkAddress(new []{ Data[offset],Data[offset + 1] }));
                }

                return addressSet.OrderBy(a => a).ToList();
            }
        }

        public bool IsFinal
        {
            get
            {
                var ids = Addresses;

                // An empty page, or a page that contains NetworkAddress.Default, counts as the
                // last page.
                return ids.Count == 0 || ids.Contains(NetworkAddress.Default);
            }
        }

        public NetworkAddress LastAddress
        {
            get
            {
                var ids = Addresses;

                if (ids.Count == 0)
                {
                    // With no addresses, the default address is returned, which avoids the
                    // exception Last() would throw on an empty list.
                    return NetworkAddress.Default;
                }

                return ids.Last();
            }
        }
    }
}
