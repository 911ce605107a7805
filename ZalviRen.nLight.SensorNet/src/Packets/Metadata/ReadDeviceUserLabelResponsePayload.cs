/*
 * Models the reply to a device user-label read. It holds a status byte, the settings-element
 * selector, four device ID bytes and a fixed-length label field. IsValid checks the two header
 * bytes, and FromValue builds the same layout from an ID and a string.
 */
using System;
using ZalviRen.nLight.Ids;
using ZalviRen.Utils.Text;

namespace ZalviRen.nLight.SensorNet.Packets.Metadata
{
    public class ReadDeviceUserLabelResponsePayload : ImmutableBinaryChunk
    {
        public ReadDeviceUserLabelResponsePayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public ReadDeviceUserLabelResponsePayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {

        }

        public ReadDeviceUserLabelResponsePayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base (chunk, offset, count)
        {
        }

        protected ReadDeviceUserLabelResponsePayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public bool IsValid
        {
            get
            {
                return (this[0] == 201) &&
                       (this[1] == (byte)SettingsElement.DeviceUserLabel);
            }
        }

        public DeviceId GetDeviceId()
        {
            return new DeviceId(GetBytes(2, 4));
        }
        
        public string Label
        {
            // The label field starts after the two header bytes and the four ID bytes, at offset
            // 6.
            get { return GetString(6, UserLabelPayload.StringLength); }
        }

        [CLSCompliant(false)]
        public static ReadDeviceUserLabelResponsePayload FromValue(DeviceId deviceId, string userLabel)
        {
            if (userLabel == null)
            {
                throw new ArgumentNullException("label");
            }

            int stringLength = UserLabelPayload.StringLength;
            const int initialBytes = 2;
            const int deviceIdLength = 4;
            // The array is always full length, and any bytes the label does not fill stay zero, so
            // shorter labels end up zero-padded.
            var payloadBytes = new byte[initialBytes + deviceIdLength + stringLength];
            int offsetIndex = initialBytes + deviceIdLength;

            payloadBytes[0] = 201;
            payloadBytes[1] = (byte) SettingsElement.DeviceUserLabel;
            deviceId.ToBytes().CopyTo(payloadBytes, 2);

            // Encodes only the first GetUtf8CharCount(stringLength) characters of the label into
            // the field at offset 6. The array only has room for StringLength bytes there, so that
            // count must keep the encoded bytes within it.
            System.Text.Encoding.UTF8.GetBytes(userLabel, 0, userLabel.GetUtf8CharCount(stringLength), payloadBytes, offsetIndex);
            return new ReadDeviceUserLabelResponsePayload(payloadBytes);
        }
    }
}
