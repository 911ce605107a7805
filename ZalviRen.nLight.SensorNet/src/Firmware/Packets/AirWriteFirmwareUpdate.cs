/*
 * Carries one firmware write block: a 4-byte address followed by the data bytes.
 */
using System;
using ZalviRen.nLight.Ids;
using ZalviRen.nLight.SensorNet.Packets;

namespace ZalviRen.nLight.SensorNet.Firmware.Packets
{
    public class AirWriteFirmwareUpdate : ImmutableBinaryChunk
    {
        public AirWriteFirmwareUpdate(byte[] payloadBytes)
            : base(payloadBytes, true)
        { }

        public AirWriteFirmwareUpdate(ArraySegment<byte> payloadSegment)
            : base(payloadSegment, true)
        { }

        public AirWriteFirmwareUpdate(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        { }

        protected AirWriteFirmwareUpdate(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        { }

        public DeviceId Address
        {
            get
            {
                // Bytes 0–3 are read as the address, as a DeviceId.
                return new DeviceId(GetBytes(0, 4));
            }
        }
        public byte[] Data
        {
            get
            {
                // The data is everything from index 4 to the end.
                return GetBytes(4);
            }
        }

        [CLSCompliant(false)]
        public static AirWriteFirmwareUpdate FromValues(uint address, byte[] data)
        {
            // For example, address 0x100 with 3 data bytes gives a 7-byte buffer: 00 00 01 00
            // followed by the data. A null data array throws here.
            byte[] buffer = new byte[4 + data.Length];
            ZalviRen.Utils.Bits.BitHelper.BigEndian.CopyBytes(address, buffer, 0);
            Array.ConstrainedCopy(data, 0, buffer, 4, data.Length);

            return new AirWriteFirmwareUpdate(buffer);
        }
    }
}
