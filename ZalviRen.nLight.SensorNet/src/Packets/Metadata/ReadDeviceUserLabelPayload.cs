/*
 * Builds and parses the five-byte request for a device's user label: a settings-element selector
 * byte followed by the four device ID bytes. FromValue writes that layout, and GetDeviceId reads
 * the ID back from offset 1.
 */
using System;
using ZalviRen.nLight.Ids;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata
{
    public class ReadDeviceUserLabelPayload : ImmutableBinaryChunk
    {
        public ReadDeviceUserLabelPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public ReadDeviceUserLabelPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {

        }

        public ReadDeviceUserLabelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base (chunk, offset, count)
        {
        }

        protected ReadDeviceUserLabelPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public DeviceId GetDeviceId()
        {
            return new DeviceId(GetBytes(1, 4));
        }

        [CLSCompliant(false)]
        public static ReadDeviceUserLabelPayload FromValue(DeviceId deviceId)
        {
            byte[] deviceIdBytes = deviceId.ToBytes();
            var payload = new byte[1 + 4];

            // Byte 0 selects which setting is read, and the ID bytes are copied after it. ToBytes
            // must return exactly four bytes to fit the array.
            payload[0] = (byte)SettingsElement.DeviceUserLabel;
            deviceIdBytes.CopyTo(payload, 1);

            return new ReadDeviceUserLabelPayload(payload);
        }
    }
}
