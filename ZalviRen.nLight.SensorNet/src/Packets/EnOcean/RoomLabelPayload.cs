/*
 * Holds a room label as a 20-byte user-label field followed by a four-byte room ID, which is read
 * back as hex. FromRoomLabel builds the ID as a CRC-32 of the encoded label bytes. IsUnassigned
 * recognises two placeholder pairs of label and ID.
 */
using System;
using System.Text;
using ZalviRen.nLight.SensorNet;
using ZalviRen.nLight.SensorNet.Packets.Metadata;
using ZalviRen.nLight.SensorNet.Packets.Redbox;
using ZalviRen.Utils.Bits;
using ZalviRen.Utils.Collections;

namespace ZalviRen.nLight.SensorNet.Packets.EnOcean
{
    public class RoomLabelPayload : ImmutableBinaryChunk
    {
        public RoomLabelPayload(byte[] payloadBytes)
            : base(payloadBytes)
        {
        }

        public RoomLabelPayload(ArraySegment<byte> payloadSegment)
            : base(payloadSegment)
        {
        }

        public RoomLabelPayload(ImmutableBinaryChunk chunk, int offset = 0, int count = -1)
            : base(chunk, offset, count)
        {
        }

        protected RoomLabelPayload(byte[] payloadBytes, bool untrustedInputSource)
            : base(payloadBytes, untrustedInputSource)
        {
        }

        public bool IsUnassigned()
        {
            string roomLabel = GetRoomLabel();
            string roomId = GetRoomId();
            const string defaultLabel = "ABCDEFGHIJKLMNOPQRST";
            const string defaultId = "DEADBEEF";

            // Two pairs count as unassigned: a blank label with a zero ID, or the fixed default
            // label with the default ID. Any other mix, such as the default label with some other
            // ID, does not.
            return (roomLabel == String.Empty && roomId == "00000000") || (roomLabel == defaultLabel && roomId == defaultId);
        }

        public string GetRoomLabel()
        {
            var labelPayload = new UserLabelPayload(this, 0, 20);
            return labelPayload.GetUserLabel();
        }

        public string GetRoomId()
        {
            return BitHelper.BytesToHex(GetBytes(20, 4));
        }

        public static RoomLabelPayload FromRoomLabel(string roomLabel)
        {
            if (roomLabel == null)
            {
                throw new ArgumentNullException("roomLabel");
            }

            byte[] roomLabelBytes = UserLabelPayload.FromValue(roomLabel).GetBytes();
            // The CRC covers the encoded label bytes, so the same label text always gives the same
            // room ID. Its four bytes land at offset 20, where GetRoomId reads, only if the
            // encoded label is 20 bytes long.
            byte[] crcBytes = roomLabelBytes.CalcCrc32(0xEDB88320U, 0x00000000U).UInt32ToBytes();

            return new RoomLabelPayload(CollectionHelper.FlattenList(roomLabelBytes, crcBytes), false);
        }
    }
}
