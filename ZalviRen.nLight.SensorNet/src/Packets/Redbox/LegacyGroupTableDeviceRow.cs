/*
 * Reads and builds one device row of the legacy group table, a 21-byte record. Byte 0 holds the
 * row index, bytes 1-2 the network address, bytes 3-18 sixteen channel bytes, byte 19 is zero, and
 * bit 0x02 of byte 20 marks battery power. FromValues writes this layout, and the getters read it
 * back at the same offsets.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    using System;
    using ZalviRen.nLight.Ids;
    using ZalviRen.Utils.Iteration;

    public class LegacyGroupTableDeviceRow : SimpleBinaryChunk
    {
        public LegacyGroupTableDeviceRow(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public LegacyGroupTableDeviceRow(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public LegacyGroupTableDeviceRow(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        { 
        }

        protected LegacyGroupTableDeviceRow(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public int RowIndex
        {
            // A single unsigned byte, so RowIndex reads 0-255.
            get { return this[0]; }
        }

        public NetworkAddress NetworkAddress
        {
            get { return new NetworkAddress(this.GetBytes(1, 2)); }
        }

        public byte[] Channels
        {
            get { return this.GetBytes(3, 16); } // bytes 3 - 18, 16 total bytes
        }

        public bool IsBatteryPowered
        {
            // Only bit 0x02 of byte 20 is tested. Other bits in that byte are ignored.
            get { return (this[20] & 0x02) > 0; }
        }

        public static LegacyGroupTableDeviceRow FromValues(int rowIndex, NetworkAddress networkAddress, byte[] trackingChannels, bool isBatteryPowered)
        {
            // The accepted row indexes are 1 through 128. Index 0 is used by the header row.
            if (rowIndex <= 0 || rowIndex > 128)
            {
                throw new ArgumentException("Row index must not be less than or equal to 1 and no greater than 128", "rowIndex");
            }

            // The channel block must be exactly 16 bytes so that the flags land at byte 20.
            if (trackingChannels.Length != 16)
            {
                throw new ArgumentException("Tracking channel flags must be exactly 16 bytes", "trackingChannels");
            }

            var rowIndexBytes = new byte[] { (byte)rowIndex };
            var networkAddressBytes = networkAddress.ToBytes();
            // Byte 19 is always written as zero, and byte 20 carries only the battery bit.
            var flags = (byte)(isBatteryPowered ? 0x02 : 0x00);
            var footerBytes = new byte[] { 0x00, flags };

            return new LegacyGroupTableDeviceRow(Itertools.ArrayJoin(new[] { rowIndexBytes, networkAddressBytes, trackingChannels, footerBytes }));
        }
    }
}
