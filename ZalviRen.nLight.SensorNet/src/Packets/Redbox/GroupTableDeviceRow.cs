using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Iteration;
using System;

namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    /// <summary>
    /// This class represents one device row within a group table
    /// </summary>
    public class GroupTableDeviceRow : SimpleBinaryChunk
    {
        public GroupTableDeviceRow(byte[] payloadBytes) : base(payloadBytes)
        {
        }

        public GroupTableDeviceRow(ArraySegment<byte> payloadSegment) : base(payloadSegment)
        {
        }

        public GroupTableDeviceRow(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        /// <summary>
        /// This property gets the network address of the device row
        /// </summary>
        public NetworkAddress NetworkAddress { get { return new NetworkAddress(GetBytes(0, 2)); } }

        /// <summary>
        /// This property indicates whether the device is battery or externally powered
        /// </summary>
        public bool IsBatteryOperated { get { return ((this[3] & 2) > 0); } }

        /// <summary>
        /// This utility method creates a device row for a group table
        /// </summary>
        /// <param name="networkAddress">The network address of the device</param>
        /// <param name="IsBatteryOperated">Indicates if the device is running on battery or external power</param>
        public static GroupTableDeviceRow FromValues(NetworkAddress networkAddress, bool IsBatteryOperated)
        {
            var netAddrBytes = networkAddress.ToBytes();
            // 2 sets bit 1, the same bit that IsBatteryOperated tests.
            var flags = (byte)(IsBatteryOperated ? 2 : 0);
            var reservedBytes = new byte[] { 0, flags };
            var finalBytes = Itertools.ArrayJoin(netAddrBytes, reservedBytes);

            return new GroupTableDeviceRow(finalBytes);
        }
    }
}
