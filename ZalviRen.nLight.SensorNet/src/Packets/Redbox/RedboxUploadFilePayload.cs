/*
 * Builds a one-byte upload-file payload holding the firmware type, which FileType casts back from
 * byte 0.
 */
namespace ZalviRen.nLight.SensorNet.Packets.Redbox
{
    public class RedboxUploadFilePayload : ImmutableBinaryChunk
    {
        private const int TypeOffset = 0;
        private const int ByteLength = 1;

        public RedboxUploadFilePayload(RedboxFirmwareType firmwareType)
            : base(ToBytes(firmwareType), true)
        {
        }

        public RedboxFirmwareType FileType
        {
            get { return (RedboxFirmwareType)this[TypeOffset]; }
        }

        private static byte[] ToBytes(RedboxFirmwareType firmwareType)
        {
            // The enum value is narrowed to a byte, so only values 0-255 survive the round trip.
            return new byte[] { (byte)firmwareType };
        }
    }
}
